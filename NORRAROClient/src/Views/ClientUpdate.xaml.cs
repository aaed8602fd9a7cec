/*
 * A window for client updates that binds an UpdateClientViewModel built from the window itself and
 * a forced-update flag. Once loaded, it removes the native system menu and hides the template's
 * minimize and close buttons, so the title bar offers no way to dismiss it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using CefSharp;
using Newtonsoft.Json;

using NORRAROClient.Templates;
using NORRAROClient.ViewModels.ViewVM;

namespace NORRAROClient.Views
{
	/// <summary>
	/// Interaction logic for ClientUpdate.xaml
	/// </summary>
	public partial class ClientUpdate : CyvoVexWindow
    {
        /// <summary>
        /// forceUpdate defaults to true and goes unchanged to the view model.
        /// </summary>
        public ClientUpdate(bool forceUpdate = true)
        {
            InitializeComponent();
            DataContext = new UpdateClientViewModel(this, forceUpdate);
        }

        //Hides titlebar
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private void ClientUpdate_OnLoaded(object sender, RoutedEventArgs e)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Clearing the WS_SYSMENU bit drops the system menu and caption buttons. The handle is
            // read at Loaded, when the native window already exists.
            SetWindowLong(handle, GWL_STYLE, GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);

            // GetTemplateChild returns null when the template has no part by that name, so each
            // button is hidden only if present.
            var btMinimize = GetTemplateChild("minimizeButton") as Button;
            if (btMinimize != null)
            {
                btMinimize.Visibility = Visibility.Collapsed;
            }
            var btClose = GetTemplateChild("closeButton") as Button;
            if (btClose != null)
            {
                btClose.Visibility = Visibility.Collapsed;
            }
        }

        private void BtUpdate_OnClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
