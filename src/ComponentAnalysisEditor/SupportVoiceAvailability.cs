/*
 * Keeps a WPF support window usable by polling it on its dispatcher every 200 ms and re-enabling
 * it, both as a native window and in WPF, whenever it has become disabled. Polling starts in the
 * constructor and stops once the window closes or Dispose runs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NativeVoiceUi;

namespace ComponentAnalysisEditor
{
    internal sealed class SupportVoiceAvailability : IDisposable
    {
        private readonly int processId = Process.GetCurrentProcess().Id;
        private readonly Window support;
        private readonly IntPtr handle;
        private readonly DispatcherTimer timer;
        private bool disposed;

        internal SupportVoiceAvailability(Window supportWindow)
        {
            support = supportWindow ?? throw new ArgumentNullException(nameof(supportWindow));
            // EnsureHandle creates the native window if needed, so the handle exists before the
            // window is shown.
            handle = new WindowInteropHelper(support).EnsureHandle();
            timer = new DispatcherTimer(DispatcherPriority.Background, support.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            timer.Tick += Tick;
            support.Closed += Closed;
            timer.Start();
        }

        private void Tick(object sender, EventArgs args)
        {
            // Skips ticks while the window is hidden or the handle no longer names a window.
            if (disposed || !support.IsVisible || !Native.IsWindow(handle))
                return;
            uint ownerProcessId;
            Native.GetWindowThreadProcessId(handle, out ownerProcessId);
            // Acts only while the handle belongs to this process.
            if ((int)ownerProcessId != processId)
                return;
            if (!Native.IsWindowEnabled(handle))
                Native.EnableWindow(handle, true);
            if (!support.IsEnabled)
                support.IsEnabled = true;
        }

        private void Closed(object sender, EventArgs args)
        {
            Dispose();
        }

        public void Dispose()
        {
            // Repeated calls, such as Closed after an explicit Dispose, do nothing.
            if (disposed)
                return;
            disposed = true;
            timer.Stop();
            timer.Tick -= Tick;
            support.Closed -= Closed;
        }
    }
}
