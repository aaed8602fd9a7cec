using System.Windows;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRAROClient.Publisher.ViewModels;

namespace NORRAROClient.Publisher.Views
{
    /// <summary>
    /// Uploads a folder as a version of the game named in the write-access grant.
    /// </summary>
    public partial class PublisherWindow : Window
    {
        public PublisherWindow(WriteAccessGrantForGameVersionSet grant)
        {
            InitializeComponent();
            DataContext = new PublisherViewModel(this, grant);
        }
    }
}
