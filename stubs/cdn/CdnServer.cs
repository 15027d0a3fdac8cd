/*
 * Stands in for the launcher's CDN for local runs and tests. CdnServer serves one folder over HTTP
 * on 127.0.0.1 with HttpListener: the URL path, without its query string, names a file under the
 * folder; "Range: bytes=N-" gets 206 with the rest of the file, a plain request gets 200 with all
 * of it, a missing file gets 404 and a path outside the folder gets 403. A request for
 * manifest.json.sig that has no such file on disk is answered with a fresh signature of the
 * manifest.json next to it, made with the private key compiled into this program (cdn-key.xml),
 * whose public half is in ManifestSignature. Run as "BrataRen.Cdn.exe FOLDER PORT" it serves until
 * killed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace BrataRen.Cdn
{
    /// <summary>
    /// Local HTTP server for one folder. Each request is handled on its own thread, and a failure
    /// in one request only drops that request.
    /// </summary>
    public sealed class CdnServer : IDisposable
    {
        private const string SignatureName = "manifest.json.sig";

        /// <summary>
        /// Private key in RSA XML form, read once from the embedded cdn-key.xml.
        /// </summary>
        private static readonly string KeyXml = ReadKey();

        /// <summary>
        /// Full path of the served folder, ending in a separator, so a prefix test tells whether a
        /// path is inside it.
        /// </summary>
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Set by Dispose. Mono keeps IsListening true after Close, so the accept loop cannot rely
        /// on it.
        /// </summary>
        private volatile bool _disposed;

        public CdnServer(string folder, int port)
        {
            _root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            {
                Console.Error.WriteLine("uso: BrataRen.Cdn.exe PASTA PORTA");
                return 2;
            }
            using (var server = new CdnServer(args[0], port))
            {
                server.Start();
                Console.WriteLine("CDN local servindo " + server._root + " em http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Starts listening and returns; requests are accepted on a background thread.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "CdnServer" }.Start();
        }

        /// <summary>
        /// Stops listening and frees the port. Requests still running fail on their own.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _listener.Close();
        }

        /// <summary>
        /// Accepts requests until GetContext fails, which Dispose causes by closing the listener.
        /// Any other failure there also ends the loop, as it would only repeat.
        /// </summary>
        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex)
                {
                    if (!_disposed)
                        Console.Error.WriteLine("cdn: parou de aceitar conexoes: " + ex.Message);
                    return;
                }
                // Uma thread por request, fora do pool: um download longo prende a thread dele,
                // e o proprio HttpListener (e testes no mesmo processo) dependem do pool.
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                Respond(context.Request, context.Response);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // Cliente desconectou ou o arquivo sumiu no meio: so esta request cai.
                Console.Error.WriteLine("cdn: " + context.Request.RawUrl + " falhou: " + ex.Message);
                try
                {
                    context.Response.Abort();
                }
                catch (Exception)
                {
                    // ja fechada
                }
            }
        }

        private void Respond(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = MapPath(request.RawUrl);
            if (path == null)
            {
                response.StatusCode = 403;
                response.ContentLength64 = 0;
                return;
            }

            using (Stream body = Open(path))
            {
                if (body == null)
                {
                    response.StatusCode = 404;
                    response.ContentLength64 = 0;
                    return;
                }

                long length = body.Length;
                long start = RangeStart(request.Headers["Range"]);
                if (start >= length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + length);
                    response.ContentLength64 = 0;
                    return;
                }
                if (start >= 0)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + (length - 1) + "/" + length);
                }
                else
                {
                    start = 0;
                }

                long left = length - start;
                response.ContentLength64 = left;

                body.Position = start;
                Stream output = response.OutputStream;
                byte[] buffer = new byte[65536];
                while (left > 0)
                {
                    int read = body.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    // Arquivo encolheu durante o envio: a resposta sai curta e o cliente ve truncamento.
                    if (read <= 0)
                        break;
                    output.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }

        /// <summary>
        /// Turns the request path, as sent and without its query, into a full path under the
        /// folder, or null when it points outside the folder or is not a valid path. The raw URL is
        /// used because Mono's Request.Url has already decoded and collapsed "..", so an escape
        /// attempt is refused here instead of being quietly mapped elsewhere.
        /// </summary>
        private string MapPath(string rawUrl)
        {
            int query = rawUrl.IndexOf('?');
            string rawPath = query < 0 ? rawUrl : rawUrl.Substring(0, query);
            if (!rawPath.StartsWith("/", StringComparison.Ordinal))
                return null;
            try
            {
                string relative = Uri.UnescapeDataString(rawPath).TrimStart('/');
                string full = Path.GetFullPath(Path.Combine(_root, relative));
                return full.StartsWith(_root, StringComparison.Ordinal) ? full : null;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return null;
            }
        }

        /// <summary>
        /// The file itself when it exists, else a signature of the neighbouring manifest.json for
        /// manifest.json.sig, else null.
        /// </summary>
        private static Stream Open(string path)
        {
            if (File.Exists(path))
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            if (Path.GetFileName(path) == SignatureName)
            {
                string manifest = path.Substring(0, path.Length - ".sig".Length);
                if (File.Exists(manifest))
                    return new MemoryStream(Sign(File.ReadAllBytes(manifest)));
            }

            return null;
        }

        /// <summary>
        /// Start offset of a "bytes=N-" Range header, or -1 when there is none. Other range forms
        /// are not used by the launcher and get the whole file.
        /// </summary>
        private static long RangeStart(string header)
        {
            if (header == null || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || !header.EndsWith("-", StringComparison.Ordinal))
                return -1;
            string number = header.Substring("bytes=".Length, header.Length - "bytes=".Length - 1);
            return long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out long start) ? start : -1;
        }

        /// <summary>
        /// RSA PKCS#1 v1.5 signature over SHA-256 of the bytes, 256 bytes long.
        /// </summary>
        private static byte[] Sign(byte[] data)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(KeyXml);
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private static string ReadKey()
        {
            using (Stream stream = typeof(CdnServer).Assembly.GetManifestResourceStream("BrataRen.Cdn.cdn-key.xml"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
