using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace AldeLix
{
    public partial class CheckoutWindow : Window
    {
        /// <summary>
        /// Address loaded into the web view once the window has loaded.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// "success" or "cancel" when a checkout query ended the window. Null when it closed any
        /// other way, including a return to a loopback or app host URL that had no checkout query.
        /// </summary>
        public string? Result { get; private set; }

        public CheckoutWindow(string url)
        {
            _url = url;
            InitializeComponent();
            Loaded += CheckoutWindow_Loaded;
        }

        private async void CheckoutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If the checkout page never loads at all (slow network or a blocked port),
            // stop and say so instead of spinning forever.
            var watchdog = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            // Fires once, 20 s after loading starts. It only changes the text while the page is
            // still hidden, so a page that appeared in time is left alone.
            watchdog.Tick += (s, args) =>
            {
                watchdog.Stop();
                if (CheckoutWebView.Visibility != Visibility.Visible)
                {
                    StatusText.Text = "Checkout is taking too long to load. Check your internet connection, then close this window and try again.";
                }
            };
            watchdog.Start();

            try
            {
                // This folder is separate from the main window's "WebView2" folder, so checkout
                // runs in its own browser profile.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AldeLix",
                    "WebView2-Checkout");
                Directory.CreateDirectory(userDataFolder);

                var environmentOptions = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--enable-gpu-rasterization --enable-zero-copy --smooth-scrolling"
                };
                var environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    environmentOptions);
                await CheckoutWebView.EnsureCoreWebView2Async(environment);
                CheckoutWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                CheckoutWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                CheckoutWebView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
                CheckoutWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                // Three events can reveal the page, and whichever fires first wins. RevealWebView
                // ignores the later calls.
                CheckoutWebView.CoreWebView2.ContentLoading += (s, args) => RevealWebView();
                CheckoutWebView.CoreWebView2.DOMContentLoaded += (s, args) => RevealWebView();
                CheckoutWebView.NavigationCompleted += (s, args) =>
                {
                    RevealWebView();
                    // On failure the page is hidden again and the error shows on the overlay.
                    // Stopping the watchdog keeps its message from overwriting this one.
                    if (!args.IsSuccess)
                    {
                        watchdog.Stop();
                        StatusText.Text = $"Couldn't load checkout ({args.WebErrorStatus}). Close and try again.";
                        LoadingOverlay.Visibility = Visibility.Visible;
                        CheckoutWebView.Visibility = Visibility.Collapsed;
                    }
                };
                // Set only after every handler above is attached, so the first navigation is
                // already observed.
                CheckoutWebView.Source = new Uri(_url);
            }
            catch (Exception)
            {
                // Without WebView2 we cannot safely take card details inside the app.
                // Do not open a browser - that would break the one-window rule.
                watchdog.Stop();
                StatusText.Text = "Couldn't open secure checkout. Please try again.";
            }
        }

        private void RevealWebView()
        {
            if (CheckoutWebView.Visibility != Visibility.Visible)
            {
                CheckoutWebView.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Let the embedded checkout navigate freely (Stripe's own pages, 3-D Secure, then the app's site).
            // Only stop navigation once we reach OUR handoff URL, or the loopback return server, so that
            // exact URL is handled here and the user stays inside the app window.
            if (!IsAppReturnUrl(e.Uri, out var status)) return;

            // Cancelling keeps the return page from loading here. Close is queued so this handler
            // returns before the window is torn down.
            e.Cancel = true;
            Result = status;
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// True for a checkout status query, the app's site (success / cancel handoff) or the loopback return server (localhost).
        /// </summary>
        private static bool IsAppReturnUrl(string uri, out string? status)
        {
            status = null;
            try
            {
                // A malformed URI throws and lands in the catch, which means "keep navigating".
                var parsed = new Uri(uri);

                // The query is checked before the host, so a checkout parameter on any host ends
                // the window. Each pair is split at the first '=' only. Any value other than
                // "success" is reported as "cancel"; for example, "checkout=failed" gives
                // "cancel".
                foreach (var segment in parsed.Query.TrimStart('?').Split('&'))
                {
                    var pair = segment.Split(new[] { '=' }, 2);
                    if (pair.Length == 2 && pair[0] == "checkout")
                    {
                        status = pair[1] == "success" ? "success" : "cancel";
                        return true;
                    }
                }

                // With no checkout parameter, a loopback or app host still ends checkout, but
                // status stays null.
                var host = parsed.Host.ToLowerInvariant();
                return parsed.IsLoopback ||
                       host == "aldelix.example" ||
                       host == "www.aldelix.example";
            }
            catch
            {
                return false;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
