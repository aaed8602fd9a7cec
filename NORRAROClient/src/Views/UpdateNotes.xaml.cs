/*
 * Shows update notes with a link to the blog. On closing, unless that link was already used, a
 * message box offers to open the blog, and on Yes it is opened and a usage event is recorded with
 * the place it was opened from.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using NORRAROClient.Helpers;
using NORRAROClient.Templates;

namespace NORRAROClient.Views
{
    public partial class UpdateNotes : CyvoVexWindow
    {
        /// <summary>
        /// Becomes true once the blog link is used, so the closing prompt does not offer the blog
        /// again.
        /// </summary>
        private bool blogClicked;

        public UpdateNotes()
        {
            this.InitializeComponent();
            
            Closing += OnClosing;
        }

        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            if (!blogClicked)
            {
                if (MessageBox.Show("You can find much more information about SteamVR compatibility on our blog. Do you want to open it now?",
                        "Do you want to see full patch notes?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Process.Start("http://blog.cyvovex.com");
                    GAHelper.Instance.SendClientUsageEvent("Blog opened", "Confirmation dialog");
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Tells a ShowDialog caller that the notes were dismissed with the Close button.
            DialogResult = true;
            Close();
        }

        private void BlogClick(object sender, RoutedEventArgs e)
        {
            blogClicked = true;
            GAHelper.Instance.SendClientUsageEvent("Blog opened", "Patch summary");
            Process.Start("http://blog.cyvovex.com");
        }

    }
}
