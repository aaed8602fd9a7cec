/*
 * Shows a ChromiumWebBrowser supplied by the caller inside a window. The page title is copied into
 * the window title, and the mouse side buttons XButton1 and XButton2 run the browser's back and
 * forward commands. Cleanup disposes whatever browser the container still holds.
 */
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using CefSharp.Wpf;

namespace NORRAROClient.Views
{
    /// <summary>
    /// Interaction logic for ChromiumTabWindow.xaml
    /// </summary>
    public partial class ChromiumTabWindow : Window
    {
        public ChromiumTabWindow(ChromiumWebBrowser chromiumBrowser)
        {
            InitializeComponent();
            browserContainer.Content = chromiumBrowser;
            

            // The title is set through the Dispatcher so the window's Title is only written on the
            // window's own thread.
            chromiumBrowser.TitleChanged +=
                (s, e) => Dispatcher.Invoke(() => this.Title = e.NewValue?.ToString());
            chromiumBrowser.MouseUp += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.XButton1)
                    chromiumBrowser?.BackCommand?.Execute(null);
                if (e.ChangedButton == MouseButton.XButton2)
                    chromiumBrowser?.ForwardCommand?.Execute(null);
            };
        }

        public void Cleanup()
        {
            (this.browserContainer?.Content as ChromiumWebBrowser)?.Dispose();
        }
    }
}
