/*
 * View model behind the login window: it holds the typed credentials, signs in by password, social
 * token or stored token, and on success opens the main window and closes the login window. It
 * works through three shared singletons. SettingsHelper holds the saved token and its expiry,
 * APIClientHelper holds the API client session, and LoggedUserHelper holds the current user. Each
 * successful sign-in fetches the user's info and writes it to a user.conf file under the config
 * directory in a folder named by email. When the server cannot be reached or the versions do not
 * match, that file lets the user continue in offline mode.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using NORRAROClient.Exceptions;
using NORRAROClient.Helpers;
using NORRAROClient.Properties;
using NORRAROClient.Views;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Proxy.Exceptions;

namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// Each command takes the window to close as its parameter, and the constructor also takes that
    /// window so a remembered login can close it.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private string email;
        private string password;
        private bool isRememberMeChecked;
        private bool isBusy;

        private string errorMessage;

        public string Email
        {
            get { return email; }
            set
            {
                email = value;
                RaisePropertyChanged(() => Email);
                // LoginCommand must already be assigned before this setter runs, because it
                // re-queries CanLogin so the login button follows the typed text.
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                RaisePropertyChanged(() => Password);
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsRememberMeChecked
        {
            get { return isRememberMeChecked; }
            set
            {
                isRememberMeChecked = value;
                RaisePropertyChanged(() => IsRememberMeChecked);
            }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        public LoginViewModel(Window window)
        {
            // Only password login has a can-execute check; the three social commands are always
            // enabled.
            LoginCommand = new RelayCommand<Window>(param => LoginUser(param), CanLogin);
            GoogleLoginCommand = new RelayCommand<Window>(param => SocialLoginUser(param, "Google"));
            FacebookLoginCommand = new RelayCommand<Window>(param => SocialLoginUser(param, "Facebook"));
            MicrosoftLoginCommand = new RelayCommand<Window>(param => SocialLoginUser(param, "Microsoft"));

            GAHelper.Instance.ReportPageView("LoginWindow/", "Login");

            // Settings must be loaded before the token check below, which reads the saved token
            // and its expiry.
            SettingsHelper.Instance.LoadSettings();

            Logger.Debug("Login token exists, trying to login");

            // A saved token is tried only while its expiry lies in the future, so a token that
            // expired yesterday is skipped and the form is shown instead.
            if (SettingsHelper.Instance.LoginToken != null &&
                DateTime.Now < SettingsHelper.Instance.LoginTokenExpirationDate)
            {
                // This call is async void, so the constructor returns at once and the window is
                // closed later from inside the call.
                TryToLoginWithToken(window);
            }
        }

        private void SocialLoginUser(Window window, string service)
        {
            // Owner ties the modal social dialog to the login window, and ShowDialog blocks until
            // the user closes it.
            var socialLoginWindow = new SocialLoginView(service)
            {
                Owner = window
            };

            socialLoginWindow.ShowDialog();

            // An empty or whitespace token means the dialog closed without a sign-in, so no API
            // call is made.
            if (string.IsNullOrWhiteSpace(socialLoginWindow.Token))
            {
                ErrorMessage = Resources.SocialLoginFailed;
                return;
            }

            GAHelper.Instance.SendClientLogin(service);

            // Passing the token sends LoginUser down its social branch instead of the email and
            // password branch.
            LoginUser(window, socialLoginWindow.Token );
        }

        /// <summary>
        /// Uses the stored token to sign in, then saves the client's new refresh token and its
        /// expiry, so each remembered login pushes the expiry forward.
        /// </summary>
        public async void TryToLoginWithToken(Window window)
        {
            try
            {
                IsBusy = true;

                await APIClientHelper.Instance.Client.Login(SettingsHelper.Instance.LoginToken);
                var loginToken = APIClientHelper.Instance.Client.RefreshToken;

                SettingsHelper.Instance.LoginToken = loginToken.Token;
                SettingsHelper.Instance.LoginTokenExpirationDate = loginToken.ExpirationDate;
                SettingsHelper.Instance.SaveSettings();

                await GetLoggedUser();

                IsBusy = false;

                var mainWIndow = new MainWindow();

                GAHelper.Instance.SendClientLogin("Remembered login");

                mainWIndow.Show();
                window.Close();
            }
            catch (APIClientException ex)
            {
                // Setting the expiry to now makes the constructor skip this token on the next
                // start; the token string itself is kept.
                SettingsHelper.Instance.LoginTokenExpirationDate = DateTime.Now;
                SettingsHelper.Instance.SaveSettings();

                Logger.Error(ex.ToString());
                IsBusy = false;
            }
            catch (Exception ex)
            {
                // Other failures leave the settings unchanged, so the same token is tried again on
                // the next start.
                Logger.Error(ex.ToString());
                IsBusy = false;
            }
        }

        public RelayCommand<Window> LoginCommand { get; private set; }
        public RelayCommand<Window> GoogleLoginCommand { get; private set; }
        public RelayCommand<Window> FacebookLoginCommand { get; private set; }
        public RelayCommand<Window> MicrosoftLoginCommand { get; private set; }

        public bool CanLogin(Window param)
        {
            if (!String.IsNullOrWhiteSpace(Email) && !String.IsNullOrWhiteSpace(Password) && !IsBusy)
            {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Overwrites Email with the address the server returns; that value also names the folder
        /// that offline mode later looks in.
        /// </summary>
        private async Task GetLoggedUser()
        {
            var result = await APIClientHelper.Instance.Client.Secure.GetMyUserInfo();

            LoggedUserHelper.Instance.LoggedUser = new UserViewModel(result);
            Email = result.Email;

            // Store local data with email as directory name
            LoggedUserHelper.Instance.LoggedUser.SaveUserLocally(Path.Combine(SettingsHelper.Instance.ConfigDirectory, Email), "user.conf");
        }

        /// <summary>
        /// Shared by password and social login; a non-empty socialLoginToken selects the social
        /// call.
        /// </summary>
        public async void LoginUser(Window window, string socialLoginToken = null)
        {
            IsBusy = true;
            try
            {
                if (string.IsNullOrWhiteSpace(socialLoginToken))
                {
                    await APIClientHelper.Instance.Client.Login(Email, Password);
                }
                else
                {
                    await APIClientHelper.Instance.Client.LoginSocial(socialLoginToken);
                }

                // The refresh token is saved only when "remember me" is ticked; otherwise the
                // settings are left unchanged on success.
                if (IsRememberMeChecked)
                {
                    var loginToken = APIClientHelper.Instance.Client.RefreshToken;

                    SettingsHelper.Instance.LoginToken = loginToken.Token;
                    SettingsHelper.Instance.LoginTokenExpirationDate = loginToken.ExpirationDate;
                    SettingsHelper.Instance.SaveSettings();
                }

                await GetLoggedUser();

                // The user file has already been written by GetLoggedUser at this point; a null
                // user still ends in an error message and no main window.
                if (LoggedUserHelper.Instance.LoggedUser.User == null)
                {
                    throw new NullUserInfoException();
                }

                IsBusy = false;

                GAHelper.Instance.SendClientLogin("Regular login");
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
                window.Close();
            }
            catch (APIClientException ex)
            {
                // Any API error, even on a plain password login, expires the remembered token so
                // the next start shows the form.
                SettingsHelper.Instance.LoginTokenExpirationDate = DateTime.Now;
                SettingsHelper.Instance.SaveSettings();

                if (ex.Error == APIErrors.InvalidCredentials)
                {
                    ErrorMessage = Resources.ErrorBadCredentials;
                }
                else if (ex.Error == APIErrors.NoConnection)
                {
                    ErrorMessage = Resources.ErrorNoConnection;
                    // No connection and version mismatches offer offline mode; the other errors
                    // only show a message.
                    LoginWithOfflineMode(window);
                }
                else if (ex.Error == APIErrors.InvalidProtocolVersion || ex.Error == APIErrors.InvalidAPIVersion)
                {
                    ErrorMessage = Resources.ErrorServiceUnavailable;
                    LoginWithOfflineMode(window);
                }
                else if (ex.Error == APIErrors.UserBanned)
                {
                    ErrorMessage = Resources.ErrorBanned;
                }
                else if (ex.Error == APIErrors.InvalidClientVersion)
                {
                    ErrorMessage = Resources.ErrorClientOutdated;
                } 
                else if (ex.Error == APIErrors.EmailNotConfirmed)
                {
                    ErrorMessage = Resources.MailNotConfirmed;
                }
                else
                {
                    ErrorMessage = Resources.ErrorUnknownConnectionRelated;
                }

                Logger.Error(ex.ToString());
            }
            catch (NullUserInfoException ex)
            {
                Logger.Error(ex.ToString());

                ErrorMessage = Resources.ErrorMissingUserData;
            }
            catch (Exception exception)
            {
                var exceptionMessage = exception.ToString();

                // Searches the full exception text, ignoring case, for a text-rendering method
                // name, and only then offers to open a download page in the browser.
                if (exceptionMessage.ToUpper().Contains("MS.Internal.Text.TextInterface.TextAnalyzer.GetGlyphs".ToUpper()))
                {
                    if (MessageBox.Show("Unexpected error has occured. If you are running Windows 7 please click Yes to be directed to Windows patch that should fix it.",
                        "Are you running Windows 7?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                    {
                        Utils.TryLaunchingBrowser("https://www.microsoft.com/en-us/download/details.aspx?id=36805");
                    }
                }

                Logger.Error(exceptionMessage);

                ErrorMessage = Resources.ErrorUnknown;
            }
            finally
            {
                // Runs on every path, so the busy state is cleared even after an error.
                IsBusy = false;
            }
        }

        public void LoginWithOfflineMode(Window window)
        {
            // Offline mode is possible only when a user.conf exists for this email, which
            // GetLoggedUser writes after a sign-in. Without the file nothing happens and the error
            // message stays.
            if (Email == null) return;

            if (File.Exists(Path.Combine(SettingsHelper.Instance.ConfigDirectory, Email, "user.conf")))
            {
                using (TaskDialog dialog = new TaskDialog())
                {
                    dialog.WindowTitle = Resources.TitleOfflineMode;
                    dialog.MainInstruction = Resources.LabelOfflineMode;
                    dialog.Content = Resources.TextOfflineMode;
                    dialog.ExpandedInformation = Resources.TextOfflineModeExpanded;
                    TaskDialogButton continueButton = new TaskDialogButton(ButtonType.Ok);
                    TaskDialogButton closeButton = new TaskDialogButton(ButtonType.Cancel);
                    dialog.Buttons.Add(continueButton);
                    dialog.Buttons.Add(closeButton);

                    // Only the OK button continues; Cancel leaves the login window open with the
                    // error shown.
                    if (dialog.ShowDialog(window) == continueButton)
                    {
                        // Continue with offline mode
                        SettingsHelper.IsInOfflineMode = true;
                        IsBusy = false;
                        // The offline flag and the user loaded from the local file are set before
                        // MainWindow is created, so the new window starts with both already in
                        // place.
                        LoggedUserHelper.Instance.LoggedUser = UserViewModel.LoadUserLocalData(Path.Combine(SettingsHelper.Instance.ConfigDirectory, Email), "user.conf");
                        MainWindow mainWindow = new MainWindow();
                        mainWindow.Show();
                        window.Close();
                    }
                }
            }
        }


    }
}
