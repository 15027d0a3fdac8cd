/*
 * Fetches files over HTTP with HttpWebRequest in two ways: GetSmall reads a whole response into
 * memory under a byte cap, and DownloadResumable streams a response into a partial file on disk,
 * appending from that file's current length when the server honours a Range request. Both use
 * CreateRequest for headers and timeouts, GetResponse to turn HTTP and network failures into
 * DownloadException with a retry flag, and ReadChunk to do the same for failures partway through
 * the body. Each request is aborted through the cancellation token, and a failure seen after
 * cancellation surfaces as OperationCanceledException rather than DownloadException.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace BrataRen.Update
{
    // Download HTTP com User-Agent proprio (a CDN do Cloudflare bloqueia rajada
    // "Mozilla/4.0 (compatible; MSIE ...)" com `broken link (1033)`) e com `Range`
    // para retomar bytes parciais em vez de refazer um arquivo de centenas de MB.
    //
    // Os erros sao `DownloadException` com um bit `Retryable`: 5xx, timeout, reset
    // e truncamento retentam; 404 e estouro de limite falham na hora (repetir nao
    // muda o resultado).
    public sealed class Downloader
    {
        /// <summary>
        /// Timeout bounds the wait in GetResponse and ReadWriteTimeout bounds each stream read,
        /// both in milliseconds, so 15 s and 30 s.
        /// </summary>
        private const int ConnectTimeoutMs = 15000;
        private const int ReadTimeoutMs = 30000;

        private readonly string _userAgent;

        public Downloader(string userAgent)
        {
            _userAgent = userAgent;
        }

        // Arquivos pequenos (manifesto, lista de server files): tudo na memoria,
        // capado para um manifesto corrompido nao estourar RAM.
        public byte[] GetSmall(string url, int maxBytes, CancellationToken ct, bool bustCache = true)
        {
            HttpWebRequest request;
            if (bustCache)
            {
                // Appends the current Unix time in seconds as _t, using "?" when the URL has no
                // query and "&" when it has one, so any cache along the way sees a new URL every
                // second.
                string busted = url + (url.IndexOf('?') < 0 ? "?" : "&")
                    + "_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                request = CreateRequest(busted);
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                request.Headers[HttpRequestHeader.Pragma] = "no-cache";
            }
            else
            {
                request = CreateRequest(url);
            }

            // Registering Abort means cancelling closes the connection, which makes a blocked
            // GetResponse or Read throw instead of waiting for its timeout.
            using (ct.Register(request.Abort))
            using (HttpWebResponse response = GetResponse(request, url, ct))
            {
                // Only 200 is accepted here, so any other success code is also reported as an
                // error, retryable only as IsRetryable decides.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new DownloadException("HTTP " + (int)response.StatusCode + " em " + url,
                        IsRetryable(response.StatusCode), null);

                using (Stream stream = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] chunk = new byte[16384];
                    int read;
                    while ((read = ReadChunk(stream, chunk, url, ct)) > 0)
                    {
                        // The cap is checked before writing, so the buffer never grows past
                        // maxBytes. For example, with maxBytes 20000 the first 16384-byte chunk
                        // passes and a second one is rejected because 32768 > 20000. Exceeding the
                        // cap is final, not retryable.
                        if (output.Length + read > maxBytes)
                            throw new DownloadException(url + " passou de " + maxBytes + " bytes", false, null);
                        output.Write(chunk, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        // Baixa `url` para `partPath` a partir do tamanho atual do parcial, chamando
        // `onBytes` por bloco (bytes negativos = o parcial foi descartado e a contagem
        // volta a zero). Sucesso = arquivo em `partPath` com exatamente `expectedSize`.
        public void DownloadResumable(string url, string partPath, long expectedSize, Action<long> onBytes, CancellationToken ct)
        {
            // The resume offset is the partial file's length, and its bytes are assumed to be the
            // start of the same file; nothing here checks them.
            long resumeFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

            // A partial longer than the expected size cannot be a prefix of it, so it is deleted
            // and the caller's running count is lowered by its length.
            if (resumeFrom > expectedSize)
            {
                File.Delete(partPath);
                onBytes(-resumeFrom);
                resumeFrom = 0;
            }

            // An equal length means the file is already complete, so no request is made and
            // onBytes is not called. With expectedSize 0 and no partial file, the method returns
            // without creating one.
            if (resumeFrom == expectedSize)
                return;

            HttpWebRequest request = CreateRequest(url);
            if (resumeFrom > 0)
            {
                // AddRange(resumeFrom) asks for every byte from that offset to the end of the
                // file.
                request.AddRange(resumeFrom);
                Log.Write(url + ": retomando a partir do byte " + resumeFrom + " de " + expectedSize);
            }

            using (ct.Register(request.Abort))
            using (HttpWebResponse response = GetResponse(request, url, ct, partPath, resumeFrom, onBytes))
            {
                FileMode fileMode;
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    // So anexa se o Content-Range comecar exatamente no offset pedido;
                    // qualquer outro range descarta o parcial.
                    string contentRange = response.Headers[HttpResponseHeader.ContentRange] ?? "";
                    // For example, with resumeFrom 1000 the header must begin "bytes 1000-". Any
                    // other start means the bytes would land at the wrong offset, so the partial
                    // is deleted and the retry starts from zero.
                    if (!contentRange.StartsWith("bytes " + resumeFrom + "-", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(partPath);
                        onBytes(-resumeFrom);
                        throw new DownloadException("Content-Range inesperado (" + contentRange + ") em " + url, true, null);
                    }
                    fileMode = FileMode.Append;
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Servidor ignorou o Range (caso comum no Cloudflare): recomeca limpo.
                    if (resumeFrom > 0)
                    {
                        Log.Write(url + ": servidor ignorou o Range, recomecando do zero");
                        onBytes(-resumeFrom);
                        resumeFrom = 0;
                    }
                    // Create truncates any existing partial, which matches the -resumeFrom already
                    // reported to the caller.
                    fileMode = FileMode.Create;
                }
                else
                {
                    throw new DownloadException("HTTP " + (int)response.StatusCode + " em " + url,
                        IsRetryable(response.StatusCode), null);
                }

                // The target folder may not exist yet on the first attempt.
                Directory.CreateDirectory(Path.GetDirectoryName(partPath));
                using (Stream stream = response.GetResponseStream())
                using (FileStream output = new FileStream(partPath, fileMode, FileAccess.Write, FileShare.None, 65536))
                {
                    byte[] chunk = new byte[65536];
                    int read;
                    while ((read = ReadChunk(stream, chunk, url, ct)) > 0)
                    {
                        // resumeFrom tracks the total length of the file on disk, and the check
                        // runs before writing, so the file never holds more than expectedSize
                        // bytes. For example, with expectedSize 100 and 90 bytes written, a
                        // 20-byte chunk triggers this branch. The stream is disposed before the
                        // delete because it holds the file with FileShare.None.
                        if (resumeFrom + read > expectedSize)
                        {
                            // Mais bytes que o manifesto diz que o arquivo tem: o download veio
                            // errado (redirect, erro HTML); descarta o parcial para nao ficar
                            // preso nesse loop.
                            output.Dispose();
                            File.Delete(partPath);
                            onBytes(-resumeFrom);
                            throw new DownloadException(url + " veio maior que os " + expectedSize + " bytes do manifesto", false, null);
                        }
                        output.Write(chunk, 0, read);
                        resumeFrom += read;
                        // Only positive chunk sizes are reported here; the negative values
                        // elsewhere undo bytes reported earlier, so the caller's running total
                        // always equals the file's length.
                        onBytes(read);
                    }
                }
            }

            // Reaching the end of the stream early is retryable, and the partial file is kept so
            // the next call resumes from its length.
            if (resumeFrom != expectedSize)
                throw new DownloadException(url + " terminou com " + resumeFrom + " de " + expectedSize + " bytes", true, null);
        }

        private HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.UserAgent = _userAgent;
            request.Timeout = ConnectTimeoutMs;
            request.ReadWriteTimeout = ReadTimeoutMs;
            // Decompression is off so the bytes counted and written are the bytes as stored, which
            // is what expectedSize and the Range offsets refer to.
            request.AutomaticDecompression = DecompressionMethods.None;
            // NoCacheNoStore means a response is never served from the local cache and never
            // stored there.
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            return request;
        }

        private static HttpWebResponse GetResponse(HttpWebRequest request, string url, CancellationToken ct, string partPath = null,
            long resumeFrom = 0, Action<long> onBytes = null)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // A WebException that carries a response means the server answered with an error
                // status. That response is disposed at once to free the connection, and only its
                // status is kept.
                if (ex.Response is HttpWebResponse errorResponse)
                {
                    HttpStatusCode status = errorResponse.StatusCode;
                    errorResponse.Dispose();

                    // 416: o Range nao bate mais com o arquivo do servidor - descarta o
                    // parcial, tira seus bytes da contagem e deixa a tentativa seguinte comecar limpa.
                    if (status == HttpStatusCode.RequestedRangeNotSatisfiable && partPath != null)
                    {
                        File.Delete(partPath);
                        onBytes(-resumeFrom);
                        throw new DownloadException("HTTP 416 em " + url + " - retomada descartada", true, ex);
                    }

                    throw new DownloadException("HTTP " + (int)status + " em " + url, IsRetryable(status), ex);
                }

                // Cancelado na UI aborta a request - sai como cancelamento, nao como erro de download.
                ct.ThrowIfCancellationRequested();
                throw new DownloadException(ex.Status + " em " + url + ": " + ex.Message, true, ex);
            }
        }

        private static int ReadChunk(Stream stream, byte[] chunk, string url, CancellationToken ct)
        {
            try
            {
                return stream.Read(chunk, 0, chunk.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is WebException || ex is ObjectDisposedException)
            {
                ct.ThrowIfCancellationRequested();
                throw new DownloadException("conexao interrompida em " + url + ": " + ex.Message, true, ex);
            }
        }

        private static bool IsRetryable(HttpStatusCode status)
        {
            int code = (int)status;
            // 5xx, 408 and 429 are treated as transient; every other status, such as 404 or 403,
            // is final.
            return code >= 500 || code == 408 || code == 429;
        }
    }
}
