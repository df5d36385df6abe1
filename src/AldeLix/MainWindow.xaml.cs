/*
 * Runs a desktop shell for a local web app. On load it starts a bundled Node.js server as a child
 * process, brings up WebView2 with a splash page from disk, polls the server over HTTP and then
 * points the view at it. The page talks back through JSON web messages that open a native video
 * player, an in-app checkout, an update download or an external browser. Native results go back
 * into the page by calling optional window functions through ExecuteScriptAsync. Closing hides the
 * window to a notification-area icon unless _isShuttingDown was set first; only then are the
 * timer, tray icon, HTTP client and server process torn down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;
using System.Windows.Forms;

namespace AldeLix
{
    /// <summary>
    /// Hosts the AldeLix web interface inside a WebView2 control and runs
    /// the embedded Node.js service behind it, stopping that service when the
    /// application quits.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by StartBackgroundServer and killed along with its whole process tree in StopServer.
        /// It stays null when node.exe or server.js is missing or the start throws.
        /// </summary>
        private Process? _serverProcess;
        /// <summary>
        /// Passed to the server as its PORT variable and used to build _serverUrl, so both sides
        /// agree on the same port.
        /// </summary>
        private readonly string _serverPort = "3000";
        private readonly string _serverUrl;
        /// <summary>
        /// Shared by the readiness poll and the update download. It is disposed in
        /// MainWindow_Closing, so neither can use it after the window really closes.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Decides what a close does: false hides the window to the tray, true lets it close and
        /// tear everything down. Each deliberate exit path sets it before calling Close.
        /// </summary>
        private bool _isShuttingDown;
        private NotifyIcon? _trayIcon;
        /// <summary>
        /// Created only after WebView2 is up, so a failed initialisation leaves it null; the
        /// null-conditional stop in the closing handler covers that case.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _updateTimer;

        // Virtual host that maps onto server/public so the native splash page
        // shows immediately while the service boots.
        private const string SplashHost = "aldelix.splash";

        // Smallest size a genuine installer download can have (20 MB).
        internal const long MinInstallerBytes = 20L * 1024 * 1024;

        public MainWindow()
        {
            _serverUrl = $"http://localhost:{_serverPort}";

            InitializeComponent();
            FullScreen.ZcFullScreen.Attach(this);
            // The icon exists from construction onward, so the window can be hidden to the tray
            // even before the web view has loaded.
            CreateTrayIcon();

            // Wait until WPF has a real window handle before touching WebView2.
            Loaded += MainWindow_Loaded;
            // Closing is intercepted so that an ordinary close only hides the window; see
            // MainWindow_Closing.
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Builds the notification-area icon with an Open/Quit menu. Quit is the way to really end
        /// the app, because ordinary closes only hide the window.
        /// </summary>
        private void CreateTrayIcon()
        {
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Open", null, (_, _) => ShowFromTray());
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add("Quit", null, (_, _) => QuitFromTray());

            // Takes the icon embedded in the running executable; when the process path is unknown,
            // or extraction gives null, the stock application icon is used instead.
            var icon = !string.IsNullOrEmpty(Environment.ProcessPath)
                ? System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath)
                : null;

            _trayIcon = new WinForms.NotifyIcon
            {
                Text = "AldeLix",
                Icon = icon ?? System.Drawing.SystemIcons.Application,
                ContextMenuStrip = menu,
                Visible = true
            };

            // Left click restores the window; other buttons are left alone, so right click opens
            // the context menu.
            _trayIcon.MouseClick += (_, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    ShowFromTray();
                }
            };
            // Double click also restores. Calling ShowFromTray twice in a row is harmless, since
            // each step just re-applies the visible, normal, activated state.
            _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        }

        // Brings this window back from the notification area to the front.
        public void RestoreFromBackground() => ShowFromTray();

        /// <summary>
        /// Undoes the hide done by MainWindow_Closing: it shows the window, puts it back on the
        /// taskbar, un-minimizes it, then pushes it to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            // Briefly making the window topmost raises it above other windows even if Activate did
            // not. Restoring the old value keeps it from staying pinned on top.
            bool wasTopmost = Topmost;
            Topmost = true;
            Topmost = wasTopmost;
            Focus();
        }

        /// <summary>
        /// Sets the flag first so MainWindow_Closing performs the real teardown instead of hiding
        /// the window again.
        /// </summary>
        private void QuitFromTray()
        {
            _isShuttingDown = true;
            Close();
        }

        /// <summary>
        /// This is async void because it is an event handler, so any exception must be caught here.
        /// The catch reports it and closes for real.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Start the AldeLix service first so its startup overlaps
                // the WebView2 runtime initialisation below.
                StartBackgroundServer();

                // Bring the WebView2 host up: this awaits the runtime against
                // the now-valid window handle.
                if (!await InitializeWebViewAsync()) return;

                // Only reached after WebView2 is initialised. A false result means the server
                // never answered or shutdown began; either way the app ends with a message box and
                // a real close.
                bool ready = await PollServerAsync();
                if (!ready)
                {
                    System.Windows.MessageBox.Show(
                        "Could not connect to the AldeLix local server. The application will close.",
                        "Server Connection Timeout",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    _isShuttingDown = true;
                    Close();
                    return;
                }

                // Replaces the splash page with the live app once the server has answered.
                await NavigateToAppAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Initialization error: {ex.Message}",
                    "AldeLix Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Sets the flag so the close below tears down the server instead of hiding the
                // window.
                _isShuttingDown = true;
                Close();
            }
        }

        /// <summary>
        /// Starts the bundled Node.js process to run both the web UI and
        /// transcoding service.
        /// </summary>
        private bool StartBackgroundServer()
        {
            // Returns false without throwing when files are missing or the start fails. The caller
            // ignores the result, so such a failure surfaces later as the poll timing out.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The bundled Node runtime and service live in the server/
                // folder. Fall back to a node.exe beside the executable for
                // the older flat layout.
                var bundleDir = Path.Combine(baseDir, "server");
                var nodeExe = Path.Combine(bundleDir, "node.exe");
                var serverScript = Path.Combine(bundleDir, "server.js");

                // Lookup order is server/node.exe first, then node.exe next to the executable;
                // with neither present no process is started.
                if (!File.Exists(nodeExe))
                {
                    var legacyNodeExe = Path.Combine(baseDir, "node.exe");
                    if (File.Exists(legacyNodeExe))
                    {
                        nodeExe = legacyNodeExe;
                    }
                    else
                    {
                        return false;
                    }
                }

                // The script is only looked for in server/, even when the legacy node.exe was
                // picked.
                if (!File.Exists(serverScript))
                {
                    return false;
                }

                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AldeLix",
                    "logs");
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, "server.log");

                // UseShellExecute must be false for EnvironmentVariables to apply, and with
                // CreateNoWindow it runs node without a console window. The script path is quoted
                // so spaces in the install folder survive, and bundleDir as working directory lets
                // the script resolve relative paths against its own folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = nodeExe,
                    Arguments = $"\"{serverScript}\"",
                    WorkingDirectory = bundleDir,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Provide configuration variables to the server, including
                // the bundle's ffmpeg.
                startInfo.EnvironmentVariables["PORT"] = _serverPort;
                // The ffmpeg path is passed whether or not the file exists.
                startInfo.EnvironmentVariables["FFMPEG_PATH"] = Path.Combine(bundleDir, "bin", "ffmpeg.exe");

                // Marks the server as running inside the desktop host.
                startInfo.EnvironmentVariables["ZC_DESKTOP"] = "1";

                // Start does not wait for the server to be ready; readiness is decided by
                // PollServerAsync.
                _serverProcess = new Process { StartInfo = startInfo };
                _serverProcess.Start();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Intermittently queries the local server until it responds with a
        /// valid HTTP success status.
        /// </summary>
        private async Task<bool> PollServerAsync()
        {
            // Fifty attempts with a 200 ms pause after each failed one give at least 10 s of
            // waiting, plus however long each request takes before it fails.
            int maxRetries = 50;
            int retryCount = 0;

            while (retryCount < maxRetries)
            {
                // Checked on every attempt, so a close during start-up stops the loop instead of
                // polling on.
                if (_isShuttingDown) return false;

                try
                {
                    // Any success status on the root URL counts as ready. A non-success reply such
                    // as 503 is retried just like a refused connection, which throws and is
                    // swallowed below.
                    var response = await _httpClient.GetAsync(_serverUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Port not bound yet; the service is still booting.
                }

                await Task.Delay(200);
                retryCount++;
            }

            return false;
        }

        /// <summary>
        /// Sets up WebView2 with a user-data folder pinned under the local
        /// application data folder.
        /// </summary>
        private async Task<bool> InitializeWebViewAsync()
        {
            // Without the WebView2 runtime the app cannot show anything, so
            // fail with an actionable message instead.
            if (string.IsNullOrEmpty(TryGetWebView2RuntimeVersion()))
            {
                // The user may choose to open the runtime download page. Either way the window
                // then closes for real and false is returned, so the Loaded handler stops.
                if (System.Windows.MessageBox.Show(
                        "AldeLix requires the Microsoft Edge WebView2 Runtime, which isn't installed on this PC.\n\n" +
                        "Click OK to open the download page, install it, then relaunch AldeLix.",
                        "WebView2 Runtime Required",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // No handler for the URL scheme; the message already explains.
                    }
                }

                _isShuttingDown = true;
                Close();
                return false;
            }

            // A fixed user-data folder keeps cookies and storage in one place across runs, instead
            // of in the WebView2 default location.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AldeLix",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);

            var environmentOptions = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--enable-gpu-rasterization --enable-zero-copy --smooth-scrolling"
            };
            // The null browser folder makes the environment use the installed runtime that was
            // found above.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                userDataFolder,
                environmentOptions);
            // This must complete before CoreWebView2 is touched; every setting and handler below
            // depends on it.
            await MainWebView.EnsureCoreWebView2Async(environment);

            MainWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            MainWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MainWebView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;

            // Close any active in-app trailer when the window is deactivated
            // or minimized, so it can't keep playing audio in the background.
            Deactivated += (_, _) => CloseTrailerForBackground();
            // Registered here, after WebView2 is ready, because CloseTrailerForBackground runs
            // script in the view.
            StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) CloseTrailerForBackground(); };

            // All page-to-host requests arrive through this single handler.
            MainWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // Check for updates every 12 hours, so a user who keeps
            // AldeLix open still learns about a new release.
            _updateTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromHours(12)
            };
            // The first tick comes 12 hours after start, not at start. DispatcherTimer ticks on
            // the UI thread, so the script call needs no marshalling.
            _updateTimer.Tick += (_, _) => CheckForUpdatesInBackgroundAsync();
            _updateTimer.Start();

            // Every new-window request is marked handled, so WebView2 never opens its own popup.
            // Only https links go to the default browser; anything else is dropped.
            MainWebView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;

                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri) &&
                    uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = uri.AbsoluteUri,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Failed to open external checkout URL: {ex.Message}");
                    }
                }
            };

            // WebView2 backs its background with its own colour, which paints
            // white over the page content if it isn't explicitly dark.
            MainWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 10, 10, 18);

            // Show the native dark splash as soon as the host is ready, while
            // the embedded service finishes booting.
            string publicDir = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "server", "public");
            // The splash is only shown if its file exists. Without it the view stays empty until
            // NavigateToAppAsync sets the app URL.
            if (File.Exists(Path.Combine(publicDir, "native-splash.html")))
            {
                // Maps the virtual host onto the folder, so files under public are served from
                // disk with an https origin without waiting for the Node server.
                MainWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    SplashHost, publicDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                MainWebView.Source = new Uri($"https://{SplashHost}/native-splash.html");
            }
            return true;
        }

        /// <summary>
        /// Reads a handoff object from the splash page, if it provides one. Its seq and elapsed
        /// values, plus the current Unix time in milliseconds, are added to the app URL as query
        /// parameters.
        /// </summary>
        private async Task NavigateToAppAsync()
        {
            var url = _serverUrl;

            // Splash handoff: pass the splash page's seq and elapsed time on
            // to the real app URL. If anything fails here we silently fall
            // back to plain navigation.
            try
            {
                // When the splash helper is absent, the script yields the JS string 'null'. After
                // the decode below it is compared as the text "null".
                var resultJson = await MainWebView.ExecuteScriptAsync(
                    "window.__zcSplash && window.__zcSplash.handoff ? JSON.stringify(window.__zcSplash.handoff()) : 'null'");
                // ExecuteScriptAsync returns the JSON-encoded form of the
                // last expression's value, so a JS string value comes back
                // double-encoded: deserialize once to get clean JSON text.
                var clean = JsonSerializer.Deserialize<string>(resultJson) ?? "null";
                if (clean != "null")
                {
                    using var doc = JsonDocument.Parse(clean);
                    var seq = doc.RootElement.GetProperty("seq").GetString() ?? "";
                    var elapsed = doc.RootElement.GetProperty("elapsed").GetInt32();
                    // An empty seq leaves the plain URL, so elapsed is never sent on its own.
                    if (seq.Length > 0)
                    {
                        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        url = $"{_serverUrl}/?zcseq={Uri.EscapeDataString(seq)}&zcelapsed={elapsed}&zcts={ts}";
                    }
                }
            }
            catch
            {
                // Plain navigation is the safe fallback.
            }

            // Setting Source starts navigation; this also moves the view off the splash on the
            // virtual host.
            MainWebView.Source = new Uri(url);
        }

        /// <summary>
        /// Returns the installed Microsoft Edge WebView2 runtime version, or
        /// null/empty when it isn't installed.
        /// </summary>
        private static string? TryGetWebView2RuntimeVersion()
        {
            // Used only as an is-installed check; an exception from the lookup counts the same as
            // no runtime.
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Dispatches JSON messages shaped as {"action": ...} from the page. A non-string message,
        /// malformed JSON or a missing required url throws, and the outer catch only writes it to
        /// debug output. Messages not starting with "{" or lacking an action are ignored.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.TryGetWebMessageAsString();
                if (json.StartsWith("{"))
                {
                    var msg = JsonDocument.Parse(json).RootElement;
                    if (msg.TryGetProperty("action", out var actionEl))
                    {
                        string action = actionEl.GetString() ?? "";
                        // playVod reads optional fields with defaults: type becomes "movie" and a
                        // non-numeric resumeTime becomes 0. mediaId and playbackSession are taken
                        // via ToString, so a number such as 42 gives "42" and a string gives its
                        // text.
                        if (action == "playVod")
                        {
                            string url = msg.GetProperty("url").GetString() ?? "";
                            string title = msg.GetProperty("title").GetString() ?? "AldeLix VOD Player";
                            string mediaType = msg.TryGetProperty("type", out var type) ? type.GetString() ?? "movie" : "movie";
                            string mediaId = msg.TryGetProperty("mediaId", out var media) ? media.ToString() : "";
                            string playbackSession = msg.TryGetProperty("playbackSession", out var pbSession) ? pbSession.ToString() : "";
                            string accountEmail = msg.TryGetProperty("accountEmail", out var account) ? account.GetString() ?? "" : "";
                            double resumeSeconds = msg.TryGetProperty("resumeTime", out var resume) && resume.TryGetDouble(out var resumeValue) ? resumeValue : 0;
                            string? seekColor = msg.TryGetProperty("seekColor", out var seek) ? seek.GetString() : null;
                            string? volumeColor = msg.TryGetProperty("volumeColor", out var volume) ? volume.GetString() : null;

                            // Only string-valued header entries are copied, and a non-object
                            // headers value leaves headers null. A repeated name keeps the last
                            // value.
                            Dictionary<string, string>? headers = null;
                            if (msg.TryGetProperty("headers", out var headersEl) && headersEl.ValueKind == JsonValueKind.Object)
                            {
                                headers = new Dictionary<string, string>();
                                foreach (var prop in headersEl.EnumerateObject())
                                {
                                    if (prop.Value.ValueKind == JsonValueKind.String)
                                    {
                                        headers[prop.Name] = prop.Value.GetString() ?? "";
                                    }
                                }
                            }

                            // Queued on the dispatcher so the message handler returns before
                            // ShowDialog blocks for the life of the player.
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                var player = new VodPlayerWindow(
                                    url,
                                    title,
                                    headers,
                                    seekColor,
                                    volumeColor,
                                    mediaType,
                                    false,
                                    resumeSeconds);
                                // Progress is only pushed when the page supplied a mediaId. The
                                // page function is optional, and script failures are swallowed so
                                // playback is not interrupted.
                                player.ProgressReported += async (position, duration, final) =>
                                {
                                    if (MainWebView.CoreWebView2 == null || string.IsNullOrEmpty(mediaId)) return;
                                    try
                                    {
                                        var progressPayload = JsonSerializer.Serialize(new
                                        {
                                            mediaType,
                                            mediaId,
                                            accountEmail,
                                            position,
                                            duration,
                                            final
                                        });
                                        await MainWebView.ExecuteScriptAsync(
                                            $"window.__zippyNativeVodProgress && window.__zippyNativeVodProgress({progressPayload});");
                                    }
                                    catch { }
                                };
                                player.ViewingSampleReported += sample => ForwardNativeViewingSample(sample);
                                player.Owner = this;
                                // The dialog is modal: the code below runs after the player closes
                                // and reads its final state.
                                player.ShowDialog();
                                // Ended-without-failure and failed exclude each other here, so the
                                // page gets at most one of the two callbacks.
                                if (player.PlaybackEnded && !player.PlaybackFailed && MainWebView.CoreWebView2 != null)
                                {
                                    var endedPayload = JsonSerializer.Serialize(new { playbackSession, mediaId, mediaType });
                                    await MainWebView.ExecuteScriptAsync(
                                        $"window.__zippyNativeVodEnded && window.__zippyNativeVodEnded({endedPayload});");
                                }
                                if (player.PlaybackFailed && MainWebView.CoreWebView2 != null)
                                {
                                    var failurePayload = JsonSerializer.Serialize(new
                                    {
                                        kind = player.FailureKind,
                                        detail = player.FailureDetail,
                                        status = player.FailureStatus
                                    });
                                    await MainWebView.ExecuteScriptAsync(
                                        $"window.__zippyNativeVodFailed && window.__zippyNativeVodFailed({failurePayload});");
                                }
                            }));
                        }
                        else if (action == "openCheckout")
                        {
                            // url is required: a missing one throws and is logged by the outer
                            // catch, while an empty one is ignored below.
                            string url = msg.GetProperty("url").GetString() ?? "";
                            // A "checkout" always reports back, as "cancel"
                            // when the window closes without a result; other
                            // kinds only report a result they received.
                            string kind = msg.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() ?? "checkout" : "checkout";
                            // Queued so the modal checkout window opens after the message handler
                            // has returned.
                            if (!string.IsNullOrEmpty(url))
                            {
                                // Opened in-app rather than in the browser.
                                Dispatcher.BeginInvoke(() => OpenInAppCheckout(url, kind));
                            }
                        }
                        else if (action == "downloadUpdate")
                        {
                            // Queued so the download runs on the UI thread, where StartInAppUpdate
                            // updates the overlay.
                            string url = msg.GetProperty("url").GetString() ?? "";
                            if (!string.IsNullOrEmpty(url))
                            {
                                Dispatcher.BeginInvoke(new Action(async () => await StartInAppUpdate(url)));
                            }
                        }
                        else if (action == "openBrowser" || action == "openExternal")
                        {
                            // Unlike the new-window handler, plain http is accepted here as well
                            // as https.
                            string url = msg.GetProperty("url").GetString() ?? "";
                            // Only web links go to the shell, which would
                            // otherwise launch a local path or any handler.
                            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? link) &&
                                (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        Process.Start(new ProcessStartInfo
                                        {
                                            FileName = link.AbsoluteUri,
                                            UseShellExecute = true
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"Failed to open external browser: {ex.Message}");
                                    }
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to parse WebMessageReceived JSON: {ex.Message}");
            }
        }

        // Opens the checkout in a modal window and reports "success"/"cancel"
        // back to the page's __zippyCheckoutReturn().
        private async void OpenInAppCheckout(string url, string kind)
        {
            // Result mapping examples: kind "checkout" with no window result reports cancel, and
            // any other kind with no result reports nothing. A result other than "success", such
            // as "error", reports cancel.
            try
            {
                var window = new CheckoutWindow(url) { Owner = this };
                window.ShowDialog();
                string result = window.Result ?? (kind == "checkout" ? "cancel" : null)!;
                // The CoreWebView2 check covers the view going away while the dialog was open.
                if (!string.IsNullOrEmpty(result) && MainWebView.CoreWebView2 != null)
                {
                    string arg = result == "success" ? "success" : "cancel";
                    await MainWebView.ExecuteScriptAsync(
                        $"window.__zippyCheckoutReturn && window.__zippyCheckoutReturn('{arg}');");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"In-app checkout failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Ordinary closes are cancelled and turned into a hide with a balloon tip. Only a close
        /// made after _isShuttingDown is set goes on to the teardown below.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!_isShuttingDown)
            {
                e.Cancel = true;
                Hide();
                _trayIcon?.ShowBalloonTip(1500, "AldeLix", "AldeLix is still running in the notification area.", WinForms.ToolTipIcon.Info);
                return;
            }

            _isShuttingDown = true;
            // Teardown order: stop the timer so no script call fires during shutdown, then hide
            // and dispose the tray icon so it does not linger in the notification area. Last,
            // release the HTTP client and kill the server.
            _updateTimer?.Stop();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            _httpClient.Dispose();
            StopServer();
        }

        /// <summary>
        /// Terminates the Node.js background subprocess cleanly.
        /// </summary>
        private void StopServer()
        {
            // Kill(true) ends the whole process tree, so any child processes node started go with
            // it. When the process has already exited, nothing is done.
            try
            {
                if (_serverProcess != null && !_serverProcess.HasExited)
                {
                    _serverProcess.Kill(true);
                    _serverProcess.Dispose();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error stopping server process: {ex.Message}");
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                // Swaps the glyph: a single square when restored, two overlapping squares when
                // maximized. Only this button updates it.
                MaximizePath.Data = System.Windows.Media.Geometry.Parse("M 0,0 L 0,10 L 10,10 L 10,0 Z");
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaximizePath.Data = System.Windows.Media.Geometry.Parse("M 0,2 L 0,10 L 8,10 L 8,2 Z M 2,2 L 2,0 L 10,0 L 10,8 L 8,8");
            }
        }

        /// <summary>
        /// Downloads the installer to the temp folder behind the loading
        /// overlay, checks that it really is the AldeLix installer, then
        /// runs it and shuts the app down.
        /// </summary>
        private async Task StartInAppUpdate(string url)
        {
            // Order matters: the overlay goes up first, then the file is downloaded and validated,
            // and only a validated file is run. Any exception from these steps lands in the catch,
            // which restores the web view.
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                MainWebView.Visibility = Visibility.Collapsed;
                LoadProgress.IsIndeterminate = false;
                LoadProgress.Value = 0;
                StatusText.Text = "Downloading AldeLix Update (0%)...";

                string tempDir = Path.GetTempPath();
                // The file name in the temp folder is fixed, and FileMode.Create in the download
                // overwrites any earlier copy.
                string destinationPath = Path.Combine(tempDir, "AldeLixSetup.exe");

                await DownloadUpdateAsync(url, destinationPath);

                // Validation happens after the file is fully written. A rejected file is deleted,
                // and its reason becomes the error message shown below.
                string? invalidReason = DescribeInvalidInstaller(destinationPath);
                if (invalidReason != null)
                {
                    try
                    {
                        File.Delete(destinationPath);
                    }
                    catch
                    {
                        // Leaving the rejected file behind is harmless.
                    }
                    throw new InvalidOperationException(invalidReason);
                }

                StatusText.Text = "Launching installer...";
                LoadProgress.IsIndeterminate = true;

                // The installer is started through the shell with --auto-install. The app shuts
                // down right after launch, without waiting for the installer.
                Process.Start(new ProcessStartInfo
                {
                    FileName = destinationPath,
                    Arguments = "--auto-install",
                    WorkingDirectory = tempDir,
                    UseShellExecute = true
                });

                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to download update: {ex.Message}",
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                LoadingOverlay.Visibility = Visibility.Collapsed;
                MainWebView.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns null when the file passes, otherwise a user-facing reason. A file passes only if
        /// it exists, is at least MinInstallerBytes (20,971,520 bytes), and its version resource
        /// names AldeLixSetup as product or AldeLixSetup.dll as original filename. Example: a 5 MB
        /// file with the right product name is rejected.
        /// </summary>
        internal static string? DescribeInvalidInstaller(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "The update download is missing.";
            var versionInfo = FileVersionInfo.GetVersionInfo(path);
            bool isInstaller =
                string.Equals(versionInfo.ProductName, "AldeLixSetup", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(versionInfo.OriginalFilename, "AldeLixSetup.dll", StringComparison.OrdinalIgnoreCase);
            if (!isInstaller || info.Length < MinInstallerBytes)
                return "The update file on the server is not the AldeLix installer, so it was not run and AldeLix stays as it is." +
                       " Please try again later or download the installer from installer-site.example.";
            return null;
        }

        // Streams the installer to disk, reporting progress on the overlay.
        private async Task DownloadUpdateAsync(string url, string destinationPath)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed with
            // progress instead of buffered whole. A non-success status throws.
            using var response = await _httpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length this is -1, and the loop below skips progress updates,
            // leaving the bar at 0 until done.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            using var contentStream = await response.Content.ReadAsStreamAsync();
            // FileShare.None keeps other processes from opening the file while it is written; the
            // final true enables asynchronous I/O.
            using var fileStream = new FileStream(destinationPath, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalRead = 0;
            int read;
            while ((read = await contentStream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                totalRead += read;

                if (totalBytes > 0)
                {
                    // Example: 10,485,760 of 41,943,040 bytes read gives 0.25 × 100, so 25.
                    int percent = (int)((totalRead / (double)totalBytes) * 100);
                    Dispatcher.Invoke(() =>
                    {
                        LoadProgress.Value = percent;
                        StatusText.Text = $"Downloading AldeLix Update ({percent}%)...";
                    });
                }
            }
        }

        /// <summary>
        /// Goes through MainWindow_Closing, which hides the window unless shutdown was already
        /// requested.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The typeof guard makes the script a no-op on pages without closeActiveTrailer. Because
        /// this is async void, failures are caught and only logged.
        /// </summary>
        private async void CloseTrailerForBackground()
        {
            try
            {
                await MainWebView.ExecuteScriptAsync(
                    "if (typeof closeActiveTrailer === 'function') closeActiveTrailer();");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to close trailer on deactivate: {ex.Message}");
            }
        }

        private async void CheckForUpdatesInBackgroundAsync()
        {
            try
            {
                // Skips the tick when the view or its core is not available.
                if (MainWebView?.CoreWebView2 == null) return;
                await MainWebView.ExecuteScriptAsync(
                    "if (typeof checkForUpdates === 'function') checkForUpdates();");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Background update check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Forwards a native VOD playback sample into the web UI's analytics.
        /// </summary>
        private void ForwardNativeViewingSample(NativeViewingSample sample)
        {
            // Serializes on the calling thread, then queues the script call on the dispatcher.
            // CoreWebView2 is checked again inside, because the queued call may run after the view
            // is gone.
            if (MainWebView.CoreWebView2 == null) return;
            try
            {
                var payload = JsonSerializer.Serialize(sample);
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        if (MainWebView.CoreWebView2 != null)
                        {
                            await MainWebView.ExecuteScriptAsync(
                                $"window.zcAnalytics && window.zcAnalytics.nativePlayback({payload});");
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Failed to forward native playback sample: {ex.Message}");
                    }
                }));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to serialize native playback sample: {ex.Message}");
            }
        }
    }
}
