/*
 * Fetches the launcher's news feed and highlight images on pool threads and hands back results
 * ready to use. LoadAsync downloads a size-limited JSON document, trying the language-specific
 * file before the generic one, and deserializes it into FeedData with its highlight and news
 * lists. LoadImageAsync decodes one image into a frozen bitmap, and IsSafeLink decides which links
 * may be opened. Failures are logged and become null, while cancellation is let through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BrataRen.Settings;
using BrataRen.Update;

namespace BrataRen.Ui
{
    // Wire shape of the CDN feed — Json.NET is not referenced by the
    // project, so the feed is read with the system
    // DataContractJsonSerializer; unknown keys are ignored, and every field
    // the launcher needs for a slot is validated before use.
    [DataContract]
    public sealed class FeedData
    {
        /// <summary>
        /// Either list is null when its key is absent; MainWindow checks for that and reads only as
        /// many entries as it has slots.
        /// </summary>
        [DataMember(Name = "highlights")] public List<FeedHighlight> Highlights;
        [DataMember(Name = "news")] public List<FeedNews> News;
    }

    [DataContract]
    public sealed class FeedHighlight
    {
        /// <summary>
        /// Loaded through LoadImageAsync, which accepts http as well as https.
        /// </summary>
        [DataMember(Name = "image")] public string Image;   // highlight image URL
        /// <summary>
        /// Opened only when it is absolute https.
        /// </summary>
        [DataMember(Name = "link")] public string Link;     // image target
    }

    [DataContract]
    public sealed class FeedNews
    {
        /// <summary>
        /// A null or whitespace title hides the row.
        /// </summary>
        [DataMember(Name = "title")] public string Title;   // row text, trimmed
        [DataMember(Name = "link")] public string Link;     // news target
        [DataMember(Name = "date")] public string Date;     // shown on the row
        /// <summary>
        /// Unknown values show no badge.
        /// </summary>
        [DataMember(Name = "category")] public string Category;   // story kind, colors the badge
    }

    // Feed client: reads feed.{lang}.json, then feed.json, from the CDN.
    // Nothing here ever blocks or fails the launcher: a feed or image
    // outage simply means those slots stay empty.
    public static class Feed
    {
        public const string DefaultBaseUrl = "https://cdn.bralevo.example/launcher/";
        private static readonly Downloader Http = new Downloader("BrataRen-feed");
        /// <summary>
        /// 256 KiB, which is 262144 bytes; highlight images may be up to 5 MiB.
        /// </summary>
        private const int MaxFeedBytes = 256 * 1024;       // checked before parsing
        private const int MaxImageBytes = 5 * 1024 * 1024;

        // overrideUrl comes from --feed: then only that URL is tried. Each
        // failure is logged and the next URL is tried.
        public static Task<FeedData> LoadAsync(UiLanguage language, string overrideUrl, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Example: language En tries feed.en.json and then feed.json under the base URL.
                string[] urls = overrideUrl != null
                    ? new[] { overrideUrl }
                    : new[]
                    {
                        DefaultBaseUrl + "feed." + language.ToString().ToLowerInvariant() + ".json",
                        DefaultBaseUrl + "feed.json"
                    };
                foreach (string url in urls)
                {
                    try
                    {
                        byte[] bytes = Http.GetSmall(url, MaxFeedBytes, ct);
                        var serializer = new DataContractJsonSerializer(typeof(FeedData));
                        // The first URL that downloads and parses returns at once; later URLs are
                        // not requested.
                        using (var ms = new MemoryStream(bytes))
                            return (FeedData)serializer.ReadObject(ms);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // Cancellation is left out of the filter so it propagates instead of being
                        // logged and moving on to the next URL.
                        Log.Write("feed: " + url + " indisponivel (" + ex.Message + ")");
                    }
                }
                return null;   // no feed this time: the slots stay empty
            });
        }

        // Highlight image (http or https), decoded fully in memory and
        // frozen for the UI thread; null when it cannot be loaded.
        public static Task<BitmapSource> LoadImageAsync(string url, CancellationToken ct)
        {
            return Task.Run<BitmapSource>(() =>
            {
                // A null, relative or non-web URL returns null before any request.
                if (!IsWebUrl(url, true)) return null;
                try
                {
                    byte[] bytes = Http.GetSmall(url, MaxImageBytes, ct, false);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap no longer
                    // needs the stream; Freeze lets a bitmap made on a pool thread be used on the
                    // UI thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = new MemoryStream(bytes);
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    Log.Write("feed: imagem " + url + " indisponivel (" + ex.Message + ")");
                    return null;
                }
            });
        }

        // Links opened in the browser: absolute https only.
        public static bool IsSafeLink(string url)
        {
            return IsWebUrl(url, false);
        }

        private static bool IsWebUrl(string url, bool allowHttp)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            // Uri lowercases the scheme, so HTTPS in capitals also passes; a file or mailto URI
            // fails.
            return uri.Scheme == Uri.UriSchemeHttps || (allowHttp && uri.Scheme == Uri.UriSchemeHttp);
        }
    }
}
