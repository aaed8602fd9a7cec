/*
 * Lets the user install the drivers into a SteamVR installation. The directory is first looked up
 * through SteamvrHelper at construction and is shown as "none" when not found. The user can
 * replace it through a file dialog, which accepts only paths that SteamvrHelper validates.
 * Installing re-validates the path, requires the legacy check to pass, registers the driver,
 * reports the outcome and then closes the window.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using NORRAROClient.Vridge;
using Ookii.Dialogs.Wpf;

namespace NORRAROClient.ViewModels.ViewVM
{
    class VridgeSteamvrVM : ViewModelBase
    {
        private Window window;
        public string SteamvrDirectory {
            get {
                return steamvrDirectory;
            }
            private set {
                steamvrDirectory = value;
                RaisePropertyChanged(() => SteamvrDirectory);
            }
        }

        private string steamvrDirectory;
        public RelayCommand ChangeDirectory { get; private set; }
        public RelayCommand DropVridge { get; private set; }
        public RelayCommand Cancel { get; private set; }

        public VridgeSteamvrVM(Window window) {
            this.window = window;

            //find steamvr
            string steamvrPath = SteamvrHelper.FindPathReg();
            // A failed lookup leaves the literal "none", which SetupDrivers validates again before
            // any use.
            if (steamvrPath != null)
                SteamvrDirectory = steamvrPath;
            else
                SteamvrDirectory = "none";

            Cancel = new RelayCommand(() => this.window.Close());
            ChangeDirectory = new RelayCommand(ChooseDirectory);
            DropVridge = new RelayCommand(SetupDrivers);
        }

        /// <summary>
        /// Validation runs again here because the directory may still be "none" or the unchecked
        /// registry result from construction.
        /// </summary>
        private void SetupDrivers() {

            //check again
            if (!SteamvrHelper.IsSteamvrValid(SteamvrDirectory)) {
                MessageBox.Show("Selected path is wrong or some components are missing.");
                return;
            }

            // When the legacy check fails the method returns without its own message and leaves
            // the window open.
            if (!SteamvrHelper.IsLegacyRemoved(SteamvrDirectory)) {
                return;
            }

            //Inject drivers
            if (SteamvrHelper.RegisterDriver(SteamvrDirectory)) {
                MessageBox.Show("Drivers deployed successfully");
            } else {
                MessageBox.Show("Something went wrong");
            }
            // The window closes after either outcome of the registration.
            window.Close();
        }

        private void ChooseDirectory() {
            // Only the selected file's path is taken and checked; a cancelled dialog leaves the
            // directory unchanged.
            var openFile = new VistaOpenFileDialog { Multiselect = false };
            string dir;
            bool? result = openFile.ShowDialog();

            if (result == true) {
                dir = openFile.FileName;
                //check
                if (SteamvrHelper.IsSteamvrValid(dir)) {
                    SteamvrDirectory = dir;
                } 
                else { 
                    MessageBox.Show("Selected path is wrong");
                }
            }
        }


    }
}
