/*
 * Every text the launcher windows show, in Portuguese, English and Spanish. Language selects the
 * set; each property or method picks its text through Pick, and numbers are formatted with the
 * invariant culture. Error and Status turn the updater's results and progress phases into
 * sentences, and NewsDate and NewsCategory format a news row's date and badge.
 */
using System;
using System.Globalization;
using BrataRen.Settings;
using BrataRen.Update;

namespace BrataRen.Ui
{
    /// <summary>
    /// All texts are computed on each call rather than stored: every property and method reads
    /// Language through Pick at that moment, so flipping Language changes what the next read
    /// returns, while strings a window already holds keep the old language. Templates with
    /// placeholders go through Format, which picks the template first and then fills it with the
    /// invariant culture. Byte counts are shown through Mb, which rounds down to whole binary
    /// megabytes. Status and Error fall back to their default branch for any value not listed, so
    /// they always return a sentence.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// 1,048,576, so a "MB" here is a binary megabyte; for example 5,000,000 bytes shows as 4.
        /// </summary>
        private const long BytesPerMb = 1024 * 1024;

        /// <summary>
        /// Set from launcher.ini at startup; Config switches it briefly to preview its texts.
        /// </summary>
        public static UiLanguage Language { get; set; } = UiLanguage.Pt;

        /// <summary>
        /// Expression-bodied properties call Pick on every read, which is what makes a language
        /// switch visible without rebuilding anything.
        /// </summary>
        public static string SettingsTitle => Pick("Configurações", "Settings", "Configuración");
        public static string DisplayModeLabel => Pick("Modo de exibição", "Display mode", "Modo de pantalla");
        public static string DisplayModeWindow => Pick("Janela", "Window", "Ventana");
        public static string DisplayModeFullscreen => Pick("Tela cheia", "Fullscreen", "Pantalla completa");
        public static string ResolutionLabel => Pick("Resolução", "Resolution", "Resolución");
        public static string LanguageLabel => Pick("Idioma", "Language", "Idioma");
        public static string Save => Pick("Salvar", "Save", "Guardar");
        public static string Cancel => Pick("Cancelar", "Cancel", "Cancelar");
        public static string Ok => Pick("OK", "OK", "Aceptar");
        public static string GameNotInstalledNote => Pick(
            "As opções de vídeo ficam disponíveis depois que o jogo for instalado.",
            "Display options become available once the game is installed.",
            "Las opciones de pantalla estarán disponibles cuando el juego esté instalado.");
        public static string SpanishGameNote => Pick(
            "O jogo não tem textos em espanhol: o espanhol muda apenas o launcher.",
            "The game has no Spanish texts: Spanish changes the launcher only.",
            "El juego no tiene textos en español: el español cambia solo el launcher.");
        public static string CloseGameToSave => Pick(
            "Feche o jogo para salvar as configurações.",
            "Close the game to save the settings.",
            "Cierra el juego para guardar la configuración.");
        public static string RetryQuestion => Pick("Tentar novamente?", "Try again?", "¿Intentar de nuevo?");
        public static string Retry => Pick("Tentar de novo", "Retry", "Reintentar");
        public static string NotNow => Pick("Agora não", "Not now", "Ahora no");
        public static string NewsTitle => Pick("Notícias", "News", "Noticias");
        public static string SeeAll => Pick("Ver todas", "See all", "Ver todas");
        public static string StatusError => Pick("Falha na atualização", "Update failed", "Error en la actualización");
        public static string RestartFailed => Pick(
            "O launcher foi atualizado, mas não conseguiu reabrir. Abra-o novamente.",
            "The launcher was updated but could not restart. Please open it again.",
            "El launcher se actualizó, pero no pudo reiniciarse. Vuelve a abrirlo.");

        /// <summary>
        /// A client version of 0 is shown as unknown.
        /// </summary>
        public static string Versions(string launcherVersion, int clientVersion)
        {
            // Only 0 means unknown; any other value, negative ones included, is printed as the
            // number it is, for example -1 gives "-1".
            string client = clientVersion != 0
                ? clientVersion.ToString(CultureInfo.InvariantCulture)
                : Pick("desconhecido", "unknown", "desconocido");
            // The Portuguese and Spanish templates share the word "Cliente", and launcherVersion
            // goes in untouched.
            return Format("Launcher {0} · Cliente {1}", "Launcher {0} · Client {1}", "Launcher {0} · Cliente {1}",
                launcherVersion, client);
        }

