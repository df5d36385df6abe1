/*
 * Makes the main window fill its monitor while page content in its WebView2 is in HTML fullscreen,
 * and puts the window back afterwards. Attach looks up the WebView2 named MainWebView and hands it
 * to Wire, either at once or after its core initializes successfully. Wire listens for fullscreen
 * changes and queues Apply on the window's dispatcher. Apply stores the earlier layout in the
 * single static _saved, which both marks fullscreen as active and holds what to restore.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace AldeLix.FullScreen
{
    // Fullscreen support for the main window's WebView2.
    public static class ZcFullScreen
    {
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }
        /// <summary>
        /// GetMonitorInfo reads cbSize to know the struct size, so MonitorRect sets it before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        private sealed class Saved
        {
            public WindowState State;
            public double Left, Top, Width, Height;
            public bool Topmost;
            public ResizeMode Resize;
            public GridLength Row0;
        }
        /// <summary>
        /// Null means not in fullscreen; being static, one saved layout is shared by every window
        /// passed in.
        /// </summary>
        private static Saved _saved;

        // Attaches the WebView2 fullscreen watcher to the existing MainWebView. Exception-safe:
        // any failure leaves the app behaving exactly as before.
        public static void Attach(Window window)
        {
            try
            {
                if (window == null) return;
                var web = window.FindName("MainWebView") as WebView2;
                if (web == null) return;
                // When the core already exists, its initialization event is not waited for and the
                // handler is wired directly.
                if (web.CoreWebView2 != null) { Wire(window, web); return; }
                // CoreWebView2 is not ready yet — subscribe to the init-completed event then.
                web.CoreWebView2InitializationCompleted += (s, e) => { if (e.IsSuccess) Wire(window, web); };
            }
            catch { }
        }

        private static void Wire(Window window, WebView2 web)
        {
            try
            {
                var core = web.CoreWebView2;
                if (core == null) return;
                // The handler only reads the new state and queues Apply with it, so every window
                // change happens on the UI thread.
                core.ContainsFullScreenElementChanged += (s, e) =>
                {
                    bool on;
                    // If the state cannot be read, this change is dropped and the window is left
                    // as it is.
                    try { on = core.ContainsFullScreenElement; } catch { return; }
                    window.Dispatcher.BeginInvoke(new Action(() => Apply(window, on)));
                };
            }
            catch { }
        }

        private static RowDefinition TitleRow(Window w)
        {
            var g = w.Content as Grid;
            // A grid with fewer than two rows yields null, so its only row is never collapsed.
            if (g == null || g.RowDefinitions.Count < 2) return null;
            return g.RowDefinitions[0]; // title bar is the first grid row
        }

        private static void Apply(Window w, bool on)
        {
            try
            {
                if (on)
                {
                    // A repeated "on" keeps the first saved layout rather than saving the
                    // fullscreen one.
                    if (_saved != null) return;
                    var row = TitleRow(w);
                    // Outside Normal state the restore bounds are kept, so leaving fullscreen
                    // gives back the normal-size rectangle.
                    Rect rb = w.WindowState == WindowState.Normal
                        ? new Rect(w.Left, w.Top, w.Width, w.Height)
                        : w.RestoreBounds;
                    _saved = new Saved
                    {
                        State = w.WindowState,
                        Left = rb.Left, Top = rb.Top, Width = rb.Width, Height = rb.Height,
                        Topmost = w.Topmost, Resize = w.ResizeMode,
                        Row0 = row != null ? row.Height : new GridLength(40),
                    };
                    // The nearest monitor is taken before the window moves, so fullscreen covers
                    // the screen the window is on now.
                    var rect = MonitorRect(w);
                    if (row != null) row.Height = new GridLength(0);
                    w.ResizeMode = ResizeMode.NoResize;
                    if (w.WindowState != WindowState.Normal) w.WindowState = WindowState.Normal;
                    w.Left = rect.Left; w.Top = rect.Top;
                    w.Width = rect.Width; w.Height = rect.Height;
                    w.Topmost = true;
                    w.Activate();
                }
                else
                {
                    var s = _saved;
                    if (s == null) return;
                    // Clearing first makes a repeated "off" a no-op.
                    _saved = null;
                    var row = TitleRow(w);
                    if (row != null) row.Height = s.Row0;
                    w.Topmost = s.Topmost;
                    w.ResizeMode = s.Resize;
                    w.Left = s.Left; w.Top = s.Top;
                    w.Width = s.Width; w.Height = s.Height;
                    // Maximized is reapplied after the normal bounds are set; any other saved
                    // state leaves the window Normal.
                    if (s.State == WindowState.Maximized) w.WindowState = WindowState.Maximized;
                }
            }
            catch { }
        }

        private static Rect MonitorRect(Window w)
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            var hmon = MonitorFromWindow(hwnd, 0x00000002 /*MONITOR_DEFAULTTONEAREST*/);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // Without monitor info the primary screen size, already in device-independent units,
            // is used at origin.
            if (hmon == IntPtr.Zero || !GetMonitorInfo(hmon, ref info))
                return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            // Convert PIXEL -> DIP using WPF's transform matrix.
            var m = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            // At 150% scaling the matrix scales by 1/1.5, so a monitor spanning pixels 0,0 to
            // 2880,1620 becomes 0,0 to 1920,1080.
            var tl = m.Transform(new Point(info.rcMonitor.left, info.rcMonitor.top));
            var br = m.Transform(new Point(info.rcMonitor.right, info.rcMonitor.bottom));
            return new Rect(tl, br);
        }
    }
}
