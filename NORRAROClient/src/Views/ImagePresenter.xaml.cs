/*
 * Shows a bitmap in a borderless-style popup centered on screen and sized to fit just inside the
 * work area. Clicking the image, pressing Escape or moving focus to another window closes it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace NORRAROClient.Views
{
    /// <summary>
    /// Interaction logic for ImagePresenter.xaml
    /// </summary>
    public partial class ImagePresenter
    {
        /// <summary>
        /// Set before an explicit close, so a Deactivated event raised while the window is closing
        /// does not call Close a second time.
        /// </summary>
        private bool isWindowClosing;

        public ImagePresenter(BitmapImage fullImg)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The 10-pixel margin keeps the window from covering the whole work area.
            MaxWidth = SystemParameters.WorkArea.Width - 10;
            MaxHeight = SystemParameters.WorkArea.Height - 10;


            // Whatever background the window starts with stays until the bitmap finishes
            // downloading; an image that is already loaded gets a transparent background at once.
            fullImg.DownloadCompleted += FullImg_DownloadCompleted;
            if (!fullImg.IsDownloading)
                Background = new SolidColorBrush(Colors.Transparent);

            imgImage.Source = fullImg;
        }

        private void FullImg_DownloadCompleted(object sender, EventArgs e)
        {
            Background = new SolidColorBrush(Colors.Transparent);
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isWindowClosing = true;
            Close();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (!isWindowClosing)
                Close();
        }

        private void ImagePresenter_OnKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                isWindowClosing = true;
                Close();
            }
            
        }
    }
}
