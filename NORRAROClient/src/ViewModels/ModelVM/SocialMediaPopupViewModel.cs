/*
 * Drives a newsletter consent popup. On construction it reads the logged-in user's marketing flag
 * and shows the popup only when that flag is null, meaning no choice has been recorded. The Accept
 * and Decline commands both send the answer to the web API on a background task and log an
 * analytics event. Both then hide the popup at once, without waiting for the server.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRAROClient.Helpers;
using System;


namespace NORRAROClient.ViewModels.ModelVM
{
    public class SocialMediaPopupViewModel : ViewModelBase
    {
        private bool isVisible;
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        public RelayCommand AcceptCommand { get; private set; }
        public RelayCommand DeclineCommand { get; private set; }

        public SocialMediaPopupViewModel() : base()
        {
            AcceptCommand = new RelayCommand(Accepted);
            DeclineCommand = new RelayCommand(Declined);

            // Starts as false, not null, so if reading the user throws, for example because no
            // user is logged in, the popup stays hidden.
            bool? isAllowed = false;
            try
            {
                isAllowed = LoggedUserHelper.Instance.LoggedUser.User.AllowMarketingEmails;
                Logger.Debug("AM: " + (isAllowed?.ToString() ?? "null"));
            }
            catch (Exception e)
            {
                Logger.Error("Couldn't read user info to evaluate social media tip.", e);
            }
            // The popup is shown only when the flag is null; a stored true or false keeps it
            // hidden.
            IsVisible = !isAllowed.HasValue;
        }
        public void Accepted()
        {
            RespondToMarketing(true);
            GAHelper.Instance.SendClientUsageEvent("Newsletter popup choice", "User accepted emails", "1");
            IsVisible = false;
        }

        public void Declined()
        {
            RespondToMarketing(false);
            GAHelper.Instance.SendClientUsageEvent("Newsletter popup choice", "User declined emails", "1");
            IsVisible = false;
        }

        /// <summary>
        /// Saves marketing preferences
        /// </summary>
        /// <param name="allowMarketing">If true, allow us to send marketing emails</param>
        void RespondToMarketing(bool allowMarketing)
        {
            Logger.Info("Saving marketing preferences: " + allowMarketing);
            // The task is not awaited, so the popup is already hidden when this runs. A failure is
            // only logged and sent as an analytics event carrying the exception message, and the
            // popup does not reappear.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await APIClientHelper.Instance.Client.Secure.RespondToEmailMarketing(allowMarketing);
                }
                catch (Exception e)
                {
                    Logger.Error("An error has occured while saving mailing preferences. Please contact us if this problem persists.", e);
                    GAHelper.Instance.SendClientUsageEvent("Newsletter popup choice", "Error: " + e.Message, "1");
                }
            });
        }
    }
}
