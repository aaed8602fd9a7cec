/*
 * Code-behind for the login window: it binds a LoginViewModel, opens the registration and
 * password-recovery pages in the default browser, lets the Enter key start a login, and makes the
 * title-bar close button end the whole application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Input;
using NORRAROClient.Templates;
using NORRAROClient.ViewModels;

namespace NORRAROClient.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : CyvoVexWindow
    {
        public LoginView()
        {
            // While the application is shutting down, the constructor returns early, leaving the
            // window with no loaded XAML and no view model.
            if (App.ShouldShutdown)
                return;

            InitializeComponent();
            DataContext = new LoginViewModel(this);
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://vr-client.example/account/register");
        }

        private void btnRetrieve_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://vr-client.example/account/forgot");
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Return))
            {
                var vm = DataContext as LoginViewModel;
                // Enter follows the same CanLogin gate as the view model, and passes null as the
                // login's event argument.
                if (vm.CanLogin(this))
                {
                    vm.LoginUser(this, null);
                }
            }
        }

        private void txtPassword_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only selects when focus arrives while Tab is held, so clicking into the box keeps
            // the caret where clicked.
            if (e.KeyboardDevice.IsKeyDown(Key.Tab))
                (sender as PasswordBox).SelectAll();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            //Workaround to make close button shutdown the application
            this.closeButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                    // Exit code 0 ends the whole application, not just this window.
                    Application.Current.Shutdown(0);
            };
        }
    }
}
