/*
 * Reads and writes the player's choices in INI files of the game folder through kernel32's profile
 * functions. Display mode and resolution live in the game config, Config/config.ini, the same file
 * GameUpdater reads its manifest URL from. The launcher's language lives in launcher.ini and is
 * copied into the game config when that file exists. A missing file, section or key reads as the
 * default.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrataRen.Settings
{
    public static class GameSettings
    {
        /// <summary>
        /// Ids are what the game config stores, so they never change; the last entry is the one
        /// Config preselects when no saved id matches.
        /// </summary>
        private static readonly ReadOnlyCollection<GameResolution> Resolutions = new ReadOnlyCollection<GameResolution>(new[]
        {
            new GameResolution(0, 1024, 768),
            new GameResolution(1, 1280, 720),
            new GameResolution(2, 1280, 800),
            new GameResolution(3, 1366, 768),
            new GameResolution(4, 1440, 900),
            new GameResolution(5, 1600, 900),
            new GameResolution(6, 1680, 1050),
            new GameResolution(7, 1920, 1080),
        });

        public static bool GameConfigExists(string root)
        {
            return File.Exists(GameConfigPath(root));
        }

        public static IReadOnlyList<GameResolution> AvailableResolutions()
        {
            return Resolutions;
        }

        /// <summary>
        /// -1 when the key is missing or not a number; no entry has that id.
        /// </summary>
        public static int LoadResolutionId(string root)
        {
            return int.TryParse(Read(GameConfigPath(root), "Display", "Resolution"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int id) ? id : -1;
        }

        public static void SaveResolutionId(string root, int id)
        {
            Write(GameConfigPath(root), "Display", "Resolution", id.ToString(CultureInfo.InvariantCulture));
        }

        public static bool LoadFullscreen(string root)
        {
            return Read(GameConfigPath(root), "Display", "Fullscreen") == "1";
        }

        public static void SaveFullscreen(string root, bool fullscreen)
        {
            Write(GameConfigPath(root), "Display", "Fullscreen", fullscreen ? "1" : "0");
        }

        /// <summary>
        /// Pt when launcher.ini, its key or a known value is missing.
        /// </summary>
        public static UiLanguage LoadLanguage(string root)
        {
            switch (Read(LauncherIniPath(root), "Launcher", "Language").ToLowerInvariant())
            {
                case "en": return UiLanguage.En;
                case "es": return UiLanguage.Es;
                default: return UiLanguage.Pt;
            }
        }

        /// <summary>
        /// Always writes launcher.ini (creating it if needed); the game config only gets [Game]
        /// Language when it already exists, and never for Spanish, which the game has no texts
        /// for, so the game keeps its previous language then.
        /// </summary>
        public static void SaveLanguage(string root, UiLanguage language)
        {
            string code = language.ToString().ToLowerInvariant();
            Write(LauncherIniPath(root), "Launcher", "Language", code);
            if (language != UiLanguage.Es && GameConfigExists(root))
            {
                Write(GameConfigPath(root), "Game", "Language", code);
            }
        }

        private static string GameConfigPath(string root)
        {
            return Path.Combine(root, "Config", "config.ini");
        }

        private static string LauncherIniPath(string root)
        {
            return Path.Combine(root, "launcher.ini");
        }

        private static string Read(string file, string section, string key)
        {
            // Arquivo, secao ou chave ausente: volta o default vazio.
            var sb = new StringBuilder(256);
            GetPrivateProfileString(section, key, "", sb, sb.Capacity, file);
            return sb.ToString().Trim();
        }

        private static void Write(string file, string section, string key, string value)
        {
            // Cria o arquivo e a secao se faltarem; uma falha de gravacao nao e relatada.
            WritePrivateProfileString(section, key, value, file);
        }

        // ---------- Win32 ----------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder result, int size, string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string fileName);
    }
}
