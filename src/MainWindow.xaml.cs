/*
 * Drives the launcher window. The constructor sizes the window, reads the command-line options and
 * the language, and draws the first state. Once the content is rendered, the feed starts loading
 * in parallel while the update waits for any running game to exit. RunUpdate passes progress
 * reports to ShowProgress, which stores them in fields that Render turns into status text,
 * percentage and bar width. A successful run sets _ready and shows the play button, a self-update
 * relaunches the process, and a failure offers a retry. LoadFeed fills the news and highlight
 * buttons and stores each link in the button's Tag for the click handlers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrataRen.Settings;
using BrataRen.Ui;
using BrataRen.Update;

namespace BrataRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Started from _root, with _root as working directory, by PlayButton_Click.
        /// </summary>
        private const string GameExe = "Bralevo.exe";
        /// <summary>
        /// Base of the see-all link; Site_Click appends a language query for English and Spanish.
        /// </summary>
        private const string NewsUrl = "https://bralevo.example/noticias";

        // Width of the loading bar housing, in pixels.
        private const double LoadingBarWidth = 434;

        /// <summary>
        /// Game folder: --root if given, else the launcher's own folder, made absolute; used for
        /// the log, the settings, the updater and the game start.
        /// </summary>
        private readonly string _root;
        private readonly string _launcherVersion;
        /// <summary>
        /// Value of --feed, or null; when set, Feed.LoadAsync tries only that URL.
        /// </summary>
        private readonly string _feedOverride;
        private readonly Button[] _highlights;
        private readonly Image[] _highlightImages;   // one image per highlight, same index
        private readonly Button[] _news;
        /// <summary>
        /// Replaced on every update attempt in RunUpdate; CloseButton_Click cancels the current one
        /// so the updater returns Canceled.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Replaced on each LoadFeed call; cancelling the previous one makes an older, slower load
        /// drop its result.
        /// </summary>
        private CancellationTokenSource _feedCts;
        /// <summary>
        /// Latest progress report; Render shows its phase only once one has arrived.
        /// </summary>
        private UpdateProgress _lastProgress;
        /// <summary>
        /// Last non-null file name, kept so that reports without a name still show the file in the
        /// status.
        /// </summary>
        private string _lastFileName;
        /// <summary>
        /// Bar fill from 0 to 1; it is kept when a report has no byte total, so the bar does not
        /// jump back.
        /// </summary>
        private double _fraction;
        private long _sizeDone;
        private long _sizeTotal;
        /// <summary>
        /// Set after a failed run so Render shows the error status instead of the last phase.
        /// </summary>
        private bool _failed;

        public int ClientVersion { get; private set; }   // client version installed, 0 if unknown
        public string LauncherVersion { get { return _launcherVersion; } }
        public string Root { get { return _root; } }

        // The artboard is 1233x710: a fixed size that, on a small or scaled
        // laptop screen, overflows the work area.
        // This fits it instead, keeping the proportion.
        private const double ArtWidth = 1233;
        private const double ArtHeight = 710;

        // Shrinks the window to the work area (taskbar excluded), never
        // above the artboard size.
        private void FitToWorkArea()
        {
            Rect area = SystemParameters.WorkArea;
            // Example: a 1000x600 work area gives min(1, 0.811, 0.845) = 0.811, so the width
            // limits, and the height becomes floor(575.8) = 575.
            double scale = Math.Min(1, Math.Min(area.Width / ArtWidth, area.Height / ArtHeight));
            // Floor, not Round: rounding 1233 * 0.9659 up comes to 710.6 and
            // the vertical DPI rounds it again to 711 — 1px taller than the
            // work area, which is exactly what this method exists to avoid.
            Width = Math.Floor(ArtWidth * scale);
            Height = Math.Floor(ArtHeight * scale);
        }

        public MainWindow()
        {
            // Named elements exist only after InitializeComponent, so every later step that
            // touches them must come after it.
            InitializeComponent();
            FitToWorkArea();
            // Log.Init and the updater take _root, so it is resolved before them.
            _root = Path.GetFullPath(ArgValue("--root") ?? AppDomain.CurrentDomain.BaseDirectory);
            _feedOverride = ArgValue("--feed");
            _launcherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Log.Init(_root);
            GameUpdater.CleanupAfterSelfUpdate(LauncherPath);
            _highlights = new[] { Highlight1, Highlight2, Highlight3 };
            _highlightImages = new[] { Highlight1Image, Highlight2Image, Highlight3Image };
            _news = new[] { News1, News2, News3, News4, News5 };
            // The language must be set before Render, which reads every text from Strings.
            Strings.Language = GameSettings.LoadLanguage(_root);
            // The hover image is a precomputed copy of the play image with each colour channel
            // raised by 22%.
            PlayBright.Source = Brighten((BitmapSource)PlayImage.Source, 1.22);
            Render();
        }

        private static string ArgValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Element 0 is the executable path, so the scan starts at 1. It stops one short of the
            // end, so a name given as the last argument has no value and yields null. The first
            // occurrence wins: --root A --root B gives A.
            for (int i = 1; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            // LoadFeed is async void and not awaited, so news and images load while the wait and
            // the update run.
            LoadFeed();
            // The game files must not be in use while they are replaced, hence the wait before the
            // update.
            await WaitForGameToClose();
            await RunUpdate();
        }

        // --wait-pid: waits (up to 20 s) for that game process to exit
        // before its files are updated.
        private static Task WaitForGameToClose()
        {
            int pid;
            // No --wait-pid, or a value that is not an integer: there is nothing to wait for.
            if (!int.TryParse(ArgValue("--wait-pid"), out pid)) return Task.CompletedTask;
            return Task.Run(() =>
            {
                try
                {
                    // WaitForExit runs on a pool thread so the window stays responsive during up
                    // to 20 s of waiting; a timeout only logs and the update proceeds.
                    using (Process game = Process.GetProcessById(pid))
                        if (!game.WaitForExit(20000))
                            Log.Write("jogo (pid " + pid + ") nao fechou em 20 s; seguindo");
                }
                // gone already, or no permission to watch it: go on
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            });
        }

        private async Task RunUpdate()
        {
            UpdateResult result;
            do
            {
                // Every attempt starts from a clean state: not ready, not failed, play hidden, and
                // a fresh token.
                _ready = false;
                _failed = false;
                PlayButton.Visibility = Visibility.Collapsed;
                _cts = new CancellationTokenSource();
                // Checked before the run so that afterwards it is known whether this update
                // created the game config.
                bool hadGameConfig = GameSettings.GameConfigExists(_root);
                var updater = new GameUpdater(_root, LauncherPath, _launcherVersion);
                // The Progress is created here on the UI thread, so ShowProgress runs on the UI
                // thread and may touch controls.
                result = await updater.RunAsync(new Progress<UpdateProgress>(ShowProgress), _cts.Token);
                if (result.Canceled) return;   // closing the window cancels, no dialog
                if (result.RestartLauncher)
                {
                    // Self-update: relaunch the already updated executable and
                    // close this one, with no dialog.
                    RestartLauncher();
                    return;
                }
                // Taken from every finished run, whether it succeeded or failed.
                ClientVersion = result.ClientVersion;
                if (result.Ok)
                {
                    // the game config did not exist before this update:
                    // record the language chosen so far, once
                    if (!hadGameConfig && GameSettings.GameConfigExists(_root))
                        GameSettings.SaveLanguage(_root, Strings.Language);
                    _ready = true;
                    PlayButton.Visibility = Visibility.Visible;
                    return;
                }
                // Render shows the error status before the question dialog blocks.
                _failed = true;
                Render();
            }
            // on failure the player is asked; only a retry goes on
            while (MessageDialog.Ask(this,
                       Strings.Error(result.Error, result.ErrorArgs) + "\n\n" + Strings.RetryQuestion,
                       Strings.Retry,
                       Strings.NotNow));
        }

        private void ShowProgress(UpdateProgress p)
        {
            _lastProgress = p;
            if (p.FileName != null) _lastFileName = p.FileName;
            // Example: 30 MB done of 120 MB gives a fraction of 0.25. A Done report forces 1 even
            // without byte counts, and a report with a zero total keeps the previous fraction and
            // sizes.
            switch (p.Phase)
            {
                case UpdatePhase.Done:
                    _fraction = 1;
                    break;
                default:
                    if (p.BytesTotal > 0)
                    {
                        _fraction = (double)p.BytesDone / p.BytesTotal;
                        _sizeDone = p.BytesDone;
                        _sizeTotal = p.BytesTotal;
                    }
                    break;
            }
            Render();
        }

        /// <summary>
        /// Guards PlayButton_Click: it is true only after a successful run and is reset at the
        /// start of each attempt.
        /// </summary>
        private bool _ready;

        // ---------------------------------------------------------------
        // texts and loading bar from the current state
        private void Render()
        {
            NewsTitleText.Text = Strings.NewsTitle;
            SeeAllText.Text = Strings.SeeAll;
            // Before the first progress report, and without a failure, the status text is left as
            // it is.
            if (_failed)
                StatusText.Text = Strings.StatusError;
            else if (_lastProgress != null)
                StatusText.Text = Strings.Status(_lastProgress.Phase, _lastFileName, _lastProgress.RetryInSeconds);
            // Clamped to 0..1. Example: 0.25 gives 434 * 0.25 = 108.5, which Math.Round rounds to
            // the even 108 pixels.
            double f = Math.Max(0, Math.Min(1, _fraction));
            LoadingBar.Width = Math.Round(LoadingBarWidth * f);
            PercentText.Text = Strings.Percent(f);
            // The sizes stay blank until a report with a byte total has arrived.
            SizeText.Text = _sizeTotal > 0 ? Strings.Megabytes(_sizeDone, _sizeTotal) : "";
        }

        // language change from the settings dialog
        public void ApplyLanguage()
        {
            // Render refreshes the fixed texts first; LoadFeed then fetches the feed of the new
            // language and cancels any load still running.
            Render();
            LoadFeed();
        }

        // ---------------------------------------------------------------
        // Loads the feed once per call (at start and on a language change);
        // a new call cancels the previous one. A missing feed or image
        // only leaves those slots hidden.
        // ---------------------------------------------------------------
        private async void LoadFeed()
        {
            _feedCts?.Cancel();
            _feedCts = new CancellationTokenSource();
            var ct = _feedCts.Token;
            FeedData feed = await Feed.LoadAsync(Strings.Language, _feedOverride, ct);
            // A newer call, or closing the window, cancelled this token during the wait, so the
            // old feed is discarded and cannot overwrite the newer one.
            if (ct.IsCancellationRequested) return;

            for (int i = 0; i < _news.Length; i++)
            {
                // The feed, its list or the entry may be missing; each case yields null and hides
                // the slot.
                FeedNews item = feed != null && feed.News != null && i < feed.News.Count ? feed.News[i] : null;
                Button slot = _news[i];
                if (item == null || string.IsNullOrWhiteSpace(item.Title))
                {
                    slot.Visibility = Visibility.Collapsed;
                    continue;
                }
                string title = item.Title.Trim();
                Brush fill, stroke;
                // A missing or unknown category gives no badge: CategoryText stays null, and
                // NewsRow collapses the badge for it.
                bool hasCategory = NewsCategories.TryGetColors(item.Category, out fill, out stroke);
                slot.Content = new NewsRow
                {
                    DateText = Strings.NewsDate(item.Date),
                    CategoryText = hasCategory ? Strings.NewsCategory(item.Category) : null,
                    CategoryFill = fill,
                    CategoryStroke = stroke,
                    Title = title
                };
                // A link that is not absolute https leaves Tag null. The row still shows, but with
                // the arrow cursor, and clicks do nothing because OpenLink rejects null.
                slot.Tag = Feed.IsSafeLink(item.Link) ? item.Link : null;   // clicking opens it
                slot.Cursor = slot.Tag != null ? Cursors.Hand : Cursors.Arrow;
                slot.ToolTip = title;
                slot.Visibility = Visibility.Visible;
            }

            for (int i = 0; i < _highlights.Length; i++)
            {
                FeedHighlight item = feed != null && feed.Highlights != null && i < feed.Highlights.Count
                    ? feed.Highlights[i] : null;
                // Images load one after another; a missing entry skips the request.
                BitmapSource img = item == null ? null : await Feed.LoadImageAsync(item.Image, ct);
                // Checked after every image, since a language change may happen between them.
                if (ct.IsCancellationRequested) return;
                Button slot = _highlights[i];
                if (img == null)
                {
                    // Hidden, unlike the collapsed news rows, keeps the slot's layout space.
                    slot.Visibility = Visibility.Hidden;
                    continue;
                }
                // The image goes into the Image inside the button at the same index, as the two
                // are paired in the constructor.
                _highlightImages[i].Source = img;
                slot.Tag = Feed.IsSafeLink(item.Link) ? item.Link : null;   // clicking opens it
                slot.Cursor = slot.Tag != null ? Cursors.Hand : Cursors.Arrow;
                slot.Visibility = Visibility.Visible;
            }
        }

        private void Highlight_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(((Button)sender).Tag as string);
        }

        private void News_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(((Button)sender).Tag as string);
        }

        private void Site_Click(object sender, RoutedEventArgs e)
        {
            // "see all" opens the news page in the chosen language
            string url = NewsUrl + (Strings.Language == UiLanguage.En ? "?lang=en"
                : Strings.Language == UiLanguage.Es ? "?lang=es"
                : "");
            OpenLink(url);
        }

        private static void OpenLink(string url)
        {
            if (!Feed.IsSafeLink(url)) return;   // safety net: only https links are opened
            try
            {
                // Shell execute hands the URL to the system's default handler; a failure is only
                // logged.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });   // default browser
            }
            catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException)
            {
                Log.Write("nao consegui abrir " + url + ": " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks until an update run has succeeded.
            if (!_ready) return;
            try
            {
                // The working directory is set to the game folder so the game resolves relative
                // paths there.
                Process.Start(new ProcessStartInfo(Path.Combine(_root, GameExe)) { WorkingDirectory = _root });
            }
            catch (Win32Exception ex)
            {
                MessageDialog.Show(this, Strings.PlayFailed(ex.Message), Strings.Ok);
                return;
            }
            // The launcher closes only once the game has started; a start failure shows a dialog
            // and keeps it open.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Path of the running launcher executable; the updater gets it, and RestartLauncher starts
        /// it again.
        /// </summary>
        private static string LauncherPath { get { return Assembly.GetExecutingAssembly().Location; } }

        // Reopens this launcher process after a self-update with the same
        // arguments, then closes this one.
        private void RestartLauncher()
        {
            string[] args = Environment.GetCommandLineArgs();
            var sb = new StringBuilder();
            // Skips element 0, the executable, and quotes each remaining argument. Example: --root
            // and C:\Game Dir become "--root" "C:\Game Dir".
            for (int i = 1; i < args.Length; i++)
                sb.Append(i > 1 ? " " : "").Append(QuoteArg(args[i]));
            try
            {
                // UseShellExecute false starts the executable directly with the argument string.
                Process.Start(new ProcessStartInfo(LauncherPath, sb.ToString())
                {
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false
                });
            }
            catch (Win32Exception ex)
            {
                // The binary is already updated; the player reopens by hand.
                Log.Write("nao consegui reabrir o launcher atualizado: " + ex.Message);
                MessageDialog.Show(this, Strings.RestartFailed, Strings.Ok);
            }
            // Shuts down whether or not the new process started.
            Application.Current.Shutdown();
        }

        // CommandLineToArgvW quoting, inverse of the parsing done by
        // Environment.GetCommandLineArgs: every argument gets quotes;
        // backslashes only count as an escape when they precede a quote.
        private static string QuoteArg(string arg)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted, not written, until the next character decides. Before a
                // quote they are doubled and one more is added to escape it; otherwise they are
                // written as they are. Example: a\"b becomes "a\\\"b".
                if (c == '\\') { slashes++; continue; }
                if (c == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                sb.Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled. Example: C:\dir\ becomes "C:\dir\\", so the last
            // backslash does not escape the closing quote.
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove moves the window by its background; it requires the left button to be down,
            // hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling both tokens makes RunUpdate return on Canceled without a dialog and makes
            // LoadFeed drop its pending result.
            _cts?.Cancel();
            _feedCts?.Cancel();
            Application.Current.Shutdown();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            // Modal, with this window as owner.
            new Config(this).ShowDialog();
        }

        // Multiplies the colour channels (capped at the alpha, as Pbgra32 is
        // premultiplied): transparency and edge anti-aliasing stay untouched.
        private static BitmapSource Brighten(BitmapSource source, double factor)
        {
            // Converted to Pbgra32, so every pixel is four bytes in blue, green, red, alpha order;
            // the stride is therefore width * 4.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            int stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte a = pixels[i + 3];
                for (int channel = 0; channel < 3; channel++)
                    pixels[i + channel] = (byte)Math.Min(a, pixels[i + channel] * factor);
            }
            var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight,
                source.DpiX, source.DpiY, PixelFormats.Pbgra32, null, pixels, stride);
            // Frozen so the bitmap is immutable and can be shared across threads.
            result.Freeze();
            return result;
        }
    }
}
