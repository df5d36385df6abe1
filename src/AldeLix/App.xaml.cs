/*
 * Starts the app either as a standalone player preview or as the single running instance. A named
 * mutex decides whether this process is the first one. A later launch sets a named auto-reset
 * event and shuts down, while the first instance keeps a background thread waiting on that event
 * to restore its main window through the dispatcher. OnExit stops that loop, sets the event so the
 * wait returns, and then releases the mutex.
 */
using System.Windows;
using System.Threading;

namespace AldeLix
{
    public partial class App : Application
    {
        private const string AppGuid = "AldeLix-IPTV-Player-SingleInstance-Guid-8f920f";
        private const string ShowEventName = "AldeLix-IPTV-Player-ShowWindow-Event-8f920f";

        private System.Threading.Mutex? _mutex;
        private EventWaitHandle? _showEvent;
        private Thread? _activationListener;
        private volatile bool _listening;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            for (var i = 0; i < e.Args.Length; i++)
            {
                if (string.Equals(e.Args[i], "--preview-player", StringComparison.OrdinalIgnoreCase))
                {
                    // The argument after the flag counts as a media path only if it exists and
                    // doesn't start with "--", so "--preview-player --x" gets null and opens the
                    // sample window.
                    var mediaPath = i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("--", StringComparison.Ordinal) ? e.Args[i + 1] : null;
                    Window preview = mediaPath is null ? new VodPlayerWindow("", "Sample Movie Title", null, null, null, "movie", true)
                        : new VodPlayerWindow(new Uri(mediaPath).AbsoluteUri, "Track Test", null, null, null, "movie");
                    MainWindow = preview;
                    preview.Show();
                    return;
                }
            }

            // Passing true for initiallyOwned means the first process holds the mutex until OnExit
            // releases it.
            _mutex = new System.Threading.Mutex(true, AppGuid, out bool createdNew);
            if (!createdNew)
            {
                SignalRunningInstance();
                _mutex.Dispose();
                _mutex = null;
                Shutdown();
                return;
            }

            // AutoReset means each Set from another launch wakes one wait and then resets, so one
            // launch gives one restore.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            StartActivationListener(window);
        }

        // Launched again while the app is already running.
        private static void SignalRunningInstance()
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(ShowEventName, out var showEvent))
                {
                    showEvent.Set();
                    showEvent.Dispose();
                }
            }
            catch { }
        }

        private void StartActivationListener(MainWindow window)
        {
            _listening = true;
            _activationListener = new Thread(() =>
            {
                while (_listening)
                {
                    try
                    {
                        // The 500 ms timeout lets the loop recheck _listening even when no launch
                        // signals.
                        if (!_showEvent!.WaitOne(500)) continue;
                        if (!_listening) break;
                        window.Dispatcher.Invoke(window.RestoreFromBackground);
                    }
                    catch
                    {
                        // Any failure, such as waiting on the handle after OnExit disposed it,
                        // ends the thread.
                        break;
                    }
                }
            })
            {
                IsBackground = true,
                Name = "AldeLix activation listener"
            };
            _activationListener.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _listening = false;
            // Setting the event wakes the listener early, and its _listening check then breaks
            // instead of restoring the window.
            try { _showEvent?.Set(); } catch { }
            try { _showEvent?.Dispose(); } catch { }

            try { _mutex?.ReleaseMutex(); } catch { }
            try { _mutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
