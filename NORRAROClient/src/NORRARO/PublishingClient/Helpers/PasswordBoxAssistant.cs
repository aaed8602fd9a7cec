/*
 * Attached properties that let a WPF PasswordBox's Password take part in data binding through
 * BoundPassword. Setting BindPassword to true subscribes HandlePasswordChanged, which copies each
 * typed password into BoundPassword while the private UpdatingPassword flag is set. A change to
 * BoundPassword from a binding writes into Password, except while that flag is set. The
 * PasswordChanged handler is detached during that write, so the two directions don't feed each
 * other.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORRARO.PublishingClient.Helpers
{
    public static class PasswordBoxAssistant
    {
        #region

        // BoundPassword
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof (string),
                typeof (PasswordBoxAssistant),
                new PropertyMetadata(string.Empty, OnBoundPasswordChanged));
        #endregion

        #region

        // BindPassword
        public static readonly DependencyProperty BindPassword =
            DependencyProperty.RegisterAttached(
                "BindPassword",
                typeof (bool),
                typeof (PasswordBoxAssistant),
                new PropertyMetadata(false, OnBindPasswordChanged));
        #endregion

        #region

        // UpdatingPassword
        private static readonly DependencyProperty UpdatingPassword =
            DependencyProperty.RegisterAttached(
                "UpdatingPassword",
                typeof (bool),
                typeof (PasswordBoxAssistant),
                new PropertyMetadata(false));
        #endregion

        #region

        // BoundPassword
        private static void OnBoundPasswordChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Only handle this event when
            // the property is attached to a PasswordBox
            // and when the BindPassword attached property
            // has been set to true
            var passwordBox = d as PasswordBox;
            if (passwordBox == null || !GetBindPassword(d))
            {
                return;
            }

            // Avoid recursive updating by ignoring the box's changed event
            passwordBox.PasswordChanged -= HandlePasswordChanged;

            var newPassword = (string) e.NewValue;

            // The flag is set only while HandlePasswordChanged runs, meaning the value came from
            // the box itself, so writing it back is skipped.
            if (!GetUpdatingPassword(passwordBox))
            {
                passwordBox.Password = newPassword;
            }

            // Removing before adding leaves exactly one subscription, because removing a handler
            // that isn't attached does nothing.
            passwordBox.PasswordChanged += HandlePasswordChanged;
        }
        #endregion

        #region

        // BindPassword
        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // When the BindPassword attached property is set on a PasswordBox,
            // start listening to its PasswordChanged event

            var passwordBox = dp as PasswordBox;

            if (passwordBox == null)
            {
                return;
            }

            // The callback runs only when the value actually changes, so setting true twice
            // doesn't subscribe twice, and setting false unsubscribes.
            var wasBound = (bool) (e.OldValue);
            var needToBind = (bool) (e.NewValue);

            if (wasBound)
            {
                passwordBox.PasswordChanged -= HandlePasswordChanged;
            }

            if (needToBind)
            {
                passwordBox.PasswordChanged += HandlePasswordChanged;
            }
        }
        #endregion

        #region

        // UpdatingPassword
        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            // Set a flag to indicate that we're updating the password
            SetUpdatingPassword(passwordBox, true);

            // Push the new password into the BoundPassword property
            SetBoundPassword(passwordBox, passwordBox.Password);

            // Cleared afterwards so that later changes coming from a binding are written into the
            // box again.
            SetUpdatingPassword(passwordBox, false);
        }
        #endregion

        #region

        // BindPassword
        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool) dp.GetValue(BindPassword);
        }
        #endregion

        #region

        // BoundPassword
        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string) dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }
        #endregion

        #region

        // UpdatingPassword
        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool) dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
        #endregion
    }
}
