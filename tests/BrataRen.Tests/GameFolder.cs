using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrataRen.Cdn;
using BrataRen.Update;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrataRen.Tests
{
    /// <summary>
    /// A temporary game folder whose Config/config.ini points at a CDN stand-in serving a temporary
    /// folder, as the launcher runs against the real CDN.
    /// </summary>
    public sealed class GameFolder : IDisposable
    {
        public readonly string Root = NewTempDir();
        public readonly string CdnDir = NewTempDir();
        /// <summary>
        /// Picked once per instance; Url and the config.ini written in the constructor both use it.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Manifest key to entry JSON; Publish writes Paks under "paks" and Files under "files",
        /// keyed as given.
        /// </summary>
        public readonly Dictionary<string, string> Paks = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public readonly List<UpdateProgress> Reports = new List<UpdateProgress>();
        /// <summary>
        /// Entry JSON for the launcher; when null, Publish leaves the "launcher" key out.
        /// </summary>
        public string Launcher;
        public string LauncherPath;
        public readonly CdnServer Server;

        public GameFolder()
        {
            LauncherPath = Path.Combine(Root, "BrataRen.exe");
            Server = new CdnServer(CdnDir, Port);
            Server.Start();
            Write("Config/config.ini", "[Assets]\r\nPakManifestUrl=" + Url("paks/manifest.json") + "\r\n");
            // Log output goes under Root, where tests read launcher.log.
            Log.Init(Root);
        }

        public string Url(string path) => "http://127.0.0.1:" + Port + "/" + path;

        /// <summary>
        /// Keys use '/', so "data_pak/base.pak" becomes Root plus data_pak and base.pak joined with
        /// the platform separator.
        /// </summary>
        public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            File.WriteAllText(PathOf(relative), text);
        }

        /// <summary>Serves bytes under paks/ and returns their manifest entry.</summary>
        public string Entry(string url, byte[] bytes, int version = 1, string mode = null, string sha256 = null)
        {
            // url may hold subfolders: "maps/a.pak" is served at paks/maps/a.pak and its folder is
            // created first.
            string served = Path.Combine(CdnDir, "paks", url);
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.WriteAllBytes(served, bytes);
            // size is always bytes.Length, and a given sha256 replaces the real hash so served
            // bytes can mismatch on purpose. For example, Entry("user.ini", "[User]", 1,
            // "if_missing") gives version 1, size 6, url user.ini and mode if_missing.
            return "{\"version\":" + version + ",\"size\":" + bytes.Length + ",\"sha256\":\"" + (sha256 ?? FileOps.Sha256Hex(bytes))
                + "\",\"url\":\"" + url + "\"" + (mode == null ? "" : ",\"mode\":\"" + mode + "\"") + "}";
        }

        public string Entry(string url, string text, int version = 1, string mode = null) =>
            Entry(url, Encoding.UTF8.GetBytes(text), version, mode);

        public void Publish(bool withPaks = true)
        {
            // withPaks false drops the "paks" key entirely, which one test uses to get
            // BadManifest.
            string json = "{\"generated_at\":\"2026-12-18\""
                + (withPaks ? ",\"paks\":" + Object(Paks) : "")
                + ",\"files\":" + Object(Files)
                + (Launcher != null ? ",\"launcher\":" + Launcher : "") + "}";
            Directory.CreateDirectory(Path.Combine(CdnDir, "paks"));
            File.WriteAllText(Path.Combine(CdnDir, "paks", "manifest.json"), json);
        }

        private static string Object(Dictionary<string, string> entries) =>
            "{" + string.Join(",", entries.Select(kv => "\"" + kv.Key.Replace("\\", "\\\\") + "\":" + kv.Value)) + "}";

        /// <summary>Runs the updater as MainWindow.RunUpdate does, recording every report in order.</summary>
        public UpdateResult Run(CancellationToken ct = default(CancellationToken))
        {
            Reports.Clear();
            // Blocks on Result so tests stay synchronous.
            return new GameUpdater(Root, LauncherPath, "1.0.0.0").RunAsync(new Recorder(Reports), ct).Result;
        }

        /// <summary>
        /// True when any report was in the Downloading phase, which tells a run that fetched
        /// something from one that found everything current.
        /// </summary>
        public bool Downloaded => Reports.Any(r => r.Phase == UpdatePhase.Downloading);

        /// <summary>A copy of a PE file signed by the test signer, under the stand-in's trusted root.</summary>
        public static byte[] Signed(string pe)
        {
            // signer.crt and signer.key come from the Data folder next to the test binaries.
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            string output = Path.Combine(NewTempDir(), "signed.exe");
            var start = new ProcessStartInfo("osslsigncode", "sign -certs \"" + Path.Combine(data, "signer.crt") + "\" -key \""
                + Path.Combine(data, "signer.key") + "\" -in \"" + pe + "\" -out \"" + output + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so the child cannot stall on
                // a full pipe while WaitForExit waits for it.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            return File.ReadAllBytes(output);
        }

        public static string NewTempDir()
        {
            // A fresh GUID per call keeps folders apart between tests and between runs.
            string dir = Path.Combine(Path.GetTempPath(), "brataren-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static int FreePort()
        {
            // Binding port 0 makes the OS choose a free port, which is read back and released for
            // CdnServer to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server stops first so no request is still reading CdnDir while it is deleted; an
            // IOException on delete is swallowed so cleanup does not fail the test.
            Server.Dispose();
            foreach (string dir in new[] { Root, CdnDir })
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        private sealed class Recorder : IProgress<UpdateProgress>
        {
            private readonly List<UpdateProgress> _reports;
            public Recorder(List<UpdateProgress> reports) { _reports = reports; }
            /// <summary>
            /// The lock keeps adds from different threads from corrupting the list.
            /// </summary>
            public void Report(UpdateProgress value) { lock (_reports) _reports.Add(value); }
        }
    }
}
