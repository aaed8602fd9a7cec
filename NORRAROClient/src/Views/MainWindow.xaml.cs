using System.Windows;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels;

namespace NORRAROClient.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The handlers are set before the view model gives the browser its first address, so
            // every page passes the domain check.
            browser.RequestHandler = new ChromiumRequestInterceptor();
            browser.LifeSpanHandler = new ChromiumLifepsanHandler();

            var viewModel = new MainWindowViewModel(this);
            browser.RegisterJsObject("cyvovex", new ChromiumInterop(viewModel));
            DataContext = viewModel;
        }
    }
}
