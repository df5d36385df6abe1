/*
 * Plays one remote movie or series stream through LibVLC in a WPF window, with the title bar,
 * controls and a startup cover drawn as popups over the native video surface. Once the window has
 * loaded, playback starts at idle priority. A half-second timer then applies any resume point,
 * moves the timeline, reports progress to the owner and adds up watched seconds for analytics
 * events. Engine errors are classified by reading HTTP statuses from LibVLC's log. Retryable
 * errors tear down and rebuild the whole engine after a growing delay, using the supplied browser
 * headers on the last try, before the window closes as failed. Chosen audio and subtitle track
 * names live in static fields, so later windows in the same process reapply them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AldeLix
{
    public partial class VodPlayerWindow : Window
    {
        /// <summary>
        /// Null until StartNativePlayback runs, and null again after TeardownEngine, so every
        /// handler that can run between a teardown and the next start checks for null first.
        /// </summary>
        private LibVLC? _libVLC;
        private MediaPlayer? _mediaPlayer;
        /// <summary>
        /// The Media currently handed to the player. PlayNativeMedia disposes the previous instance
        /// only after Play has accepted the new one.
        /// </summary>
        private Media? _media;
        // Reports the playhead back to main window so completed media can be hidden.
        public event Action<double, double, bool>? ProgressReported;
        // One progress point for each watched piece of time, not only a finished item.
        public event Action<NativeViewingSample>? ViewingSampleReported;
        /// <summary>
        /// _timer drives playback bookkeeping, _activityTimer hides the overlays after idle time,
        /// and _mousePollTimer polls the cursor. _nativeRetryTimer delays a rebuild and
        /// _startupSafetyTimer caps how long the cover stays up.
        /// </summary>
        private DispatcherTimer? _timer;
        private DispatcherTimer? _activityTimer;
        private DispatcherTimer? _mousePollTimer;
        private DispatcherTimer? _nativeRetryTimer;
        private DispatcherTimer? _startupSafetyTimer;
        /// <summary>
        /// Parsed as an absolute Uri in PlayNativeMedia. A relative or malformed value throws
        /// there, which StartNativePlayback turns straight into a failure instead of a retry.
        /// </summary>
        private readonly string _streamUrl;
        /// <summary>
        /// Only User-Agent and Referer/Referrer are read from this, and only on the
        /// browser-identity attempt against a direct remote stream.
        /// </summary>
        private readonly Dictionary<string, string>? _headers;
        private bool _isUserActive = true;
        /// <summary>
        /// Set on mouse down over the timeline so Timer_Tick stops overwriting the thumb. The seek
        /// itself is applied on mouse up.
        /// </summary>
        private bool _isDraggingSlider = false;
        private bool _trackMenuOpen = false;
        /// <summary>
        /// Static, so the choice carries over to every later player window in the process. Names
        /// are kept instead of ids because ids are per stream. _preferredSpuChosen separates "never
        /// chose" from "chose Off", which is stored as an empty name.
        /// </summary>
        private static string? _preferredAudioTrackName;
        private static string? _preferredSpuTrackName;
        private static bool _preferredSpuChosen = false;
        /// <summary>
        /// Set before Close in EscalateNativeFailure and in Window_Closed. Queued dispatcher
        /// callbacks and the retry timer check it so they do nothing to a window that is going
        /// away.
        /// </summary>
        private bool _isClosing = false;

        // Exposed to MainWindow before the user opens another title.
        public bool PlaybackFailed { get; private set; } = false;
        // True only when LibVLC reports EndReached, used to hide finished media.
        public bool PlaybackEnded { get; private set; } = false;
        // A typed failure lets the UI say what actually went wrong instead of
        // a generic "unsupported format" for every kind of outage.
        public string FailureKind { get; private set; } = "";
        /// <summary>
        /// Filled only when a transport error text was recorded. FailureStatus stays 0 when only a
        /// connection message matched and no HTTP code was seen.
        /// </summary>
        public string FailureDetail { get; private set; } = "";
        public int FailureStatus { get; private set; }
        /// <summary>
        /// Normalised to exactly "series" or "movie", whatever casing or other value the caller
        /// passed.
        /// </summary>
        private readonly string _mediaType;
        private readonly string _analyticsTitle;
        /// <summary>
        /// Ensure a single play event and a single error event per window, even across engine
        /// retries.
        /// </summary>
        private bool _hasEmittedPlay = false;
        private bool _hasEmittedError = false;
        /// <summary>
        /// Stopwatch ticks of the previous analytics sample; 0 means no baseline yet, so the next
        /// SampleAdvancingMedia call only records one.
        /// </summary>
        private long _lastAnalyticsTickTimestamp = 0;
        /// <summary>
        /// Watched seconds not yet emitted; they are flushed once they reach 1 second, or on the
        /// final call.
        /// </summary>
        private double _pendingSampleSeconds = 0;
        /// <summary>
        /// Media time at the previous sample; -1 means unknown, so the next advance is not
        /// credited.
        /// </summary>
        private long _lastAnalyticsMediaTimeMs = -1;
        // Resume uses the stored Xtream/Stalker timestamp rather than local UI state.
        private readonly double _resumeSeconds;
        /// <summary>
        /// Becomes true on the first tick where the length is known and the stream is seekable,
        /// whether or not a seek was made. ReportProgress stays silent until then whenever a resume
        /// point exists.
        /// </summary>
        private bool _resumeApplied = false;
        /// <summary>
        /// Throttles non-final progress reports to one every 5 seconds.
        /// </summary>
        private DateTime _lastProgressReport = DateTime.MinValue;
        // Saved before Close() because EndReached fires after LibVLC has already stopped and Length becomes 0.
        private long _lastDurationMs = 0;
        /// <summary>
        /// Last positive playhead. EndReached falls back to it when Time already reads 0 or -1
        /// after the engine stopped.
        /// </summary>
        private long _lastObservedTimeMs = 0;
        /// <summary>
        /// While true, further engine errors are ignored so one failure queues only one rebuild. It
        /// is cleared when the retry fires or when playback starts.
        /// </summary>
        private bool _nativeRetryScheduled = false;
        /// <summary>
        /// Number of retries already scheduled; 0 on the first attempt.
        /// </summary>
        private int _nativeRetryAttempts = 0;
        private bool _useBrowserIdentity = false;
        // Surfaces the provider's answer instead of an unexplained stall.
        private string _lastTransportError = "";
        /// <summary>
        /// 0 means no HTTP status has been seen on any attempt so far.
        /// </summary>
        private int _lastTransportStatus = 0;
        /// <summary>
        /// Total attempts including the first, so at most three retries, waiting 1000, 2500 and
        /// 5000 ms in turn.
        /// </summary>
        private const int MaxNativeAttempts = 4;
        private static readonly int[] RetryDelaysMs = { 1000, 2500, 5000 };
        /// <summary>
        /// Static so every window shares one lock; LibVLC raises Log on its own threads while the
        /// UI thread also writes.
        /// </summary>
        private static readonly object NativeLogLock = new object();

        /// <summary>
        /// Reads the screen cursor position, so movement is noticed whichever window receives the
        /// mouse messages.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);
        /// <summary>
        /// Sequential layout of two 32-bit ints, matching the Win32 POINT that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }
        /// <summary>
        /// Previous polled position. _hasCursorPos stays false until the first poll, so that
        /// baseline is not mistaken for movement.
        /// </summary>
        private POINT _lastCursorPos;
        private bool _hasCursorPos = false;

        /// <summary>
        /// Win32 message ids for mouse move and button presses that the thread filter treats as
        /// user activity.
        /// </summary>
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// In preview mode the controls get fixed sample values and the overlays open on Loaded,
        /// and the constructor returns before the load handlers are hooked, so no engine is ever
        /// created.
        /// </summary>
        public VodPlayerWindow(string streamUrl, string title, Dictionary<string, string>? headers = null, string? seekColorHex = null, string? volumeColorHex = null, string mediaType = "movie", bool previewMode = false, double resumeSeconds = 0)
        {
            InitializeComponent();

            _streamUrl = streamUrl;
            _headers = headers;
            // NaN or infinity becomes 0 and negatives are clamped, e.g. -5 becomes 0.
            _resumeSeconds = double.IsFinite(resumeSeconds) ? Math.Max(0, resumeSeconds) : 0;
            _mediaType = string.Equals(mediaType, "series", StringComparison.OrdinalIgnoreCase) ? "series" : "movie";
            // For series, an episode suffix is stripped so analytics group episodes under one
            // show, e.g. "Show - S01E02: Pilot" becomes "Show".
            _analyticsTitle = _mediaType == "series"
                ? Regex.Replace(title ?? "", @"\s+-\s+S\d+E\d+:?.*$", "", RegexOptions.IgnoreCase).Trim()
                : (title ?? "").Trim();
            // If stripping leaves nothing, the raw title is used instead.
            if (string.IsNullOrEmpty(_analyticsTitle))
            {
                _analyticsTitle = title ?? "";
            }

            ApplyThemeColors(seekColorHex, volumeColorHex);
            TitleText.Text = title;
            SubtitleText.Text = _mediaType == "series" ? "SERIES STREAM" : "MOVIE STREAM";

            if (previewMode)
            {
                CurrentTimeText.Text = "0:02";
                TotalTimeText.Text = "1:42:18";
                TimelineSlider.Value = 36;
                Loaded += (_, _) =>
                {
                    StartupPopup.IsOpen = false;
                    StartupTailPopup.IsOpen = false;
                    TitlePopup.IsOpen = true;
                    ControlsPopup.IsOpen = true;
                    UpdatePopupLayout();
                };
                return;
            }

            // SourceInitialized puts up the cover as soon as an HWND exists, and Loaded starts
            // playback. Activated re-lays out the popups because they do not follow the window on
            // their own.
            SourceInitialized += VodPlayerWindow_SourceInitialized;
            Loaded += VodPlayerWindow_Loaded;
            Activated += (_, _) =>
            {
                UpdatePopupLayout();
            };
        }

        private void VodPlayerWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // Detaches itself so the cover is shown from here only once.
            SourceInitialized -= VodPlayerWindow_SourceInitialized;

            // Popups cannot take their final DPI-aware bounds until WPF has a
            // real HWND. Measuring them here removes the startup corner flash.
            PlayerRoot.UpdateLayout();
            ShowStartupCover();
        }

        /// <summary>
        /// Runs once. The video control's template is built before an engine is attached to it, and
        /// StartNativePlayback is queued at ContextIdle so layout and the cover are done before
        /// LibVLC starts.
        /// </summary>
        private void VodPlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= VodPlayerWindow_Loaded;
            VideoPlayer.ApplyTemplate();
            PlayerRoot.UpdateLayout();
            // The cover may already be open from SourceInitialized; it is only reopened if not.
            if (!StartupPopup.IsOpen)
            {
                ShowStartupCover();
            }
            UpdatePopupLayout();
            Dispatcher.BeginInvoke(new Action(StartNativePlayback), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Shows the cover and hides the normal overlays. StartupPopup is closed and reopened after
        /// the tail popup, the same order the retry path uses. The 12 second cap restarts each
        /// time.
        /// </summary>
        private void ShowStartupCover()
        {
            StartupStatusText.Text = "Getting your content ready…";
            StartupTitleText.Text = TitleText.Text;
            TitlePopup.IsOpen = false;
            ControlsPopup.IsOpen = false;
            StartupPopup.IsOpen = false;
            StartupTailPopup.IsOpen = true;
            StartupPopup.IsOpen = true;
            UpdatePopupLayout();
            RestartStartupSafetyTimer();
        }

        /// <summary>
        /// Each call drops the old timer and starts a fresh 12 second one, so the cap counts from
        /// the latest showing. When it fires, the cover goes even if no frame has arrived.
        /// </summary>
        private void RestartStartupSafetyTimer()
        {
            _startupSafetyTimer?.Stop();
            _startupSafetyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _startupSafetyTimer.Tick += (_, _) =>
            {
                _startupSafetyTimer?.Stop();
                HideStartupCover();
            };
            _startupSafetyTimer.Start();
        }

        /// <summary>
        /// The cover always closes. When the window is closing, the title and controls stay shut;
        /// otherwise they open and the 3 second idle countdown starts.
        /// </summary>
        private void HideStartupCover()
        {
            _startupSafetyTimer?.Stop();
            StartupPopup.IsOpen = false;
            StartupTailPopup.IsOpen = false;
            if (_isClosing)
            {
                return;
            }
            TitlePopup.IsOpen = true;
            ControlsPopup.IsOpen = true;
            ResetActivityTimer();
        }

        /// <summary>
        /// Used for the first start and again from the retry timer after TeardownEngine, each time
        /// building a fresh LibVLC and MediaPlayer. Any exception here, including a bad URI or Play
        /// refusing the media, goes straight to EscalateNativeFailure, not through the retry
        /// ladder.
        /// </summary>
        private void StartNativePlayback()
        {
            if (_isClosing)
            {
                return;
            }

            try
            {
                Core.Initialize();

                _libVLC = new LibVLC();
                _libVLC.Log += LibVLC_Log;
                // The stream's own User-Agent replaces LibVLC's only on the browser-identity
                // attempt, and only for a direct remote http(s) stream.
                if (_useBrowserIdentity && IsDirectRemoteStream() &&
                    _headers != null &&
                    _headers.TryGetValue("User-Agent", out var streamUserAgent) &&
                    !string.IsNullOrWhiteSpace(streamUserAgent))
                {
                    _libVLC.SetUserAgent("AldeLix", streamUserAgent);
                }
                _mediaPlayer = new MediaPlayer(_libVLC);
                _mediaPlayer.Volume = 80;
                _mediaPlayer.EndReached += MediaPlayer_EndReached;
                _mediaPlayer.Playing += MediaPlayer_Playing;
                _mediaPlayer.EncounteredError += MediaPlayer_EncounteredError;

                VideoPlayer.MediaPlayer = _mediaPlayer;
                // Creates the UI timers only on the first start; later retries reuse them.
                EnsureUiTimersStarted();

                PlayNativeMedia();
            }
            catch (Exception ex)
            {
                EscalateNativeFailure($"startup {ex.GetType().Name}: {ex.Message}");
            }
        }

        private bool IsDirectRemoteStream()
        {
            return Uri.TryCreate(_streamUrl, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                   !uri.IsLoopback;
        }

        /// <summary>
        /// Builds a Media for the stream and starts it on the current player. It does nothing when
        /// closing or before the engine exists.
        /// </summary>
        private void PlayNativeMedia()
        {
            if (_isClosing || _libVLC == null || _mediaPlayer == null)
            {
                return;
            }

            // Logs a 1-based count, e.g. "Attempt 1/4", with the URL passed through RedactUrlText.
            WriteNativeLog($"Attempt {_nativeRetryAttempts + 1}/{MaxNativeAttempts} " +
                $"({(_useBrowserIdentity ? "browser" : "LibVLC")} identity) → {RedactUrlText(_streamUrl)}");
            var nextMedia = new Media(_libVLC, new Uri(_streamUrl));

            // Either spelling of the referrer header is accepted and passed to LibVLC as a
            // per-media option; a blank value is skipped.
            if (_useBrowserIdentity && IsDirectRemoteStream() && _headers != null &&
                (_headers.TryGetValue("Referer", out var referer) ||
                 _headers.TryGetValue("Referrer", out referer)))
            {
                if (!string.IsNullOrWhiteSpace(referer))
                {
                    nextMedia.AddOption($":http-referrer={referer}");
                }
            }

            // The new media is stored before Play. If Play returns false, it is disposed and the
            // previous one restored, and the throw lands in StartNativePlayback's catch.
            var previousMedia = _media;
            _media = nextMedia;
            if (!_mediaPlayer.Play(nextMedia))
            {
                nextMedia.Dispose();
                _media = previousMedia;
                throw new InvalidOperationException("The native player could not start this stream.");
            }
            previousMedia?.Dispose();
        }

        private void EnsureUiTimersStarted()
        {
            if (_timer != null)
            {
                return;
            }

            // 500 ms playback tick, 3 second idle timeout and 150 ms cursor poll.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            _activityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _activityTimer.Tick += ActivityTimer_Tick;
            _activityTimer.Start();

            // Sees every message on the UI thread before dispatch and never marks it handled. The
            // event is static and holds a reference to this window, so Window_Closed removes the
            // handler.
            ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;

            _mousePollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _mousePollTimer.Tick += MousePollTimer_Tick;
            _mousePollTimer.Start();
        }

        /// <summary>
        /// Only warnings and errors are logged; errors are also scanned for a transport status.
        /// </summary>
        private void LibVLC_Log(object? sender, LogEventArgs e)
        {
            if (e.Level != LogLevel.Warning && e.Level != LogLevel.Error)
            {
                return;
            }
            if (e.Level == LogLevel.Error)
            {
                NoteTransportError(e.Message);
            }
            WriteNativeLog($"{e.Level} {e.Module}: {e.Message}");
        }

        // LibVLC's error string never says whether the provider refused the stream,
        // so reading the status code is the only way to tell a provider outage apart
        // from a container the engine cannot demux.
        private void NoteTransportError(string? message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // Matches lines such as "HTTP/1.1 404" or "HTTP 503". Each match overwrites the status
            // and message, so the last status seen wins; e.g. 404 gives the "no longer has" text
            // and 503 the "refused" text.
            var httpMatch = Regex.Match(message, @"HTTP(?:/[\d.]+)?\s+(\d{3})");
            if (httpMatch.Success)
            {
                var status = int.Parse(httpMatch.Groups[1].Value);
                _lastTransportStatus = status;
                _attemptTransportStatus = status;
                _lastTransportError = IsRetryableStatus(status)
                    ? $"The provider refused this stream (HTTP {status})."
                    : $"The provider no longer has this title available (HTTP {status}).";
                return;
            }
            // Connection-level messages set a text only if none was recorded yet, so an earlier
            // HTTP explanation is kept and the status is left unchanged.
            if (message.IndexOf("input can't be opened", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("unable to open the MRL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("connection failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrEmpty(_lastTransportError))
                {
                    _lastTransportError = "The provider couldn't be reached for this title.";
                }
            }
        }

        /// <summary>
        /// Retryable means 456, 408, 429, or any 5xx except 551. Everything else, e.g. 403 or 404,
        /// is final.
        /// </summary>
        private static bool IsRetryableStatus(int status)
        {
            if (status == 456 || status == 408 || status == 429)
            {
                return true;
            }
            // Xtream answers 551 when a title has been pulled — no amount of
            // retrying will bring it back, and re-hitting the error budget of
            // the very provider that can't serve it.
            if (status == 551)
            {
                return false;
            }
            return status >= 500 && status <= 599;
        }

        // The error that ends this attempt, therefore what failed it.
        private int _attemptTransportStatus = 0;

        /// <summary>
        /// With no HTTP status seen, the failure is assumed transient and retried; e.g. 503 retries
        /// while 404 gives up at once.
        /// </summary>
        private bool ShouldRetryAfterFailure()
        {
            if (_attemptTransportStatus == 0)
            {
                return true;
            }
            return IsRetryableStatus(_attemptTransportStatus);
        }

        /// <summary>
        /// Order matters: the view lets go of the player first, then the player, the media and the
        /// LibVLC instance are released. Clearing the analytics baselines makes the next engine
        /// start a new sample instead of crediting time across the gap.
        /// </summary>
        private void TeardownEngine()
        {
            _lastAnalyticsMediaTimeMs = -1;
            _lastAnalyticsTickTimestamp = 0;
            VideoPlayer.MediaPlayer = null;
            if (_mediaPlayer != null)
            {
                _mediaPlayer.EndReached -= MediaPlayer_EndReached;
                _mediaPlayer.Playing -= MediaPlayer_Playing;
                _mediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
                // Stop failures are ignored so the player is still disposed.
                try { _mediaPlayer.Stop(); } catch { }
                _mediaPlayer.Dispose();
                _mediaPlayer = null;
            }
            _media?.Dispose();
            _media = null;
            if (_libVLC != null)
            {
                _libVLC.Log -= LibVLC_Log;
                _libVLC.Dispose();
                _libVLC = null;
            }
        }

        /// <summary>
        /// Adapter so RedactUrlText can be used as a Regex MatchEvaluator.
        /// </summary>
        private static string RedactUrl(Match match)
        {
            return RedactUrlText(match.Value);
        }

        private static string RedactUrlText(string value)
        {
            if (!Uri.TryCreate((value ?? "").TrimEnd('\'', '"', ',', '.'), UriKind.Absolute, out var uri))
            {
                return "[media-url]";
            }
            // Stream IDs are credentials, so the log keeps only the content
            // class — enough to tell a movie failure from a live one.
            var segments = Regex.Match(uri.AbsolutePath,
                @"^/(live|movie|series)/[^/]+/[^/]+/(.+)$", RegexOptions.IgnoreCase);
            if (!segments.Success)
            {
                return $"{uri.Scheme}://{uri.Authority}/…";
            }
            return $"{uri.Scheme}://{uri.Authority}/{segments.Groups[1].Value}/***/***/{segments.Groups[2].Value}";
        }

        /// <summary>
        /// Appends one timestamped line to native-vod.log under the local application data folder.
        /// URLs are redacted first, then key/value secrets, e.g. "password=abc" becomes
        /// "password=[redacted]". Every exception is swallowed.
        /// </summary>
        private static void WriteNativeLog(string message)
        {
            // Native diagnostics must never interrupt playback or create partial headers.
            try
            {
                var safeMessage = Regex.Replace(message ?? "", @"(?i)https?://\S+", new MatchEvaluator(RedactUrl));
                safeMessage = Regex.Replace(safeMessage, @"(?i)\b(authorization|cookie|password|token|username)\b\s*[:=]\s*\S+", "$1=[redacted]");
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeLix", "logs");
                System.IO.Directory.CreateDirectory(folder);
                var path = System.IO.Path.Combine(folder, "native-vod.log");
                lock (NativeLogLock)
                {
                    System.IO.File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {safeMessage}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the window failed, copies any recorded transport explanation into the public
        /// failure properties, emits one error sample and closes. FailureKind stays empty when no
        /// transport text was seen.
        /// </summary>
        private void EscalateNativeFailure(string reason)
        {
            if (_isClosing)
            {
                return;
            }
            WriteNativeLog("Fatal " + reason);
            PlaybackFailed = true;
            if (!string.IsNullOrEmpty(_lastTransportError))
            {
                FailureKind = "transport";
                FailureDetail = _lastTransportError;
                FailureStatus = _lastTransportStatus;
            }
            if (!_hasEmittedError)
            {
                _hasEmittedError = true;
                EmitViewingSample(new NativeViewingSample
                {
                    Type = _mediaType,
                    Title = _analyticsTitle,
                    Seconds = 0,
                    Error = true
                });
            }
            // Set before Close so queued EndReached and error callbacks bail out. Because
            // PlaybackFailed is already true, the final ReportProgress in Window_Closed reports
            // nothing.
            _isClosing = true;
            Close();
        }

        private void ApplyThemeColors(string? seekColorHex, string? volumeColorHex)
        {
            TrySetAccentColor("SeekAccentColor", seekColorHex);
        }

        /// <summary>
        /// Parses the value with WPF's ColorConverter, which also accepts "#RRGGBB", "#AARRGGBB"
        /// and named colours, and stores it in the window's resources under the key. A blank or
        /// invalid value leaves the XAML default.
        /// </summary>
        private void TrySetAccentColor(string resourceKey, string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return;
            try
            {
                var parsed = System.Windows.Media.ColorConverter.ConvertFromString(hex);
                if (parsed is System.Windows.Media.Color c)
                {
                    Resources[resourceKey] = c;
                }
            }
            catch { }
        }

        /// <summary>
        /// A poll counts as movement only against an earlier baseline, and only while this window
        /// is active, so moving the cursor over other apps does not bring the overlays back.
        /// </summary>
        private void MousePollTimer_Tick(object? sender, EventArgs e)
        {
            if (!GetCursorPos(out var currentPos))
                return;

            bool moved = _hasCursorPos && (currentPos.X != _lastCursorPos.X || currentPos.Y != _lastCursorPos.Y);
            _lastCursorPos = currentPos;
            _hasCursorPos = true;

            if (moved && IsActive)
            {
                ResetActivityTimer();
            }
        }

        private void ComponentDispatcher_ThreadFilterMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            if (msg.message == WM_MOUSEMOVE || msg.message == WM_LBUTTONDOWN ||
                msg.message == WM_RBUTTONDOWN || msg.message == WM_MBUTTONDOWN ||
                msg.message == WM_LBUTTONUP)
            {
                ResetActivityTimer();
            }
        }

        /// <summary>
        /// Order each tick: remember the playhead, credit watched time, apply the resume point
        /// once, report progress, reveal the video, then move the timeline unless it is being
        /// dragged.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (_mediaPlayer == null)
            {
                return;
            }

            // Only positive readings are kept, so a 0 or -1 during stop or teardown does not erase
            // the last real position.
            if (_mediaPlayer.Time > 0)
            {
                _lastObservedTimeMs = _mediaPlayer.Time;
            }

            SampleAdvancingMedia(final: false);
            if (!_resumeApplied && _mediaPlayer.Length > 0 && _mediaPlayer.IsSeekable)
            {
                _resumeApplied = true;
                // E.g. resuming at 600 s in a 5,400,000 ms title seeks to 600,000 ms. A resume
                // point at or past the end is ignored and playback starts from the beginning.
                if (_resumeSeconds > 0 && _resumeSeconds * 1000 < _mediaPlayer.Length)
                {
                    _mediaPlayer.Time = (long)(_resumeSeconds * 1000);
                }
            }
            ReportProgress(final: false);

            // LibVLC keeps its video surface blank until decoding has started.
            // During its normal buffer window the Popup cover is the only driver
            // that keeps the empty surface from reaching the visible stage, and
            // the 12 second safety timer cannot cover a provider that starts
            // beyond that window.  Release only when a new frame has demonstrably
            // advanced the playhead; paused playback intentionally keeps its cover.
            if (VideoPlayer.Visibility != Visibility.Visible && _mediaPlayer.Time > 0)
            {
                VideoPlayer.Visibility = Visibility.Visible;
            }

            // Leaves the thumb and time labels alone while the user drags.
            if (_isDraggingSlider)
            {
                return;
            }

            long time = _mediaPlayer.Time;
            long length = _mediaPlayer.Length;

            if (length > 0)
            {
                // Slider range is 0 to 100, e.g. 1,800,000 of 5,400,000 ms gives 33.3.
                double position = ((double)time / length) * 100.0;
                TimelineSlider.Value = position;

                CurrentTimeText.Text = FormatTime(time);
                TotalTimeText.Text = FormatTime(length);
            }
        }

        /// <summary>
        /// E.g. 5,400,000 ms gives "1:30:00" and 125,000 ms gives "02:05"; the hours field is not
        /// padded.
        /// </summary>
        private string FormatTime(long ms)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            if (t.TotalHours >= 1)
            {
                return $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}";
            }
            return $"{t.Minutes:D2}:{t.Seconds:D2}";
        }

        /// <summary>
        /// Calls ProgressReported with position and duration in seconds. Nothing is reported after
        /// a failure, without a known duration, or while a resume point is still pending. Non-final
        /// calls are limited to one per 5 seconds; final calls always go through.
        /// </summary>
        private void ReportProgress(bool final)
        {
            if (_mediaPlayer == null || PlaybackFailed)
            {
                return;
            }

            long duration = _mediaPlayer.Length > 0 ? _mediaPlayer.Length : _lastDurationMs;
            // Resume is tracked from this playback engine's real duration. Do not
            // persist a stale or absent duration as an artificial start point.
            if (duration <= 0 || ((!_resumeApplied) && _resumeSeconds > 0))
            {
                return;
            }
            _lastDurationMs = duration;

            if (!final && (DateTime.UtcNow - _lastProgressReport).TotalSeconds < 5)
            {
                return;
            }
            _lastProgressReport = DateTime.UtcNow;

            // Completion is reported through the engine's terminal callback, not
            // by whichever playhead value happens to survive teardown.
            long time = PlaybackEnded ? duration : Math.Max(0, _mediaPlayer.Time);
            // Position is clamped to the duration, e.g. 1,000,000 of 5,400,000 ms reports (1000,
            // 5400, final).
            ProgressReported?.Invoke(Math.Min(time, duration) / 1000.0, duration / 1000.0, final);
        }

        // A provider reliably loses its connection without EndReached — Xtream
        // drops the socket a few seconds before the title is truly over, and
        // HLS/MPEG-TS sources frequently half-close instead of reaching EOF — so
        // the terminal callback alone cannot tell completion from an outage.
        // The position has to be accounted for as well, otherwise a series
        // advances to the next episode mid-way through the one actually playing.
        internal const long CompletionToleranceMs = 15000;

        /// <summary>
        /// E.g. with a 3,000,000 ms duration the cut-off is 2,985,000 ms, so ending at 2,990,000
        /// counts as finished and ending at 2,000,000 does not.
        /// </summary>
        internal static bool IsGenuineCompletion(long positionMs, long durationMs)
        {
            if (durationMs <= 0)
            {
                // No duration to compare against; trust the terminal callback.
                return true;
            }
            return positionMs >= durationMs - CompletionToleranceMs;
        }

        /// <summary>
        /// Raised on LibVLC's thread. The larger of the live playhead and the last observed one is
        /// compared with the duration, so an early disconnect closes the window with PlaybackEnded
        /// false and the final progress report carries the real position.
        /// </summary>
        private void MediaPlayer_EndReached(object? sender, EventArgs e)
        {
            // Queued, not waited on: Close() stops the player, which waits for
            // this engine thread to return.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosing || PlaybackFailed)
                {
                    return;
                }
                long duration = _mediaPlayer != null && _mediaPlayer.Length > 0 ? _mediaPlayer.Length : _lastDurationMs;
                long position = Math.Max(_mediaPlayer?.Time ?? -1, _lastObservedTimeMs);
                PlaybackEnded = IsGenuineCompletion(position, duration);
                // Discard unfinished work only after reading Time/Length.
                Close();
            }));
        }

        /// <summary>
        /// LibVLC raises this on every start and also on resume after pause. The play event is
        /// still sent once, but tracks are reapplied and the analytics baseline moved to now each
        /// time, so paused wall time is not credited.
        /// </summary>
        private void MediaPlayer_Playing(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A late start cancels any pending rebuild so the playing engine is not torn down.
                _nativeRetryTimer?.Stop();
                _nativeRetryScheduled = false;
                VideoPlayer.Visibility = Visibility.Visible;
                HideStartupCover();
                PlayPauseBtn.Content = "\uE769"; // Pause Icon
                AutomationProperties.SetName(PlayPauseBtn, "Pause");
                ApplyPreferredTracks();
                ResetActivityTimer();
                if (!_hasEmittedPlay)
                {
                    _hasEmittedPlay = true;
                    EmitViewingSample(new NativeViewingSample
                    {
                        Type = _mediaType,
                        Title = _analyticsTitle,
                        Seconds = 0,
                        Play = true
                    });
                }
                _lastAnalyticsMediaTimeMs = _mediaPlayer?.Time ?? -1;
                _lastAnalyticsTickTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            }));
        }

        /// <summary>
        /// Retries first check whether the last HTTP status makes retrying pointless, then walk the
        /// delay ladder, then fail.
        /// </summary>
        private void MediaPlayer_EncounteredError(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosing || _nativeRetryScheduled)
                {
                    return;
                }

                // A 551 from an Xtream provider means the title has been removed —
                // every rendition endpoint answers identically, so the four-attempt
                // ladder is just a spent request budget buying nothing.
                if (!ShouldRetryAfterFailure())
                {
                    EscalateNativeFailure($"provider returned HTTP {_attemptTransportStatus}; retrying cannot help.");
                    return;
                }

                // Trace: first error waits 1000 ms (attempts 1), second 2500 ms (attempts 2),
                // third 5000 ms with browser identity (attempts 3). A fourth error fails because 3
                // + 1 is not below 4.
                if (_nativeRetryAttempts + 1 < MaxNativeAttempts)
                {
                    // Clamped so the index never runs past the delay table.
                    var delayIndex = Math.Min(_nativeRetryAttempts, RetryDelaysMs.Length - 1);
                    var delay = RetryDelaysMs[delayIndex];
                    _nativeRetryAttempts++;
                    _nativeRetryScheduled = true;
                    // The final native attempt swaps LibVLC's fixed user agent for
                    // the browser headers the list source selected (a Toffee AT,
                    // Referer/Origin) — the failure was never the stream itself.
                    _useBrowserIdentity = _nativeRetryAttempts == MaxNativeAttempts - 1;

                    // Keep the startup cover up through the engine swap so the
                    // frozen error frame never shows; a fresh safety window covers
                    // the retry itself.
                    StartupStatusText.Text = "Still connecting…";
                    // Same reopen order as ShowStartupCover, keeping the cover up while the engine
                    // is rebuilt.
                    StartupPopup.IsOpen = false;
                    StartupTailPopup.IsOpen = true;
                    StartupPopup.IsOpen = true;
                    RestartStartupSafetyTimer();

                    WriteNativeLog($"Native playback error (status {_lastTransportStatus}); attempt {_nativeRetryAttempts + 1} of {MaxNativeAttempts} in {delay} ms using {(_useBrowserIdentity ? "browser" : "LibVLC")} identity.");
                    _nativeRetryTimer?.Stop();
                    _nativeRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay) };
                    _nativeRetryTimer.Tick += (_, _) =>
                    {
                        _nativeRetryTimer?.Stop();
                        _nativeRetryScheduled = false;
                        if (_isClosing)
                        {
                            return;
                        }
                        // Only the per-attempt status is cleared; the last transport text and
                        // status are kept, so a final failure can still describe an earlier
                        // attempt's refusal.
                        _attemptTransportStatus = 0;
                        TeardownEngine();
                        StartNativePlayback();
                    };
                    _nativeRetryTimer.Start();
                    return;
                }
                EscalateNativeFailure($"LibVLC encountered an error after {MaxNativeAttempts} attempts.");
            }));
        }

        private void PlayPauseBtn_Click(object sender, RoutedEventArgs e)
        {
            TogglePlayPause();
        }

        private void RewindBtn_Click(object sender, RoutedEventArgs e)
        {
            // Skips 10 seconds back; ForwardBtn_Click skips forward by the same amount.
            SeekRelative(-10000);
            ResetActivityTimer();
        }

        private void ForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            SeekRelative(10000);
            ResetActivityTimer();
        }

        /// <summary>
        /// IsPlaying is also false while stopped or buffering, so the button then calls Play. The
        /// icon and accessible name change at once, without waiting for an engine event.
        /// </summary>
        private void TogglePlayPause()
        {
            if (_mediaPlayer == null) return;

            if (_mediaPlayer.IsPlaying)
            {
                _mediaPlayer.Pause();
                PlayPauseBtn.Content = "\uE768"; // Play Icon
                AutomationProperties.SetName(PlayPauseBtn, "Play");
            }
            else
            {
                _mediaPlayer.Play();
                PlayPauseBtn.Content = "\uE769"; // Pause Icon
                AutomationProperties.SetName(PlayPauseBtn, "Pause");
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_mediaPlayer != null)
            {
                // The slider value is truncated to an int, e.g. 55.7 becomes 55.
                _mediaPlayer.Volume = (int)VolumeSlider.Value;
            }
        }

        private void TimelineSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingSlider = true;
        }

        private void TimelineSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_mediaPlayer != null)
            {
                // The 0–100 slider maps to LibVLC's 0–1 position, e.g. 25 seeks to a quarter of
                // the title. A plain click without dragging also seeks.
                double percentage = TimelineSlider.Value / 100.0;
                _mediaPlayer.Position = (float)percentage;
            }
            _isDraggingSlider = false;
        }

        private void TimelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FullscreenBtn_Click(object sender, RoutedEventArgs e)
        {
            // WindowStyle.None serves as the fullscreen flag: borderless and maximised in
            // fullscreen, a bordered normal window otherwise.
            if (this.WindowStyle == WindowStyle.None)
            {
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Final sampling and progress must run before _isClosing is set and before the engine
            // is disposed, because both read the player's Time and Length.
            SampleAdvancingMedia(final: true);
            ReportProgress(final: true);
            _isClosing = true;
            ComponentDispatcher.ThreadFilterMessage -= ComponentDispatcher_ThreadFilterMessage;
            _timer?.Stop();
            _activityTimer?.Stop();
            _mousePollTimer?.Stop();
            _nativeRetryTimer?.Stop();
            _startupSafetyTimer?.Stop();
            TitlePopup.IsOpen = false;
            ControlsPopup.IsOpen = false;
            StartupPopup.IsOpen = false;
            StartupTailPopup.IsOpen = false;
            // Handlers are detached before Stop, so stopping cannot queue an EndReached or error
            // callback onto a closed window.
            if (_mediaPlayer != null)
            {
                _mediaPlayer.EndReached -= MediaPlayer_EndReached;
                _mediaPlayer.Playing -= MediaPlayer_Playing;
                _mediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
                _mediaPlayer.Stop();
                _mediaPlayer.Dispose();
            }
            _media?.Dispose();
            if (_libVLC != null)
            {
                _libVLC.Log -= LibVLC_Log;
            }
            _libVLC?.Dispose();
        }


        private void AudioTrackBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowTrackMenu(AudioTrackBtn, subtitles: false);
        }

        private void SubtitleBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowTrackMenu(SubtitleBtn, subtitles: true);
        }

        // Real LibVLC track lists.
        private void ShowTrackMenu(Button anchor, bool subtitles)
        {
            ResetActivityTimer();

            var menu = new ContextMenu
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                StaysOpen = false
            };

            TrackDescription[]? tracks = null;
            int selectedId = -1;
            if (_mediaPlayer != null)
            {
                try
                {
                    tracks = subtitles ? _mediaPlayer.SpuDescription : _mediaPlayer.AudioTrackDescription;
                    selectedId = subtitles ? _mediaPlayer.Spu : _mediaPlayer.AudioTrack;
                }
                catch (Exception) { }
            }

            if (_mediaPlayer == null)
            {
                menu.Items.Add(new MenuItem { Header = "Still opening this title...", IsEnabled = false });
            }
            else if (tracks == null || tracks.Length == 0)
            {
                menu.Items.Add(new MenuItem { Header = subtitles ? "No subtitles in this stream" : "No alternate audio in this stream", IsEnabled = false });
            }
            else
            {
                foreach (var track in tracks)
                {
                    // Copied into a local so each item's click handler selects its own track.
                    int id = track.Id;
                    var item = new MenuItem
                    {
                        Header = DescribeTrack(track, subtitles),
                        IsCheckable = true,
                        IsChecked = id == selectedId,
                        StaysOpenOnClick = false
                    };
                    item.Click += (_, _) => SelectTrack(id, subtitles);
                    menu.Items.Add(item);
                }
            }

            // Keeps ActivityTimer_Tick from hiding the overlays until the menu closes, which then
            // restarts the idle countdown.
            _trackMenuOpen = true;
            // Popups close on MouseUp and would hide the VOD chrome.
            menu.Closed += (_, _) => { _trackMenuOpen = false; ResetActivityTimer(); };
            menu.IsOpen = true;
        }

        /// <summary>
        /// Id -1 or a track named "Disable" shows as "Off" or "None". An unnamed track gets a
        /// numbered label, e.g. "Audio track 2".
        /// </summary>
        private static string DescribeTrack(TrackDescription track, bool subtitles)
        {
            string name = track.Name ?? "";
            if (track.Id == -1 || string.Equals(name, "Disable", StringComparison.OrdinalIgnoreCase))
            {
                return subtitles ? "Off" : "None";
            }
            return string.IsNullOrWhiteSpace(name) ? (subtitles ? "Subtitle track " : "Audio track ") + track.Id : name;
        }

        /// <summary>
        /// Switches the track and remembers its name for later windows. Choosing subtitle id -1
        /// stores an empty name with _preferredSpuChosen set, which later windows read as
        /// "subtitles off".
        /// </summary>
        private void SelectTrack(int id, bool subtitles)
        {
            if (_mediaPlayer == null)
            {
                return;
            }
            try
            {
                if (subtitles)
                {
                    _mediaPlayer.SetSpu(id);
                    _preferredSpuTrackName = TrackNameById(id, true);
                    _preferredSpuChosen = true;
                }
                else
                {
                    _mediaPlayer.SetAudioTrack(id);
                    _preferredAudioTrackName = TrackNameById(id, false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns "" for id -1, the matching track's name when found, and null when not found or
        /// when reading the list throws.
        /// </summary>
        private string? TrackNameById(int id, bool subtitles)
        {
            if (id == -1)
            {
                return "";
            }
            try
            {
                var tracks = subtitles ? _mediaPlayer!.SpuDescription : _mediaPlayer!.AudioTrackDescription;
                if (tracks != null)
                {
                    foreach (var track in tracks)
                    {
                        if (track.Id == id)
                        {
                            return track.Name;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // Re-apply the remembered tracks for the next media in the same app session.
        private void ApplyPreferredTracks()
        {
            if (_mediaPlayer == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_preferredAudioTrackName))
            {
                TryApplyPreferred(_preferredAudioTrackName!, subtitles: false);
            }
            if (_preferredSpuChosen)
            {
                if (string.IsNullOrEmpty(_preferredSpuTrackName))
                {
                    try { _mediaPlayer.SetSpu(-1); } catch { }
                }
                else
                {
                    TryApplyPreferred(_preferredSpuTrackName!, subtitles: true);
                }
            }
        }

        /// <summary>
        /// Case-insensitive name match and the first match wins. With no match or any error, the
        /// engine keeps its default track.
        /// </summary>
        private void TryApplyPreferred(string name, bool subtitles)
        {
            try
            {
                var tracks = subtitles ? _mediaPlayer!.SpuDescription : _mediaPlayer!.AudioTrackDescription;
                if (tracks == null)
                {
                    return;
                }
                foreach (var track in tracks)
                {
                    if (!string.Equals(track.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (subtitles)
                    {
                        _mediaPlayer.SetSpu(track.Id);
                    }
                    else
                    {
                        _mediaPlayer.SetAudioTrack(track.Id);
                    }
                    break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Brings back the overlays and cursor only if they were hidden, then restarts the 3 second
        /// countdown. Before the timers exist, only the visibility part has an effect.
        /// </summary>
        private void ResetActivityTimer()
        {
            if (!_isUserActive)
            {
                _isUserActive = true;
                TitlePopup.IsOpen = true;
                ControlsPopup.IsOpen = true;
                Cursor = Cursors.Arrow;
            }
            _activityTimer?.Stop();
            _activityTimer?.Start();
        }

        /// <summary>
        /// After 3 idle seconds the overlays and cursor hide and the timer stops itself. The next
        /// activity restarts it.
        /// </summary>
        private void ActivityTimer_Tick(object? sender, EventArgs e)
        {
            // An open track menu is engagement; hiding the overlays behind it
            // would strand the user with nothing but per-click re-arming.
            if (_trackMenuOpen)
            {
                _activityTimer?.Stop();
                _activityTimer?.Start();
                return;
            }
            _isUserActive = false;
            TitlePopup.IsOpen = false;
            ControlsPopup.IsOpen = false;
            Cursor = Cursors.None;
            _activityTimer?.Stop();
        }

        /// <summary>
        /// Space toggles play, Escape closes, and Left/Right seek 10 seconds. Handled stops these
        /// keys from also reaching focused controls.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                TogglePlayPause();
                ResetActivityTimer();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                SeekRelative(-10000);
                ResetActivityTimer();
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                SeekRelative(10000);
                ResetActivityTimer();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clamps the target to the range from 0 to Length, e.g. rewinding at 5,000 ms lands on 0.
        /// </summary>
        private void SeekRelative(long offsetMs)
        {
            if (_mediaPlayer == null) return;
            long target = _mediaPlayer.Time + offsetMs;
            if (target < 0) target = 0;
            if (target > _mediaPlayer.Length) target = _mediaPlayer.Length;
            _mediaPlayer.Time = target;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePopupLayout();
        }

        private void Window_LocationChanged(object? sender, EventArgs e)
        {
            UpdatePopupLayout();
        }

        /// <summary>
        /// Sizes the cover to the player area, falling back to the window and then to the primary
        /// screen before layout has run. E.g. at a height of 1080 the controls sit at 800, the tail
        /// popup at 760, and its backdrop is shifted up 760 so it still covers the whole window.
        /// </summary>
        private void UpdatePopupLayout()
        {
            double width = PlayerRoot.ActualWidth;
            double height = PlayerRoot.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                width = ActualWidth > 0 ? ActualWidth : SystemParameters.PrimaryScreenWidth;
                height = ActualHeight > 0 ? ActualHeight : SystemParameters.PrimaryScreenHeight;
            }

            StartupCoverRoot.Width = width;
            StartupCoverRoot.Height = height;
            StartupTailRoot.Width = width;
            StartupTailBackdrop.Width = width;
            StartupTailBackdrop.Height = height;
            StartupTailBackdrop.Margin = new Thickness(0, -Math.Max(0, height - 320), 0, 0);

            TitlePopup.HorizontalOffset = 0;
            ControlsPopup.HorizontalOffset = 0;
            StartupPopup.HorizontalOffset = 0;
            StartupTailPopup.HorizontalOffset = 0;
            TitlePopup.VerticalOffset = 0;
            ControlsPopup.VerticalOffset = Math.Max(0, height - 280);
            StartupPopup.VerticalOffset = 0;
            StartupTailPopup.VerticalOffset = Math.Max(0, height - 320);

            // Changing each offset and back makes an already open popup recompute its screen
            // position even when the offsets above equal the current ones, e.g. after the window
            // moved.
            TitlePopup.HorizontalOffset += 0.01;
            TitlePopup.HorizontalOffset -= 0.01;
            ControlsPopup.HorizontalOffset += 0.01;
            ControlsPopup.HorizontalOffset -= 0.01;
            StartupPopup.HorizontalOffset += 0.01;
            StartupPopup.HorizontalOffset -= 0.01;
            StartupTailPopup.HorizontalOffset += 0.01;
            StartupTailPopup.HorizontalOffset -= 0.01;
        }

        /// <summary>
        /// Credits only media time that advanced during playback at a believable rate: at most
        /// elapsed wall time plus one second, and at most 5 seconds per step. E.g. two 0.5 s ticks
        /// each advancing 0.5 s emit one 1.0 s sample, while a 60 s jump from a seek in 0.5 s is
        /// not credited.
        /// </summary>
        private void SampleAdvancingMedia(bool final)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (_lastAnalyticsTickTimestamp == 0)
            {
                _lastAnalyticsTickTimestamp = now;
                _lastAnalyticsMediaTimeMs = _mediaPlayer?.Time ?? -1;
                return;
            }
            double elapsed = (double)(now - _lastAnalyticsTickTimestamp) / System.Diagnostics.Stopwatch.Frequency;
            _lastAnalyticsTickTimestamp = now;
            if (_mediaPlayer != null && _mediaPlayer.IsPlaying)
            {
                var currentMs = _mediaPlayer.Time;
                if (_lastAnalyticsMediaTimeMs >= 0 && currentMs > _lastAnalyticsMediaTimeMs)
                {
                    var advanced = (currentMs - _lastAnalyticsMediaTimeMs) / 1000.0;
                    if (advanced > 0 && advanced <= elapsed + 1.0)
                    {
                        var stepToAttribute = Math.Min(advanced, Math.Min(elapsed, 5));
                        _pendingSampleSeconds += stepToAttribute;
                    }
                }
                _lastAnalyticsMediaTimeMs = currentMs;
            }
            else
            {
                _lastAnalyticsMediaTimeMs = _mediaPlayer?.Time ?? -1;
            }

            // Emits once at least a second has built up, and a final call flushes any remainder
            // above zero.
            if (_pendingSampleSeconds >= 1.0 || (final && _pendingSampleSeconds > 0))
            {
                var sample = _pendingSampleSeconds;
                _pendingSampleSeconds = 0;
                EmitViewingSample(new NativeViewingSample
                {
                    Type = _mediaType,
                    Title = _analyticsTitle,
                    Seconds = Math.Round(sample, 3)
                });
            }
        }

        /// <summary>
        /// A listener's exception is swallowed so analytics cannot interrupt the playback tick or
        /// closing.
        /// </summary>
        private void EmitViewingSample(NativeViewingSample sample)
        {
            try { ViewingSampleReported?.Invoke(sample); } catch (Exception) { }
        }
    }
}
