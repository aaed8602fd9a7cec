/*
 * A user control for update settings that expects an UpdaterSettingsVM as its DataContext.
 * Pressing Return calls the view model's UpdateCustom, and hyperlinks open in a browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels.ViewVM;

namespace NORRAROClient.Views
{
    /// <summary>
    ///     Interaction logic for UpdateSettings.xaml
    /// </summary>
    public partial class UpdateSettings : UserControl
    {
        public UpdateSettings()
        {
            InitializeComponent();
        }

        private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            var vm = DataContext as UpdaterSettingsVM;

            // Key presses are ignored when the DataContext is not an UpdaterSettingsVM.
            if (vm != null && e.Key == Key.Return)
            {
                vm.UpdateCustom();
            }
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {

            try
            {
                Utils.TryLaunchingBrowser(e.Uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                // A failure to launch the browser is shown in a message box rather than
                // propagating out of the navigation handler.
                MessageBox.Show("Couldn't open download link: " + ex.Message);
            }
        }

    }
}