        public static string PlayFailed(string reason)
        {
            // The reason is inserted verbatim and is not translated; a null reason leaves the slot
            // empty, because string.Format writes null arguments as an empty string.
            return Format("Não foi possível iniciar o jogo: {0}", "Could not start the game: {0}",
                "No se pudo iniciar el juego: {0}", reason);
        }

        /// <summary>
        /// Whole percent, rounded down so 100% appears only when done. Example: 0.25 gives "25%".
        /// </summary>
        public static string Percent(double fraction)
        {
            // A folga evita que 0.29 * 100 = 28.999... vire 28.
            return ((long)Math.Floor(fraction * 100 + 1e-9)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Example: 30 MB done of 120 MB gives "30 / 120 MB".
        /// </summary>
        public static string Megabytes(long done, long total)
        {
            // Each side is rounded down on its own, so 1,572,864 of 3,145,728 bytes gives "1 / 3
            // MB", and anything under 1 MB done shows 0.
            return Mb(done) + " / " + Mb(total) + " MB";
        }

        /// <summary>
        /// fileName and retryInSeconds are read only by the Downloading and Retrying phases; the
        /// other phases ignore them.
        /// </summary>
        public static string Status(UpdatePhase phase, string fileName, int retryInSeconds)
        {
            switch (phase)
            {
                case UpdatePhase.Connecting:
                    return Pick("Conectando...", "Connecting...", "Conectando...");
                case UpdatePhase.UpdatingLauncher:
                    return Pick("Atualizando o launcher...", "Updating the launcher...", "Actualizando el launcher...");
                case UpdatePhase.Verifying:
                    return Pick("Verificando arquivos...", "Checking files...", "Verificando archivos...");
                case UpdatePhase.Downloading:
                    return Format("Baixando {0}...", "Downloading {0}...", "Descargando {0}...", fileName);
                case UpdatePhase.Retrying:
                    return Format("Falha ao baixar {0}; nova tentativa em {1} s",
                        "Downloading {0} failed; retrying in {1} s",
                        "Error al descargar {0}; nuevo intento en {1} s", fileName, retryInSeconds);
                // Done and any phase not listed above both end here and show the ready text.
                default:   // Done
                    return Pick("Pronto para jogar", "Ready to play", "Listo para jugar");
            }
        }

        /// <summary>
        /// DiskFull args: drive, bytes needed, bytes free. FilesPending args: the pending files.
        /// </summary>
        public static string Error(UpdateError kind, string[] args)
        {
            // args is read only by DiskFull and FilesPending; the other kinds give fixed sentences
            // whatever it holds.
            switch (kind)
            {
                case UpdateError.NoConnection:
                    return Pick("Não foi possível conectar ao servidor de atualização. Verifique sua conexão com a internet.",
                        "Could not connect to the update server. Check your internet connection.",
                        "No se pudo conectar con el servidor de actualización. Revisa tu conexión a internet.");
                case UpdateError.BadSignature:
                    return Pick("A lista de arquivos recebida não tem assinatura válida e foi recusada.",
                        "The file list received has no valid signature and was rejected.",
                        "La lista de archivos recibida no tiene una firma válida y fue rechazada.");
                case UpdateError.BadManifest:
                    return Pick("A lista de arquivos do servidor está ilegível.",
                        "The server's file list could not be read.",
                        "No se pudo leer la lista de archivos del servidor.");
                case UpdateError.GameRunning:
                    return Pick("O jogo está aberto. Feche-o para atualizar.",
                        "The game is running. Close it to update.",
                        "El juego está abierto. Ciérralo para actualizar.");
                // Needs at least three args, with the two byte counts as invariant integer
                // strings, because long.Parse throws otherwise. For example, args of a drive,
                // "524288000" and "104857600" give "500 MB needed, 100 MB free".
                case UpdateError.DiskFull:
                    return Format("Espaço insuficiente em {0}: são necessários {1} MB e há {2} MB livres.",
                        "Not enough space on {0}: {1} MB needed, {2} MB free.",
                        "No hay espacio suficiente en {0}: se necesitan {1} MB y hay {2} MB libres.",
                        args[0], Mb(long.Parse(args[1], CultureInfo.InvariantCulture)), Mb(long.Parse(args[2], CultureInfo.InvariantCulture)));
                case UpdateError.ConnectionLost:
                    return Pick("A conexão caiu durante o download. Verifique sua internet.",
                        "The connection dropped during the download. Check your internet connection.",
                        "Se perdió la conexión durante la descarga. Revisa tu conexión a internet.");
                case UpdateError.WriteFailed:
                    return Pick("Não foi possível gravar na pasta do jogo. Verifique as permissões e o espaço em disco.",
                        "Could not write to the game folder. Check its permissions and the free disk space.",
                        "No se pudo escribir en la carpeta del juego. Revisa los permisos y el espacio en disco.");
                // Names are joined with ", "; an empty array leaves the sentence ending right
                // after the colon.
                case UpdateError.FilesPending:
                    return Format("Alguns arquivos não puderam ser atualizados: {0}",
                        "Some files could not be updated: {0}",
                        "Algunos archivos no se pudieron actualizar: {0}", string.Join(", ", args));
                // Catches every kind without its own case and points the player to the log file
                // that Log writes.
                default:
                    return Pick("Ocorreu um erro inesperado na atualização. Os detalhes estão no launcher.log.",
                        "An unexpected error occurred during the update. Details are in launcher.log.",
                        "Se produjo un error inesperado en la actualización. Los detalles están en launcher.log.");
            }
        }

        /// <summary>
        /// The feed's "yyyy-MM-dd" as day/month (month/day in English); other text as given, and
        /// null or blank gives null so the row hides its date.
        /// </summary>
        public static string NewsDate(string date)
        {
            // A whitespace-only date counts as blank and also gives null.
            if (string.IsNullOrWhiteSpace(date)) return null;
            // The match must be exact after trimming, so a value with a time part or single-digit
            // month fails and is returned as originally given, untrimmed. Portuguese and Spanish
            // share the day/month pattern, and the invariant culture keeps "/" as the separator.
            return DateTime.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d)
                ? d.ToString(Pick("dd/MM", "MM/dd", "dd/MM"), CultureInfo.InvariantCulture)
                : date;
        }

        /// <summary>
        /// Badge label of a NewsCategories key, matched trimmed and ignoring case; null if unknown.
        /// </summary>
        public static string NewsCategory(string key)
        {
            // A null key skips the trim and reaches default, giving null. Because the input is
            // lowercased, a NewsCategories constant can match only if it is itself lowercase.
            switch (key?.Trim().ToLowerInvariant())
            {
                case NewsCategories.Event: return Pick("Evento", "Event", "Evento");
                case NewsCategories.Maintenance: return Pick("Manutenção", "Maintenance", "Mantenimiento");
                case NewsCategories.Update: return Pick("Atualização", "Update", "Actualización");
                case NewsCategories.Promo: return Pick("Promoção", "Promo", "Promoción");
                case NewsCategories.Urgent: return Pick("Urgente", "Urgent", "Urgente");
                default: return null;
            }
        }

        /// <summary>
        /// Anything other than En or Es, including a value cast from an undefined number, yields
        /// the Portuguese text.
        /// </summary>
        private static string Pick(string pt, string en, string es)
        {
            switch (Language)
            {
                case UiLanguage.En: return en;
                case UiLanguage.Es: return es;
                default: return pt;
            }
        }

        /// <summary>
        /// The invariant culture keeps numbers such as the retry seconds free of local grouping or
        /// digits. Each template has exactly as many placeholders as its caller passes values; a
        /// template with more would make string.Format throw.
        /// </summary>
        private static string Format(string pt, string en, string es, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, Pick(pt, en, es), values);
        }

        /// <summary>
        /// Integer division truncates, so 1,048,575 bytes gives "0".
        /// </summary>
        private static string Mb(long bytes)
        {
            return (bytes / BytesPerMb).ToString(CultureInfo.InvariantCulture);
        }
    }
}
