/*
 * Copies the content path and recenter shortcut from the SettingsHelper singleton into private
 * fields, lets commands bound to the window edit those copies, and writes them back only in Save.
 * Closing the window any other way leaves SettingsHelper unchanged. Quality and UpdaterSettings
 * load and save their own settings, and Save persists them together with SettingsHelper before
 * closing the window.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Ookii.Dialogs.Wpf;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels.ViewVM;
using NORRAROClient.Views.Vridge;

namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// View model for the settings window. Tab 0 holds the content folder, the recenter shortcut
    /// and the update channel, tab 1 the VRidge stream quality. The settings are stored on OK.
    /// </summary>
    public class SettingsWindowViewModel : ViewModelBase
    {
        private int selectedTab;
        private string contentPath;
        private int recenterShortcutKey;
        private int recenterShortcutModifiers;

        /// <summary>
        /// initialTab selects which tab is open first, so the window can be opened directly on the
        /// VRidge quality tab with 1.
        /// </summary>
        public SettingsWindowViewModel(MainWindowViewModel owner, int initialTab)
        {
            selectedTab = initialTab;
            contentPath = SettingsHelper.Instance.ContentPath;
            recenterShortcutKey = SettingsHelper.Instance.RecenterShortcutKey;
            recenterShortcutModifiers = SettingsHelper.Instance.RecenterShortcutModifiers;
            Quality = VridgeStreamSettingsVM.CreateAndLoad();
            UpdaterSettings = UpdaterSettingsVM.LoadVM();

            PickContentPathCommand = new RelayCommand(PickContentPath);
            RecenterShortcutKeyDownCommand = new RelayCommand<KeyEventArgs>(RecenterShortcutKeyDown);
            AdvancedQualityCommand = new RelayCommand<Window>(OpenAdvancedQuality);
            OkCommand = new RelayCommand<Window>(Save);
        }

        public int SelectedTab
        {
            get { return selectedTab; }
            set
            {
                selectedTab = value;
                RaisePropertyChanged(() => SelectedTab);
            }
        }

        public string ContentPath
        {
            get { return contentPath; }
            private set
            {
                contentPath = value;
                RaisePropertyChanged(() => ContentPath);
            }
        }

        public string RecenterShortcutText
        {
            get
            {
                // A key of 0 means no shortcut, as for the hotkey registration of the hoster.
                if (recenterShortcutKey == 0)
                    return "None";

                // Example: key 0x52 with modifiers 3 maps to Key.R and Alt|Control, which gives
                // the text "Alt, Control + R".
                Key key = KeyInterop.KeyFromVirtualKey(recenterShortcutKey);
                ModifierKeys modifiers = (ModifierKeys)recenterShortcutModifiers;
                return modifiers == ModifierKeys.None ? key.ToString() : modifiers + " + " + key;
            }
        }

        public VridgeStreamSettingsVM Quality { get; private set; }

        public UpdaterSettingsVM UpdaterSettings { get; private set; }

        public RelayCommand PickContentPathCommand { get; private set; }
        public RelayCommand<KeyEventArgs> RecenterShortcutKeyDownCommand { get; private set; }
        public RelayCommand<Window> AdvancedQualityCommand { get; private set; }
        public RelayCommand<Window> OkCommand { get; private set; }

        private void PickContentPath()
        {
            var dialog = new VistaFolderBrowserDialog();
            // ShowDialog returns a nullable bool, and only true replaces the path, so cancelling
            // the picker keeps the previous folder.
            if (dialog.ShowDialog() == true)
            {
                ContentPath = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The pressed key with the held modifiers becomes the shortcut; Backspace or Delete clears
        /// it. The text box only shows the shortcut, so the key never reaches it as text.
        /// </summary>
        private void RecenterShortcutKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this step, Alt+R would store the code of Key.System.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.Back || key == Key.Delete)
            {
                recenterShortcutKey = 0;
                recenterShortcutModifiers = 0;
            }
            else if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt ||
                     key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin)
            {
                // Pressing a modifier alone returns before the text is refreshed and keeps the
                // previous shortcut. This lets the user hold Ctrl and then press the main key.
                return;
            }
            else
            {
                // RegisterHotKey takes a virtual-key code and MOD_* bits; ModifierKeys has the
                // same bits.
                recenterShortcutKey = KeyInterop.VirtualKeyFromKey(key);
                // Keyboard.Modifiers is read at the moment the main key goes down, so it records
                // the modifiers held together with it.
                recenterShortcutModifiers = (int)Keyboard.Modifiers;
            }
            RaisePropertyChanged(() => RecenterShortcutText);
        }

        private void OpenAdvancedQuality(Window window)
        {
            // The dialog edits the same Quality instance, so its changes are written only when OK
            // runs Save.
            new VridgeStreamSettings(Quality) { Owner = window }.ShowDialog();
        }

        /// <summary>
        /// SaveSettings logs its own failures and does not throw, so the window still closes when
        /// the settings file cannot be written.
        /// </summary>
        private void Save(Window window)
        {
            SettingsHelper.Instance.ContentPath = ContentPath;
            SettingsHelper.Instance.RecenterShortcutKey = recenterShortcutKey;
            SettingsHelper.Instance.RecenterShortcutModifiers = recenterShortcutModifiers;
            SettingsHelper.Instance.SaveSettings();
            Quality.SaveSettings();
            UpdaterSettings.Save();
            window.Close();
        }
    }
}
