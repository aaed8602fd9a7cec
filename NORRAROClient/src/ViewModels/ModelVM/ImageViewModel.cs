using System;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media.Imaging;
using NORRAROClient.Views;
using System.Net.Cache;
using GalaSoft.MvvmLight;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using System.Windows;

namespace NORRAROClient.ViewModels.ModelVM
{
    /// <summary>
    /// Wraps one game image; the bitmaps are built from the DTO URLs.
    /// </summary>
    public class ImageViewModel : ViewModelBase
    {
        private GameImageDTO imageDetails;

        private BitmapImage thumbnail;
        private BitmapImage fullImage;
        public RelayCommand ImageClickCommand { get; private set; }

        /// <summary>
        /// Reads the details of the image that was given and must display it.
        /// </summary>
        /// <param name="imageDetails">Information about the picture to be displayed</param>
        public ImageViewModel(GameImageDTO imageDetails)
        {
            this.imageDetails = imageDetails;

            // The full image is built only when the image is clicked.
            ImageClickCommand = new RelayCommand(() => ImageClick());
        }

        public void ImageClick()
        {
            // A new BitmapImage is made on every read, so each click builds another one from the
            // URL.
            ImagePresenter imagePresenter = new ImagePresenter(FullImageBitmap);
            imagePresenter.Show();
        }

        /// <summary>
        /// URL of the thumbnail
        /// </summary>
        public string ThumbnailURL {get
            {
                return imageDetails.Thumb300URL;
            } }

        /// <summary>
        /// Bitmap image of the Thumbnail
        /// </summary>
        public BitmapImage ThumbnailBitmap {get {
                // Throws UriFormatException if Thumb300URL is not an absolute URI, and
                // ArgumentNullException if it is null.
                var uri = new Uri(imageDetails.Thumb300URL);
                // Default cache level lets repeated loads of the same URL use the cache.
                var cachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
                return new BitmapImage(uri, cachePolicy);
            } }

        /// <summary>
        /// URL of the full image
        /// </summary>
        public string FullURL
        {
            get
            {
                return imageDetails.FullURL;
            }
        }

        /// <summary>
        /// Bitmap image of the full picture
        /// </summary>
        public BitmapImage FullImageBitmap
        {
            get
            {
                var uri = new Uri(imageDetails.FullURL);
                var cachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
                return new BitmapImage(uri, cachePolicy);
            }
        }

        /// <summary>
        /// Property for loading/storing the thumbnail in XAML
        /// </summary>
        public BitmapImage Thumbnail
        {
            get { return thumbnail; }
            set
            {
                thumbnail = value;
                RaisePropertyChanged(() => Thumbnail);
            }
        }

        /// <summary>
        /// Property for loading/storing the full picture in XAML
        /// </summary>
        public BitmapImage FullImage
        {
            // Has no setter and nothing here assigns fullImage, so this returns null.
            get { return fullImage; }
        }
    }
}
