/*
 * A dialog that asks the user to accept the legal documents. Two links open the privacy policy and
 * terms of service in a browser. OK and Quit close the dialog by setting DialogResult to true or
 * false, which the ShowDialog caller reads.
 */
using System.Windows;
using NORRAROClient.Helpers;
using NORRAROClient.Templates;

namespace NORRAROClient.Views
{
    /// <summary>
    ///     Interaction logic for LegalNotice.xaml
    /// </summary>
    public partial class LegalNotice : CyvoVexWindow
    {
        public LegalNotice()
        {
            InitializeComponent();
        }

        private void LinkPP_OnClick(object sender, RoutedEventArgs e)
        {
            Utils.TryLaunchingBrowser("https://vendor.example/legal/privacy");
        }

        private void LnkTos_OnClick(object sender, RoutedEventArgs e)
        {
            Utils.TryLaunchingBrowser("https://vendor.example/legal/termsofservice");
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void BtnQuit_OnClick(object sender, RoutedEventArgs e)
        {
            // A refusal is logged before the dialog closes with false.
            Logger.Warning("User did not accept legal docs.");
            DialogResult = false;
        }
    }
}
