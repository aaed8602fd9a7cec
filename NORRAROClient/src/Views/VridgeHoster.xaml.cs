/*
 * Keeps a status window open while a hosted process runs. It closes one second after the process
 * raises Exited, after the five-second timer finds it exited, or after the user presses Terminate.
 * Once the window handle exists, it hooks the message loop and registers a global hotkey from the
 * settings that resets tracking on the last active control server. Closing removes the hook,
 * unregisters the hotkey, stops the timer and kills VRidge.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NORRAROClient.Helpers;
using NORRAROClient.Vridge;

namespace NORRAROClient.Views
{
    public partial class VridgeHoster
    {
        private HwndSource _source;
        /// <summary>
        /// Id given to RegisterHotKey and compared with WM_HOTKEY's wParam in HwndHook.
        /// </summary>
        const int HOTKEY_ID = 9000;
        DispatcherTimer timer;
        Process hostedProcess;

        [DllImport("User32.dll")]
        private static extern bool RegisterHotKey([In] IntPtr hWnd, [In] int id,
        [In] uint fsModifiers, [In] uint vk);
        [DllImport("User32.dll")]
        private static extern bool UnregisterHotKey([In] IntPtr hWnd, [In] int id);

        public VridgeHoster(Process p, string appName)
        {
            if (p == null)
                Close();

            hostedProcess = p;
            // Exited can be raised off the UI thread, which is why Terminate goes through the
            // Dispatcher.
            p.Exited += (sender, args) =>
                {
                    Terminate();
                };

            InitializeComponent();
            txTStatus.Text = "VRidge runtime is hosting: " + appName;
            // Days, hours, minutes, seconds: a poll every 5 seconds.
            timer = new DispatcherTimer { Interval = new TimeSpan(0,0,0,5)};
            timer.Tick += CheckProcessStatus;
            timer.Start();
        }

       protected override void OnClosed(EventArgs e)
        {
            // Depends on OnSourceInitialized having set _source and registered the hotkey earlier.
            _source.RemoveHook(HwndHook);
            _source = null;
            this.UnregisterHotKey();
            base.OnClosed(e);
            timer.Stop();
            VridgeControlServer.KillVridge();
        }

        private void CheckProcessStatus(object sender, EventArgs eventArgs)
        {
            if (hostedProcess == null || hostedProcess.HasExited)
                Terminate();
        }

        private void BtnTerminate_OnClick(object sender, RoutedEventArgs e)
        {
            Terminate();
        }

        private void Terminate()
        {
            // Updates the status text first and then closes one second later from a background
            // task, so the message stays visible without blocking the UI thread.
            Dispatcher.Invoke(() => txTStatus.Text = "Runtime exiting...");
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                Dispatcher.Invoke(Close);
            });
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            WindowInteropHelper helper = new WindowInteropHelper(this);
            _source = HwndSource.FromHwnd(helper.Handle);
            _source.AddHook(HwndHook);

            RegisterHotKey();
        }

        private void RegisterHotKey()
        {
            var helper = new WindowInteropHelper(this);
            // A key of 0 means no recenter shortcut is set, and then no hotkey is registered.
            uint key = (uint)SettingsHelper.Instance.RecenterShortcutKey;
            uint modifiers = (uint)SettingsHelper.Instance.RecenterShortcutModifiers;
            if (key > 0)
                RegisterHotKey(helper.Handle, HOTKEY_ID, modifiers, key);
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            switch (msg)
            {
                case WM_HOTKEY:
                    // For WM_HOTKEY, wParam carries the id used at registration.
                    switch (wParam.ToInt32())
                    {
                        case HOTKEY_ID:
                            OnHotKeyPressed();
                            // Marks only our hotkey as handled and leaves every other message to
                            // normal processing.
                            handled = true;
                            break;
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        private void UnregisterHotKey()
        {
            var helper = new WindowInteropHelper(this);
            UnregisterHotKey(helper.Handle, HOTKEY_ID);
        }

        private void OnHotKeyPressed()
        {
            VridgeControlServer.LastActiveServerInstance.ResetTracking();
        }

    }
}
