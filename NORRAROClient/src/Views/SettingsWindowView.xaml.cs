/*
 * Settings window, centered on screen, where Cancel just closes it and hyperlinks open their
 * absolute address in an external browser through Utils.TryLaunchingBrowser.
 */
using System.Windows;
using System.Windows.Navigation;
using NORRAROClient.Helpers;
using NORRAROClient.Properties;
using NORRAROClient.Templates;

namespace NORRAROClient.Views
{
    public partial class SettingsWindowView : CyvoVexWindow
    {
        public SettingsWindowView()
        {
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utils.TryLaunchingBrowser(e.Uri.AbsoluteUri);
        }
    }
}
