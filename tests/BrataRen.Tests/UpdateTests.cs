/*
 * Runs GameUpdater end to end against GameFolder's local CDN and checks what it leaves behind.
 * Each test publishes a manifest, runs the updater, then asserts on the UpdateResult, the recorded
 * reports, the files on disk, the state files or launcher.log. The cases are a full install
 * followed by an idle rerun and a repair, the launcher swapping itself, manifests that are
 * invalid, badly signed or unreachable, refused entries, resuming a partial download, a downgrade
 * with an orphan map, and the three conditions that stop any download.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BrataRen.Update;
using Xunit;

namespace BrataRen.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The launcher's own assembly serves as a real PE file for the signing cases.
        /// </summary>
        private static readonly string LauncherAssembly = typeof(GameUpdater).Assembly.Location;

        [Fact]
        public void UpdateBringsTheGameFolderInLineWithTheManifest()
        {
            using (var game = new GameFolder())
            {
                // Signed so this .exe entry meets the Authenticode rule that
                // SafeNames.RequiresAuthenticode sets for .exe and .dll.
                byte[] exe = GameFolder.Signed(LauncherAssembly);
                game.Paks["base.pak"] = game.Entry("base.pak", "base", 2);
                game.Paks["maps/a.pak"] = game.Entry("maps/a.pak", "map a", 4);
                game.Files["data_pak/client.key"] = game.Entry("client.key", "key", 3);
                game.Files["Bralevo.exe"] = game.Entry("Bralevo.exe", exe, 7);
                // user.ini does not exist yet, so this if_missing entry is expected to be written.
                game.Files["Config/user.ini"] = game.Entry("user.ini", "[User]", 1, "if_missing");
                // config.ini already exists from GameFolder, and the asserts expect this "seed"
                // entry to leave it unchanged.
                game.Files["Config/config.ini"] = game.Entry("config.ini", "[Other]", 1, "seed");
                // Kept to compare against after the run.
                string config = File.ReadAllText(game.PathOf("Config/config.ini"));
                game.Publish();

                UpdateResult result = game.Run();

                Assert.True(result.Ok);
                // 7 is the version given to the Bralevo.exe entry.
                Assert.Equal(7, result.ClientVersion);
                Assert.Equal(UpdatePhase.Done, game.Reports.Last().Phase);
                Assert.Equal("base", File.ReadAllText(game.PathOf("data_pak/base.pak")));
                Assert.Equal("map a", File.ReadAllText(game.PathOf("data_pak/maps/a.pak")));
                Assert.Equal("key", File.ReadAllText(game.PathOf("data_pak/client.key")));
                Assert.Equal("[User]", File.ReadAllText(game.PathOf("Config/user.ini")));
                Assert.Equal(exe, File.ReadAllBytes(game.PathOf("Bralevo.exe")));
                // Um if_missing que ja existe fica como esta.
                Assert.Equal(config, File.ReadAllText(game.PathOf("Config/config.ini")));
                // Pak versions are kept in data_pak/paks.state.json, the other files' versions in
                // launcher.state.json at the root.
                InstallState paks = InstallState.Load(game.PathOf("data_pak/paks.state.json"));
                InstallState files = InstallState.Load(game.PathOf("launcher.state.json"));
                Assert.Equal(new[] { 2, 4, 3, 7 }, new[] { paks.Get("base.pak"), paks.Get("maps/a.pak"),
                    files.Get("data_pak/client.key"), files.Get("Bralevo.exe") });

                // With nothing changed, a second run must finish without any Downloading report.
                Assert.True(game.Run().Ok);
                Assert.False(game.Downloaded);

                // Mesmo tamanho, outra data: o cache de hash nao pode confirmar.
                File.WriteAllText(game.PathOf("data_pak/base.pak"), "BASE");
                File.SetLastWriteTimeUtc(game.PathOf("data_pak/base.pak"), System.DateTime.UtcNow.AddMinutes(1));
                // Content differs from the manifest, so the run must fetch base.pak again and
                // restore "base".
                Assert.True(game.Run().Ok);
                Assert.Equal("base", File.ReadAllText(game.PathOf("data_pak/base.pak")));
            }
        }

        [Fact]
        public void SelfUpdateSwapsTheLauncherAndTheOldCopyIsRemoved()
        {
            using (var game = new GameFolder())
            {
                // A fake old launcher at LauncherPath, which the swap should move to ".old".
                File.WriteAllText(game.LauncherPath, "old launcher");
                // Any signed PE that differs from the old text will do as the new launcher; the
                // test assembly is used.
                byte[] fresh = GameFolder.Signed(typeof(UpdateTests).Assembly.Location);
                game.Launcher = game.Entry("BrataRen.exe", fresh, 2);
                game.Publish();

                // RestartLauncher is set, the new bytes are at LauncherPath and the previous copy
                // sits beside it as .old.
                Assert.True(game.Run().RestartLauncher);
                Assert.Equal(fresh, File.ReadAllBytes(game.LauncherPath));
                Assert.Equal("old launcher", File.ReadAllText(game.LauncherPath + ".old"));

                GameUpdater.CleanupAfterSelfUpdate(game.LauncherPath);
                // Polls up to 50 × 100 ms = 5 s, since the .old copy may be removed after
                // CleanupAfterSelfUpdate returns.
                for (int i = 0; i < 50 && File.Exists(game.LauncherPath + ".old"); i++) Thread.Sleep(100);
                Assert.False(File.Exists(game.LauncherPath + ".old"));
            }
        }

        [Fact]
        public void AManifestThatCannotBeTrustedOrReadAbortsTheRun()
        {
            using (var game = new GameFolder())
            {
                // A manifest without "paks" must be rejected as BadManifest.
                game.Publish(withPaks: false);
                Assert.Equal(UpdateError.BadManifest, game.Run().Error);

                game.Publish();
                // CdnServer serves a file on disk before generating a signature, so this fixed
                // 256-byte file replaces the valid one and must fail the check.
                File.WriteAllBytes(Path.Combine(game.CdnDir, "paks", "manifest.json.sig"), new byte[256]);
                Assert.Equal(UpdateError.BadSignature, game.Run().Error);

                // With the server stopped, the manifest cannot be fetched at all.
                game.Server.Dispose();
                Assert.Equal(UpdateError.NoConnection, game.Run().Error);
            }
        }

        [Fact]
        public void RefusedEntriesArePendingAndNeverWritten()
        {
            using (var game = new GameFolder())
            {
                byte[] altered = GameFolder.Signed(LauncherAssembly);
                // Flipping one bit after signing makes the signature no longer match the content,
                // so the .dll must be refused.
                altered[0x300] ^= 1;
                // Each key breaks one rule: a ".." or "." segment, a backslash, a pak key not
                // ending in .pak, a leading '/', a ':' drive, an empty segment, and the launcher's
                // own file name.
                string[] unsafeKeys = { "../escape.pak", "./dot.pak", "maps\\back.pak", "notes.txt", "/rooted.ini", "C:/drive.ini", "a//b.ini", "BrataRen.exe" };
                foreach (string key in unsafeKeys)
                {
                    (key.EndsWith(".ini") || key.EndsWith(".exe") ? game.Files : game.Paks)[key] = game.Entry("x.pak", "x");
                }
                // An unknown mode, which must leave the entry pending.
                game.Files["odd.ini"] = game.Entry("odd.ini", "odd", 1, "weird");
                // The served bytes hash differently from the declared sha256.
                game.Files["bad.ini"] = game.Entry("bad.ini", Encoding.UTF8.GetBytes("served"), sha256: FileOps.Sha256Hex(Encoding.UTF8.GetBytes("wanted")));
                // The unsigned launcher assembly as an .exe fails the Authenticode requirement.
                game.Files["tools/unsigned.exe"] = game.Entry("unsigned.exe", File.ReadAllBytes(LauncherAssembly));
                game.Files["tools/altered.dll"] = game.Entry("altered.dll", altered);
                game.Publish();

                UpdateResult result = game.Run();

                Assert.Equal(UpdateError.FilesPending, result.Error);
                // The expected list also names data_pak/client.key and Bralevo.exe, which this
                // manifest has no entries for.
                string[] expected = unsafeKeys.Concat(new[] { "odd.ini", "bad.ini", "tools/unsigned.exe", "tools/altered.dll",
                    "data_pak/client.key", "Bralevo.exe" }).ToArray();
                // Compared sorted, so the order in which entries were refused does not matter.
                Assert.Equal(expected.OrderBy(k => k), result.ErrorArgs.OrderBy(k => k));
                // Only config.ini and the updater's own bookkeeping files remain, so no refused
                // entry left any file, partial or whole, anywhere under Root.
                Assert.Equal(new[] { "config.ini", "launcher.hashcache.json", "launcher.log", "launcher.state.json", "paks.state.json" },
                    Directory.GetFiles(game.Root, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void AnInterruptedDownloadResumesFromItsPartialFile()
        {
            using (var game = new GameFolder())
            {
                // 5004 bytes: 5000 'p' then " end".
                byte[] pak = Encoding.UTF8.GetBytes(new string('p', 5000) + " end");
                game.Paks["big.pak"] = game.Entry("big.pak", pak);
                game.Publish();
                // The partial file is named after the target plus the first 12 hex characters of
                // the expected hash and ".part". Its 4000 'p' bytes match the pak's start, so a
                // resume asks for bytes=4000- and gets the last 1004 bytes.
                game.Write("data_pak/big.pak." + FileOps.Sha256Hex(pak).Substring(0, 12) + ".part", new string('p', 4000));

                game.Run();

                Assert.Equal(pak, File.ReadAllBytes(game.PathOf("data_pak/big.pak")));
                string log = File.ReadAllText(game.PathOf("launcher.log"));
                // The log must show the resume offset and must not report that the server ignored
                // the Range header and sent the whole file.
                Assert.Contains("retomando a partir do byte 4000", log);
                Assert.DoesNotContain("ignorou o Range", log);
            }
        }

        [Fact]
        public void ADowngradeIsSkippedAndOrphanMapsAreDeleted()
        {
            using (var game = new GameFolder())
            {
                game.Write("data_pak/maps/a.pak", "installed v5");
                game.Write("data_pak/maps/old.pak", "retired");
                // Installed state says maps/a.pak is at version 5; old.pak exists but the manifest
                // will not list it.
                game.Write("data_pak/paks.state.json", "{\"maps/a.pak\":5}");
                // Version 3 is below the installed 5, so nothing is downloaded and the state keeps
                // 5.
                game.Paks["maps/a.pak"] = game.Entry("maps/a.pak", "offered v3", 3);
                game.Publish();

                game.Run();

                Assert.False(game.Downloaded);
                Assert.Equal("installed v5", File.ReadAllText(game.PathOf("data_pak/maps/a.pak")));
                Assert.Equal(5, InstallState.Load(game.PathOf("data_pak/paks.state.json")).Get("maps/a.pak"));
                // old.pak is not in the manifest, so the run deletes it.
                Assert.False(File.Exists(game.PathOf("data_pak/maps/old.pak")));
            }
        }

        [Fact]
        public void NothingIsDownloadedWhenTheDiskIsFullTheGameIsRunningOrTheRunIsCancelled()
        {
            using (var game = new GameFolder())
            {
                game.Paks["small.pak"] = game.Entry("small.pak", "small");
                // Only the declared size changes to 2^50 = 1125899906842624 bytes while the served
                // body stays "h", so the free-space check sees the huge size before any download.
                game.Paks["huge.pak"] = game.Entry("huge.pak", "h").Replace("\"size\":1,", "\"size\":" + (1L << 50) + ",");
                game.Publish();
                UpdateResult full = game.Run();
                Assert.Equal(UpdateError.DiskFull, full.Error);
                // ErrorArgs[1] is the space needed: 2^50 for huge.pak, 5 for small.pak and a 200
                // MB margin, so 1125899906842624 + 5 + 209715200 = 1125900116557829.
                Assert.Equal((1L << 50) + "small".Length + 200L * 1024 * 1024, long.Parse(full.ErrorArgs[1]));

                game.Paks.Remove("huge.pak");
                game.Publish();
                // /bin/sleep copied as Bralevo.exe and run with 30, so a process from that path
                // stays alive during the run.
                File.Copy("/bin/sleep", game.PathOf("Bralevo.exe"));
                using (Process running = Process.Start(new ProcessStartInfo(game.PathOf("Bralevo.exe"), "30") { UseShellExecute = false }))
                {
                    try
                    {
                        Assert.Equal(UpdateError.GameRunning, game.Run().Error);
                    }
                    finally
                    {
                        // Killed in finally so a failing assert leaves no process behind.
                        running.Kill();
                        running.WaitForExit();
                    }
                }

                var cts = new CancellationTokenSource();
                cts.Cancel();
                // A token already cancelled ends the run as Canceled, and small.pak, never fetched
                // by the earlier stopped runs, is still absent.
                Assert.True(game.Run(cts.Token).Canceled);
                Assert.False(File.Exists(game.PathOf("data_pak/small.pak")));
            }
        }
    }
}
