/*
 * Brings a game folder in line with a signed manifest on a background task, and turns every
 * outcome into an UpdateResult instead of an exception. Run follows a fixed order: fetch and
 * verify the manifest, try to replace the launcher, build work items, check them by hash, delete
 * retired paks and stale partial files, download what is still wrong, then confirm the required
 * client files. Two InstallState objects record the installed version for each manifest key and
 * are saved after every step that changes them. RunAsync stores the progress sink and token in
 * fields that all helpers read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrataRen.Update
{
    /// <summary>
    /// Atualizacao do cliente contra o manifesto assinado.
    /// </summary>
    public sealed class GameUpdater
    {
        /// <summary>Manifesto padrao, usado quando o config.ini nao traz outro.</summary>
        public const string DefaultManifestUrl = "https://cdn.bralevo.online/paks/manifest.json";

        /// <summary>
        /// The executable name is used three ways: as the process name that IsGameRunning looks up,
        /// as the filesState key whose version becomes ClientVersion, and as one of the files
        /// CheckClientContract requires.
        /// </summary>
        private const string GameExe = "Bralevo.exe";
        /// <summary>
        /// A retryable network error is retried up to this count per file. Reaching it aborts the
        /// whole update with ConnectionLost instead of moving on to the next file.
        /// </summary>
        private const int MaxNetworkAttempts = 5;
        /// <summary>
        /// A download whose hash disagrees with the manifest is discarded and fetched once more. A
        /// second mismatch gives up on that file only.
        /// </summary>
        private const int MaxHashMismatches = 2;       // o mesmo arquivo
        /// <summary>
        /// Added on top of the bytes still to download before free space is compared, so a download
        /// is not allowed to fill the disk to the last byte.
        /// </summary>
        private const long DiskMarginBytes = 200L * 1024 * 1024; // 200 MB de sobra

        /// <summary>
        /// Stored as a full path so it lines up with the launcher's directory and with the paths of
        /// running processes when they are compared.
        /// </summary>
        private readonly string _root;                 // pasta do jogo
        private readonly string _dataPak;
        private readonly string _launcherPath;         // exe deste launcher
        private readonly string _launcherFileName;
        private readonly string _launcherVersion;
        private readonly Downloader _downloader;
        /// <summary>
        /// Set at the start of each RunAsync call and read by every helper through Report; a null
        /// sink is tolerated.
        /// </summary>
        private IProgress<UpdateProgress> _progress;
        private CancellationToken _ct;
        /// <summary>
        /// Set only once a launcher download begins, so DeleteStaleParts keeps that partial file
        /// for a later resume.
        /// </summary>
        private string _launcherPartPath;              // preserva o .part do proprio exe

        public GameUpdater(string root, string launcherPath, string launcherVersion)
        {
            _root = Path.GetFullPath(root);
            _dataPak = Path.Combine(_root, "data_pak");
            _launcherPath = Path.GetFullPath(launcherPath);
            // Passed to SafeNames.IsSafeFilePath along with every file key, and used as the
            // display name while the launcher downloads.
            _launcherFileName = Path.GetFileName(_launcherPath);
            _launcherVersion = launcherVersion;
            _downloader = new Downloader("BrataRen/" + launcherVersion);
        }

        /// <summary>Nunca lanca: erro de rede, de disco ou inesperado viram UpdateResult.</summary>
        public Task<UpdateResult> RunAsync(IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // The blocking hash and network work runs on a pool thread. The three catch blocks map
            // every outcome to an UpdateResult, so the returned task does not fault.
            return Task.Run(() =>
            {
                _progress = progress;
                _ct = ct;
                try
                {
                    return Run();
                }
                catch (UpdateAbortedException aborted)
                {
                    Log.Write("ABORTADO: " + aborted.Message);
                    // Kind and Args are what the interface receives. The message, such as byte
                    // counts or a failing file name, goes only to the log.
                    return new UpdateResult { Error = aborted.Kind, ErrorArgs = aborted.Args };
                }
                catch (Exception ex) when (IsCancellation(ex))
                {
                    Log.Write("cancelado pelo usuario");
                    return new UpdateResult { Canceled = true };
                }
                catch (Exception ex)
                {
                    Log.Write("ERRO INESPERADO: " + ex);
                    return new UpdateResult { Error = UpdateError.Unexpected };
                }
            });
        }

        /// <summary>
        /// Parallel.ForEach in VerifyAll can wrap a cancellation inside an AggregateException. It
        /// counts as a cancellation only when every flattened inner exception is one, so a real
        /// read error mixed in still ends as Unexpected.
        /// </summary>
        private static bool IsCancellation(Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                return true;
            }
            return ex is AggregateException ae && ae.Flatten().InnerExceptions
                .All(e => e is OperationCanceledException);
        }

        /// <summary>
        /// Returns Ok only when every accepted entry is in place and the three required client
        /// files exist. Otherwise every pending name is passed back as ErrorArgs with FilesPending.
        /// </summary>
        private UpdateResult Run()
        {
            Log.Write("=== launcher " + _launcherVersion + ", raiz " + _root);
            Report(new UpdateProgress { Phase = UpdatePhase.Connecting });

            // Read on every run, so a change to config.ini takes effect without restarting the
            // launcher.
            string manifestUrl = ReadManifestUrl();
            // SO o manifesto assinado: os hashes vem DELE.
            Manifest manifest = FetchManifest(manifestUrl);

            // Collects manifest keys or relative paths that could not be brought up to date. Any
            // entry here turns the result into FilesPending instead of Ok.
            var failures = new List<string>();
            // Pak versions are kept next to the paks. Versions of other files, including the
            // launcher's own, are kept in the game root. Both are keyed by manifest name.
            var paksState = InstallState.Load(Path.Combine(_dataPak, "paks.state.json"));
            var filesState = InstallState.Load(Path.Combine(_root, "launcher.state.json"));

            // The launcher is handled before anything else. Once its executable has been swapped,
            // everything else is left to the restarted launcher, and only the launcher version is
            // saved.
            if (UpdateLauncher(manifest, manifestUrl, filesState))
            {
                SaveStates(paksState, filesState);
                return new UpdateResult { RestartLauncher = true };
            }

            List<WorkItem> items = BuildWorkList(manifest, manifestUrl, paksState, filesState, failures);
            // After this call, NeedsDownload is set on every item, decided by size, by the hash
            // cache or by a full read.
            VerifyAll(items);

            // Files that already match are recorded at the manifest version now. If a later
            // download fails, these versions are still saved correctly.
            foreach (WorkItem item in items.Where(i => !i.NeedsDownload))
            {
                (item.IsPak ? paksState : filesState).Set(item.Name, item.Entry.Version);
            }
            SaveStates(paksState, filesState);

            List<WorkItem> pending = items.Where(i => i.NeedsDownload).ToList();
            List<string> orphanPaks = FindOrphanPaks(manifest);
            Log.Write($"{items.Count} arquivo(s) no manifesto, {pending.Count} a baixar, {orphanPaks.Count} orfao(s)");

            // When there are files to write, the game must be closed, or the run aborts with
            // GameRunning. When nothing needs downloading, a running game only postpones orphan
            // deletion.
            if (pending.Count > 0)
            {
                EnsureGameNotRunning();
            }
            else if (orphanPaks.Count > 0 && IsGameRunning(_root))
            {
                // Jogo aberto: apagar arquivo que o cliente pode estar usando fica pra proxima.
                Log.Write($"jogo aberto: {orphanPaks.Count} orfao(s) ficam pra proxima abertura");
                orphanPaks.Clear();
            }
            DeleteOrphans(orphanPaks);
            // Runs before downloading, so only partial files that match no current item are
            // removed, and current ones can resume.
            DeleteStaleParts(items);

            if (pending.Count > 0)
            {
                // Checked only when something will be downloaded. A shortfall aborts before any
                // byte is fetched.
                EnsureDiskSpace(pending);
                DownloadAll(pending, paksState, filesState, failures);
            }

            // Runs after the downloads, so a required file that was just fetched counts as
            // present.
            CheckClientContract(failures);
            // ClientVersion is the version recorded for the game executable, and it is reported
            // even when files are pending.
            int clientVersion = filesState.Get(GameExe);

            // The same name can be added twice, for instance by a failed download and again by the
            // contract check. Duplicates are dropped, ignoring case, before reporting.
            failures = failures.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (failures.Count > 0)
            {
                Log.Write($"{failures.Count} pendencia(s): {string.Join(", ", failures)}");
                return new UpdateResult { ClientVersion = clientVersion, Error = UpdateError.FilesPending, ErrorArgs = failures.ToArray() };
            }
            Log.Write("tudo em dia");
            Report(new UpdateProgress { Phase = UpdatePhase.Done });
            return new UpdateResult { Ok = true, ClientVersion = clientVersion };
        }

        // ---------- manifesto ----------

        private string ReadManifestUrl()
        {
            // GetPrivateProfileString writes at most the buffer size, here 1024 characters. It
            // falls back to the empty default when the file, section or key is missing, and that
            // empty value then selects the default manifest.
            var sb = new StringBuilder(1024);
            GetPrivateProfileString("Assets", "PakManifestUrl", "", sb, sb.Capacity, Path.Combine(_root, "Config", "config.ini"));
            string value = sb.ToString().Trim();
            // Only an absolute http or https address replaces the default. Anything else,
            // including an empty value, is ignored without a log line.
            if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                if (value != DefaultManifestUrl)
                {
                    Log.Write("manifesto alternativo via config.ini: " + value);
                }
                return value;
            }
            return DefaultManifestUrl;
        }

        private Manifest FetchManifest(string manifestUrl)
        {
            byte[] manifestBytes;
            byte[] sigBytes;
            try
            {
                // Both reads are capped in size: 4 MB for the manifest and 1024 bytes for its
                // signature. Any download error becomes NoConnection.
                manifestBytes = _downloader.GetSmall(manifestUrl, 4 * 1024 * 1024, _ct);
                sigBytes = _downloader.GetSmall(manifestUrl + ".sig", 1024, _ct);
            }
            catch (DownloadException ex)
            {
                throw new UpdateAbortedException(UpdateError.NoConnection, ex.Message);
            }
            // The signature is checked over the exact bytes before parsing, so every hash, size
            // and URL used later comes from signed content.
            if (!ManifestSignature.IsValid(manifestBytes, sigBytes))
            {
                throw new UpdateAbortedException(UpdateError.BadSignature,
                    "ASSINATURA DO MANIFESTO INVALIDA");
            }
            Manifest manifest;
            try
            {
                manifest = Manifest.Parse(manifestBytes);
            }
            catch (Exception ex)
            {
                throw new UpdateAbortedException(UpdateError.BadManifest, "manifesto assinado mas ilegivel: " + ex.Message);
            }
            // Paks is the only section that must be present. Files and Launcher may be absent.
            if (manifest?.Paks == null)
            {
                throw new UpdateAbortedException(UpdateError.BadManifest, "manifesto sem a secao 'paks'");
            }
            Log.Write($"manifesto ok (gerado em {manifest.GeneratedAt}, {manifest.Paks.Count} paks, " +
                      $"{manifest.Files?.Count ?? 0} arquivos)");
            return manifest;
        }

        /// <summary>
        /// Builds one WorkItem for each acceptable manifest entry. Every rejected entry lands in
        /// failures, while if_missing files that already exist are dropped without a trace.
        /// </summary>
        private List<WorkItem> BuildWorkList(Manifest manifest, string manifestUrl, InstallState paksState,
            InstallState filesState, List<string> failures)
        {
            var items = new List<WorkItem>();

            foreach (KeyValuePair<string, ManifestEntry> kv in manifest.Paks)
            {
                // A rejected name is never downloaded, but it is reported as pending so the run
                // cannot end as Ok.
                if (!SafeNames.IsSafePakName(kv.Key))
                {
                    Log.Write("pak ignorado por nome suspeito: " + kv.Key);
                    failures.Add(kv.Key);
                    continue;
                }
                // Manifest keys use forward slashes, which become Windows separators here. For
                // example, maps/a.pak maps to data_pak\maps\a.pak.
                WorkItem item = MakeItem(kv.Key, kv.Value, isPak: true,
                    target: Path.Combine(_dataPak, kv.Key.Replace('/', '\\')),
                    manifestUrl, paksState, failures);
                if (item != null)
                {
                    items.Add(item);
                }
            }

            if (manifest.Files != null)
            {
                foreach (KeyValuePair<string, ManifestEntry> kv in manifest.Files)
                {
                    if (!SafeNames.IsSafeFilePath(kv.Key, _launcherFileName))
                    {
                        Log.Write("arquivo ignorado por nome suspeito: " + kv.Key);
                        failures.Add(kv.Key);
                        continue;
                    }
                    // Mode takes precedence over Policy. A null entry, or both fields null, means
                    // replace.
                    string mode = kv.Value?.Mode ?? kv.Value?.Policy ?? "replace";
                    string target = Path.Combine(_root, kv.Key.Replace('/', '\\'));
                    // if_missing and seed files are written only when absent. An existing copy is
                    // never hashed or versioned, so local edits to it survive.
                    if (mode is "if_missing" or "seed")
                    {
                        if (File.Exists(target))
                        {
                            continue;
                        }
                    }
                    else if (mode != "replace" && mode != "sync")
                    {
                        // Any mode other than the four known ones is recorded as a failure rather
                        // than guessed at.
                        Log.Write(kv.Key + ": mode desconhecido '" + mode + "'");
                        failures.Add(kv.Key);
                        continue;
                    }
                    WorkItem item = MakeItem(kv.Key, kv.Value, isPak: false, target, manifestUrl, filesState, failures);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Validates one entry and resolves its URL. A null return means skip, and a failure is
        /// recorded except for a downgrade whose target still exists. The hash must be 64 lowercase
        /// hex characters, which also guarantees the 12 characters that WorkItem.PartPath takes
        /// from it.
        /// </summary>
        private static WorkItem MakeItem(string name, ManifestEntry entry, bool isPak, string target,
            string manifestUrl, InstallState state, List<string> failures)
        {
            if (entry == null || !IsSha256Hex(entry.Sha256) || string.IsNullOrEmpty(entry.Url) || entry.Size < 0)
            {
                Log.Write("entrada incompleta no manifesto: " + name);
                failures.Add(name);
                return null;
            }
            // Manifesto descendo de versao: nada de download nem de atualizar
            // o state pra menos. Se o arquivo tambem sumiu, vira pendencia.
            int have = state.Get(name);
            // A zero version on either side disables this check. For example, installed 5 with
            // manifest 3 is skipped, while manifest 0 or nothing recorded always proceeds.
            if (entry.Version > 0 && have > 0 && entry.Version < have)
            {
                Log.Write($"{name}: manifesto oferece a versao {entry.Version}, menor que a instalada ({have}) - ignorado (downgrade)");
                if (!File.Exists(target))
                {
                    Log.Write($"{name}: ausente, e o manifesto so oferece versao mais antiga que a instalada");
                    failures.Add(name);
                }
                return null;
            }
            string url = ResolveUrl(manifestUrl, entry.Url);
            if (url == null)
            {
                Log.Write("url suspeita no manifesto para " + name + ": " + entry.Url);
                failures.Add(name);
                return null;
            }
            return new WorkItem { Name = name, IsPak = isPak, Target = target, Entry = entry, Url = url };
        }

        /// <summary>Url relativa vira absoluta na pasta do manifesto; com ".." e recusada.</summary>
        private static string ResolveUrl(string manifestUrl, string url)
        {
            // Absolute URLs are kept as given, and relative ones hang off the manifest's folder.
            // For example, a manifest URL ending in /paks/manifest.json?v=2 with the entry
            // /maps/a.pak gives the same URL ending in /paks/maps/a.pak: the query and file name
            // are cut, and the leading slash is dropped.
            if (url.StartsWith("http://", StringComparison.Ordinal) ||
                url.StartsWith("https://", StringComparison.Ordinal))
            {
                return url;
            }
            string baseUrl = manifestUrl;
            int q = baseUrl.IndexOf('?');
            if (q >= 0)
            {
                baseUrl = baseUrl.Substring(0, q);
            }
            int slash = baseUrl.LastIndexOf('/');
            if (slash < 0)
            {
                return url;
            }
            baseUrl = baseUrl.Substring(0, slash + 1);
            // Any ".." in the relative URL returns null, which MakeItem records as a failure.
            if (url.Contains(".."))
            {
                return null;
            }
            return baseUrl + (url[0] == '/' ? url.Substring(1) : url);
        }

        private static bool IsSha256Hex(string s)
        {
            // Uppercase hex fails here, so a manifest hash is accepted only in lowercase.
            return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// filesState key for the launcher's own version, kept separate from its file name.
        /// </summary>
        private const string LauncherStateKey = "launcher";

        /// <summary>
        /// O proprio exe, vindo do manifesto como os outros arquivos. Trocar exe
        /// em uso no Windows e renomear, nao pisar.
        /// </summary>
        private bool UpdateLauncher(Manifest manifest, string manifestUrl, InstallState filesState)
        {
            ManifestEntry entry = manifest.Launcher;
            if (entry == null)
            {
                return false;
            }
            // So autoatualiza quem ta na pasta do jogo.
            if (!string.Equals(Path.GetDirectoryName(_launcherPath), _root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("manifesto oferece launcher, mas este roda fora da pasta do jogo (--root): autoatualizacao ignorada");
                return false;
            }
            // Metadados via MakeItem: filtro de downgrade e URL segura.
            // Quem manda e o hash do exe em disco.
            var ignoredFailures = new List<string>();
            // Failures from MakeItem go into a throwaway list, so a bad or downgraded launcher
            // entry is simply skipped without marking the run FilesPending.
            WorkItem item = MakeItem(LauncherStateKey, entry, isPak: false, target: _launcherPath,
                manifestUrl, filesState, ignoredFailures);
            if (item == null)
            {
                return false;
            }
            // The hash of the running executable decides, not the recorded version. On a match,
            // the version is recorded and the normal run continues.
            string currentHash = FileOps.Sha256Hex(_launcherPath);
            if (currentHash == entry.Sha256)
            {
                // Ja ta atualizado (caso tipico: o launcher que se reinicia).
                filesState.Set(LauncherStateKey, entry.Version);
                return false;
            }
            Log.Write($"launcher desatualizado: manifesto oferece v{entry.Version} ({entry.Sha256.Substring(0, 12)}), " +
                      $"rodando {_launcherVersion} ({currentHash.Substring(0, 12)})");
            // Remembering the partial path stops DeleteStaleParts from discarding it if this
            // download fails and the run continues.
            _launcherPartPath = item.PartPath;
            var throttle = new Throttle();
            long fileBytes = 0;
            // fileBytes is captured by this lambda and also passed by ref to FetchVerified, which
            // resets it to the resumed length on each attempt. After a resume, the reports
            // therefore start from the bytes already on disk.
            Action<long> counter = delta =>
            {
                fileBytes += delta;
                if (throttle.Ready())
                {
                    Report(new UpdateProgress { Phase = UpdatePhase.UpdatingLauncher, BytesDone = fileBytes, BytesTotal = entry.Size });
                }
            };
            Report(new UpdateProgress { Phase = UpdatePhase.UpdatingLauncher, BytesDone = 0, BytesTotal = entry.Size });
            // On any failure the current launcher stays and the normal update follows. A network
            // abort inside FetchVerified still ends the whole run.
            if (!FetchVerified(item, _launcherFileName, counter, ref fileBytes))
            {
                Log.Write("autoatualizacao do launcher falhou - seguindo com o launcher atual");
                return false;
            }
            // Troca do exe: o atual pra .old, o .part no lugar; se o segundo
            // move falhar, devolve o antigo e segue.
            string oldPath = _launcherPath + ".old";
            // Windows allows a running executable to be renamed but not overwritten. If moving the
            // new file in fails, the old one is moved back and the error is rethrown to the outer
            // catch, which keeps the current launcher.
            try
            {
                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                }
                File.Move(_launcherPath, oldPath);
                try
                {
                    File.Move(item.PartPath, _launcherPath);
                }
                catch
                {
                    File.Move(oldPath, _launcherPath);
                    throw;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("nao consegui trocar o exe do launcher (" + ex.Message + ") - seguindo com o atual");
                return false;
            }
            // State gravado so apos a troca: se cair antes daqui, baixa de novo.
            filesState.Set(LauncherStateKey, entry.Version);
            Log.Write($"launcher atualizado para v{entry.Version} - reiniciando");
            return true;
        }

        /// <summary>
        /// Apaga o .old deixado pela troca do exe. O launcher antigo pode ainda
        /// estar fechando, entao isso pode demorar uns segundos.
        /// </summary>
        public static void CleanupAfterSelfUpdate(string launcherPath)
        {
            // Tries up to 40 times with 250 ms pauses, about ten seconds, and stops as soon as the
            // file is gone. The task is not awaited, so startup is not held up.
            string old = Path.GetFullPath(launcherPath) + ".old";
            if (!File.Exists(old))
            {
                return;
            }
            Task.Run(() =>
            {
                for (int i = 0; i < 40 && File.Exists(old); i++)
                {
                    try
                    {
                        File.Delete(old);
                        Log.Write("launcher anterior (.old) apagado");
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Thread.Sleep(250);
                    }
                }
            });
        }

        // ---------- verificacao ----------

        private void VerifyAll(List<WorkItem> items)
        {
            // The cache lets unchanged files skip a full hash read. It is saved once, after the
            // parallel loop has finished.
            var cache = HashCache.Load(Path.Combine(_root, "launcher.hashcache.json"));

            var needFullRead = new List<WorkItem>();
            int cacheHits = 0;
            foreach (WorkItem item in items)
            {
                var info = new FileInfo(item.Target);
                // A missing file or a wrong length is settled without hashing: the file must be
                // downloaded.
                if (!info.Exists || info.Length != item.Entry.Size)
                {
                    item.NeedsDownload = true;
                    continue;
                }
                // Mesmo arquivo e mesma data do ultimo calculo que gravamos: o
                // sha256 e o do manifesto, e nao vale reler.
                if (cache.ConfirmsUpToDate(item.Name, info, item.Entry.Sha256))
                {
                    item.NeedsDownload = false;
                    cacheHits++;
                    continue;
                }
                needFullRead.Add(item);
            }
            Log.Write($"verificacao: {cacheHits} arquivo(s) pelo cache, {needFullRead.Count} lido(s) por inteiro");

            // Progress counts only the bytes actually read. Math.Max keeps the total from being
            // zero even when every file was settled by size or by the cache.
            long totalBytes = Math.Max(1L, needFullRead.Sum(i => i.Entry.Size));
            long hashedBytes = 0L;
            var throttle = new Throttle();
            Report(new UpdateProgress { Phase = UpdatePhase.Verifying, BytesDone = 0, BytesTotal = totalBytes });
            // No maximo 4 leituras em paralelo.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)),
                CancellationToken = _ct
            };
            // Each item is touched by exactly one loop body, so NeedsDownload is set without
            // locking. The shared byte counter goes through Interlocked.Add.
            Parallel.ForEach(needFullRead, parallelOptions, item =>
            {
                try
                {
                    var info = new FileInfo(item.Target);
                    string actual = FileOps.Sha256Hex(item.Target, read =>
                    {
                        // Checked on every read callback, so cancelling stops a large file in the
                        // middle instead of after it.
                        _ct.ThrowIfCancellationRequested();
                        long now = Interlocked.Add(ref hashedBytes, read);
                        if (throttle.Ready())
                        {
                            Report(new UpdateProgress { Phase = UpdatePhase.Verifying, BytesDone = now, BytesTotal = totalBytes });
                        }
                    });
                    item.NeedsDownload = actual != item.Entry.Sha256;
                    if (item.NeedsDownload)
                    {
                        Log.Write(item.Name + ": sha256 diferente do manifesto");
                    }
                    else
                    {
                        // Only confirmed matches enter the cache, recorded with the file info
                        // taken before hashing.
                        cache.Remember(item.Name, info, actual);
                    }
                }
                catch (IOException ex)
                {
                    // A file that cannot be read is treated like a wrong one and downloaded again,
                    // rather than failing the run.
                    Log.Write(item.Name + ": nao consegui ler (" + ex.Message + ") - vai ser baixado de novo");
                    item.NeedsDownload = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Write(item.Name + ": sem permissao de leitura (" + ex.Message + ") - vai ser baixado de novo");
                    item.NeedsDownload = true;
                }
            });
            cache.Save();
            Report(new UpdateProgress { Phase = UpdatePhase.Verifying, BytesDone = totalBytes, BytesTotal = totalBytes });
        }

        /// <summary>
        /// Paks que sairam do manifesto: os das pastas maps e glb_monsters, o
        /// glb.pak monolitico quando ja ha entradas fatiadas, e os paks de UI
        /// aposentados da raiz.
        /// </summary>
        private List<string> FindOrphanPaks(Manifest manifest)
        {
            // Returns full paths. Deletion happens later in Run, and only when the game is not
            // running.
            List<string> found = FindOrphansIn(manifest, "maps");
            found.AddRange(FindOrphansIn(manifest, "glb_monsters"));

            // O glb.pak monolitico so sai quando o catalogo tem entradas
            // fatiadas em glb_monsters/ e nao serve mais o glb.pak.
            bool sliced = manifest.Paks.Keys.Any(k =>
                k.StartsWith("glb_monsters/", StringComparison.Ordinal));
            bool monolithicInManifest = manifest.Paks.Keys.Any(k =>
                string.Equals(k, "glb.pak", StringComparison.OrdinalIgnoreCase));
            string monolithic = Path.Combine(_dataPak, "glb.pak");
            // For example, if the manifest lists glb_monsters/x.pak but no glb.pak, and
            // data_pak\glb.pak exists, it is added. If glb.pak is still listed, or nothing is
            // sliced yet, it stays.
            if (sliced && !monolithicInManifest && File.Exists(monolithic))
            {
                found.Add(monolithic);
            }

            // Paks de UI que sairam da raiz: o que saiu do manifesto, some.
            foreach (string name in RetiredRootPaks)
            {
                // A retired pak is removed only once the manifest stops serving it; names are
                // compared ignoring case.
                bool stillServed = manifest.Paks.Keys.Any(
                    k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                string path = Path.Combine(_dataPak, name);
                if (!stillServed && File.Exists(path))
                {
                    found.Add(path);
                }
            }
            return found;
        }

        /// <param name="sub">Subpasta de data_pak (maps, glb_monsters).</param>
        private List<string> FindOrphansIn(Manifest manifest, string sub)
        {
            var found = new List<string>();
            string dir = Path.Combine(_dataPak, sub);
            if (!Directory.Exists(dir))
            {
                return found;
            }
            // Served names are matched, ignoring case, against sub plus "/" plus the file name on
            // disk. For example, if the manifest lists maps/a.pak and maps holds a.pak and B.pak,
            // only B.pak is an orphan.
            var served = new HashSet<string>(
                manifest.Paks.Keys.Where(k => k.StartsWith(sub + "/", StringComparison.Ordinal)),
                StringComparer.OrdinalIgnoreCase);
            if (served.Count == 0)
            {
                // Manifesto sem a pasta: nao da pra provar orfandade, ninguem mexe.
                return found;
            }
            // Only top-level .pak files are considered. Other extensions and subfolders are left
            // untouched.
            foreach (string path in Directory.GetFiles(dir, "*.pak", SearchOption.TopDirectoryOnly))
            {
                if (!served.Contains(sub + "/" + Path.GetFileName(path)))
                {
                    found.Add(path);
                }
            }
            return found;
        }

        /// <summary>
        /// Each deletion stands alone; a file in use is logged and tried again on the next run.
        /// </summary>
        private static void DeleteOrphans(List<string> orphans)
        {
            foreach (string path in orphans)
            {
                try
                {
                    File.Delete(path);
                    Log.Write("orfao apagado: " + path);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Arquivo em uso: na proxima abertura tenta de novo.
                    Log.Write($"nao consegui apagar o orfao {path}: {ex.Message}");
                }
            }
        }

        private void DeleteStaleParts(List<WorkItem> items)
        {
            // A partial file is named after its target plus the first 12 hex characters of the
            // expected hash. When the manifest hash changes, the old partial matches no item and
            // is removed.
            var keptParts = new HashSet<string>(items.Select(i => i.PartPath), StringComparer.OrdinalIgnoreCase);
            if (_launcherPartPath != null)
            {
                keptParts.Add(_launcherPartPath);
            }
            // The folders searched are every target's folder plus three fixed data_pak folders, so
            // partial files left by items dropped from the manifest are found there too.
            var dirs = new HashSet<string>(items.Select(i => Path.GetDirectoryName(i.Target)), StringComparer.OrdinalIgnoreCase);
            dirs.Add(_dataPak);
            dirs.Add(Path.Combine(_dataPak, "maps"));
            dirs.Add(Path.Combine(_dataPak, "glb_monsters"));
            foreach (string dir in dirs.Where(Directory.Exists))
            {
                foreach (string path in Directory.GetFiles(dir, "*.part", SearchOption.TopDirectoryOnly))
                {
                    // Files that do not end in 12 hex characters plus .part are left alone.
                    if (!PartName.IsMatch(path) || keptParts.Contains(path))
                    {
                        continue;
                    }
                    try { File.Delete(path); Log.Write("download velho descartado: " + path); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Pak names in data_pak's top folder that are deleted once the manifest no longer lists
        /// them.
        /// </summary>
        private static readonly string[] RetiredRootPaks = { "ui.pak" };
        private static readonly System.Text.RegularExpressions.Regex PartName =
            new System.Text.RegularExpressions.Regex(@"\.[0-9a-f]{12}\.part$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // ---------- jogo / disco ----------

        private void EnsureGameNotRunning()
        {
            if (IsGameRunning(_root))
            {
                throw new UpdateAbortedException(UpdateError.GameRunning, "jogo em execucao nesta pasta");
            }
        }

        /// <summary>
        /// Bralevo.exe desta pasta em execucao (compara o caminho completo do processo).
        /// </summary>
        public static bool IsGameRunning(string root)
        {
            // The full path must match, so a copy of the game running from another folder does not
            // block this one.
            string expected = Path.Combine(Path.GetFullPath(root), GameExe);
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe)))
            {
                using (process)
                {
                    // A process that cannot be opened or queried yields null and is not counted as
                    // this game.
                    string path = GetProcessPath(process.Id);
                    if (path != null && string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void EnsureDiskSpace(List<WorkItem> pending)
        {
            // Parte de *.part retomado conta junto: so sobrou baixar o resto dele.
            long needed = pending.Sum(i => i.Entry.Size - PartLength(i)) + DiskMarginBytes;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(_root));
                if (drive.AvailableFreeSpace >= needed)
                {
                    return;
                }
                // UpdateAbortedException does not match the filter below, so a real shortfall
                // still aborts with DiskFull. The drive name, needed bytes and free bytes are
                // passed as arguments.
                throw new UpdateAbortedException(UpdateError.DiskFull,
                    $"disco cheio: precisa {needed}, livre {drive.AvailableFreeSpace}",
                    drive.Name, needed.ToString(CultureInfo.InvariantCulture),
                    drive.AvailableFreeSpace.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Nao deu pra medir: melhor seguir e deixar o Write nos pegar se faltar.
            }
        }

        // ---------- contrato do cliente ----------

        private void CheckClientContract(List<string> failures)
        {
            // Sem esses tres o cliente nao abre de jeito nenhum.
            foreach (string rel in new[] { "data_pak/client.key", "Config/config.ini", GameExe })
            {
                // Checked for presence only, and a missing file is listed by its relative path.
                if (!File.Exists(Path.Combine(_root, rel.Replace('/', '\\'))))
                {
                    Log.Write(rel + ": ausente (o cliente nao abre sem ele)");
                    failures.Add(rel);
                }
            }
        }

        // ---------- download ----------

        private void DownloadAll(List<WorkItem> pending, InstallState paksState, InstallState filesState,
            List<string> failures)
        {
            // The total covers every pending byte, partial files included, so a resumed file shows
            // its earlier bytes as already done.
            long totalBytes = Math.Max(1L, pending.Sum(i => i.Entry.Size));
            long completedBytes = 0L;
            var throttle = new Throttle();
            foreach (WorkItem item in pending)
            {
                string fileName = ShortName(item.Name);
                long fileBytes = 0;
                Action<long> counter = delta =>
                {
                    fileBytes += delta;
                    if (throttle.Ready())
                    {
                        Report(new UpdateProgress
                        {
                            Phase = UpdatePhase.Downloading, FileName = fileName,
                            BytesDone = completedBytes + fileBytes, BytesTotal = totalBytes
                        });
                    }
                };
                Report(new UpdateProgress { Phase = UpdatePhase.Downloading, FileName = fileName,
                    BytesDone = completedBytes, BytesTotal = totalBytes });

                // fileBytes is passed by ref so FetchVerified can reset it, and the counter lambda
                // sees the same variable.
                if (DownloadOne(item, fileName, counter, ref fileBytes, failures))
                {
                    (item.IsPak ? paksState : filesState).Set(item.Name, item.Entry.Version);
                    SaveStates(paksState, filesState); // a cada item: cair no meio nao baixa de novo
                }
                // Added even when the item failed, so progress for later files starts where the
                // overall total expects.
                completedBytes += item.Entry.Size;
            }
            Report(new UpdateProgress { Phase = UpdatePhase.Downloading, BytesDone = totalBytes, BytesTotal = totalBytes });
        }

        private bool DownloadOne(WorkItem item, string fileName, Action<long> onBytes, ref long fileBytes,
            List<string> failures)
        {
            if (!FetchVerified(item, fileName, onBytes, ref fileBytes))
            {
                failures.Add(item.Name);
                return false;
            }
            try
            {
                // Only Win32Exception is turned into a per-file failure here; other exceptions end
                // the run.
                FileOps.ReplaceAtomically(item.PartPath, item.Target);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Log.Write($"{item.Name}: nao consegui gravar ({ex.NativeErrorCode}: {ex.Message})");
                failures.Add(item.Name);
                return false;
            }
            Log.Write($"{item.Name} atualizado (versao {item.Entry.Version}, {item.Entry.Size} bytes)");
            return true;
        }

        /// <summary>
        /// Baixa ate o .part bater tamanho e sha256 do manifesto e, quando o
        /// arquivo exige, confere a assinatura Authenticode. false = falha
        /// definitiva; rede esgotada lanca UpdateAbortedException.
        /// </summary>
        private bool FetchVerified(WorkItem item, string fileName, Action<long> onBytes, ref long fileBytes)
        {
            int tentativas = 0;
            int mismatches = 0;
            // Each pass resumes from whatever partial file is on disk. Network retries and hash
            // mismatches are counted separately. For example, two timeouts, then a download with a
            // wrong hash, then another wrong hash returns false after 2 mismatches.
            while (true)
            {
                _ct.ThrowIfCancellationRequested();
                // Resetting to the partial length keeps progress accurate after a resume or after
                // a partial file was deleted.
                fileBytes = PartLength(item);
                try
                {
                    _downloader.DownloadResumable(item.Url, item.PartPath, item.Entry.Size, onBytes, _ct);
                }
                catch (DownloadException ex) when (ex.Retryable)
                {
                    tentativas++;
                    Log.Write($"{item.Name}: tentativa {tentativas}/{MaxNetworkAttempts} falhou ({ex.Message})");
                    if (tentativas >= MaxNetworkAttempts)
                    {
                        throw new UpdateAbortedException(UpdateError.ConnectionLost,
                            $"{item.Name}: {MaxNetworkAttempts} tentativas sem sucesso");
                    }
                    Backoff(tentativas, fileName);
                    continue;
                }
                catch (DownloadException ex)
                {
                    Log.Write($"{item.Name}: falha definitiva ({ex.Message})");
                    return false;
                }

                // The hash covers the whole partial file, resumed bytes included.
                string actual = FileOps.Sha256Hex(item.PartPath);
                if (actual != item.Entry.Sha256)
                {
                    mismatches++;
                    Log.Write($"{item.Name}: sha256 nao confere (esperado {item.Entry.Sha256}, veio {actual}) - descartado");
                    File.Delete(item.PartPath);
                    if (mismatches >= MaxHashMismatches)
                    {
                        return false;
                    }
                    continue;
                }

                // Checked last, on the partial file before it replaces the target. A refusal
                // deletes the partial and gives up without retrying.
                if (SafeNames.RequiresAuthenticode(item.Target) &&
                    !Authenticode.IsTrusted(item.PartPath, out string reason))
                {
                    Log.Write($"{item.Name}: RECUSADO pelo Authenticode - {reason}");
                    File.Delete(item.PartPath);
                    return false;
                }
                return true;
            }
        }

        private void Backoff(int attempt, string fileName)
        {
            // Called only for attempts 1 to 4, since the fifth aborts first, so the waits are 2,
            // 4, 8 and then 16 seconds.
            int seconds = 1 << attempt; // 2, 4, 8, 16 (5 tentativas)
            Report(new UpdateProgress { Phase = UpdatePhase.Retrying, FileName = fileName, RetryInSeconds = seconds });
            // WaitOne returns true only when the token is signalled, so cancelling cuts the wait
            // short instead of sleeping it out.
            if (_ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(seconds)))
            {
                _ct.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// A state file that cannot be written aborts the run with WriteFailed. Later runs rely on
        /// it to skip downloads and detect downgrades.
        /// </summary>
        private void SaveStates(InstallState paksState, InstallState filesState)
        {
            try
            {
                paksState.Save();
                filesState.Save();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is System.ComponentModel.Win32Exception)
            {
                throw new UpdateAbortedException(UpdateError.WriteFailed, "state: " + ex.Message);
            }
        }

        private static long PartLength(WorkItem item)
        {
            var info = new FileInfo(item.PartPath);
            return info.Exists ? info.Length : 0L;
        }

        private void Report(UpdateProgress p)
        {
            _progress?.Report(p);
        }

        /// <summary>
        /// Keeps only the last segment of a manifest key; for example, maps/a.pak becomes a.pak.
        /// </summary>
        private static string ShortName(string name)
        {
            int slash = name.LastIndexOf('/');
            return slash < 0 ? name : name.Substring(slash + 1);
        }

        // ---------- Win32 ----------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder result, int size, string fileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The limited query right is all QueryFullProcessImageName needs to read another process's
        /// image path.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private static string GetProcessPath(int pid)
        {
            IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // size starts at the buffer capacity, as the call expects. If the call fails, null
                // is returned, just as for a process that could not be opened.
                return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// One file to check and possibly fetch. Only NeedsDownload changes after MakeItem builds
        /// it.
        /// </summary>
        private sealed class WorkItem
        {
            public string Name;          // chave do manifesto
            public bool IsPak;
            public string Target;        // caminho local do arquivo
            public ManifestEntry Entry;
            public string Url;           // ja resolvido
            public bool NeedsDownload;
            public string PartPath => Target + "." + Entry.Sha256.Substring(0, 12) + ".part";
        }

        /// <summary>Interrupcao classificada que sai pela UI; o detalhe da falha vai pro log.</summary>
        private sealed class UpdateAbortedException : Exception
        {
            public UpdateError Kind { get; }
            public string[] Args { get; }
            /// <summary>
            /// The message is log detail only. Args are strings the interface can place in its
            /// error text, such as the drive and byte counts for DiskFull.
            /// </summary>
            public UpdateAbortedException(UpdateError kind, string logDetail, params string[] args) : base(logDetail)
            {
                Kind = kind;
                Args = args;
            }
        }

        /// <summary>Emite no maximo a cada 120 ms: nao faz sentido encher o canal com cada leitura.</summary>
        private sealed class Throttle
        {
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private long _next;
            /// <summary>
            /// _next starts at zero, so the first call is always ready. After that, Ready returns
            /// true at most once per 120 ms, because CompareExchange lets only the thread that
            /// still sees the old deadline move it forward.
            /// </summary>
            public bool Ready()
            {
                long now = _clock.ElapsedMilliseconds;
                long read = Interlocked.Read(ref _next);
                return now >= read && Interlocked.CompareExchange(ref _next, now + 120, read) == read;
            }
        }
    }
}
