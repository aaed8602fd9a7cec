/*
 * Runs the client update window. The update starts either from the UpdateNow command or, when
 * forced, straight from construction. It switches the view to tab 1, starts NAppUpdate's
 * asynchronous prepare step with progress reported into Progress, and applies the update in the
 * completion callback. The progress handler lives only between TryToUpdate and
 * PrepareUpdatesCallback. A failure in preparing or applying shows a message and shuts the
 * application down, while declining stops the helper's update checks and closes the window.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Common;
using System;
using System.Windows;
using NORRAROClient.Helpers;

namespace NORRAROClient.ViewModels.ViewVM
{
    class UpdateClientViewModel : ViewModelBase
    {
        Window updateWindow;
        bool forceUpdate;
        private int selectedTab;
        public RelayCommand UpdateNow { get; private set; }
        public RelayCommand UpdateLater { get; private set; }
        /// <summary>
        /// Setting this raises a change notification so the bound view can switch tabs; TryToUpdate
        /// sets it to 1 as the download begins.
        /// </summary>
        public int SelectedTab { get {
                return selectedTab;
            }
            set {
                this.selectedTab = value;
                RaisePropertyChanged(() => SelectedTab);
            }
        }
        /// <summary>
        /// Plain auto-property; the change notification is raised by ManagerOnReportProgress after
        /// each write, not by this setter.
        /// </summary>
        public int Progress { get; set; }

        public UpdateClientViewModel(Window window, bool forceUpdate) {
            updateWindow = window;

            UpdateNow = new RelayCommand(TryToUpdate);
            UpdateLater = new RelayCommand(() => {
                ClientUpdateHepler.Instance.StopCheckingForUpdates();
                updateWindow.Close();
            });
            this.forceUpdate = forceUpdate;

            // With a forced update the download starts during construction, before the window can
            // offer the Later choice.
            if(forceUpdate == true) {
                TryToUpdate();
            }
        }

        private void TryToUpdate() {
            this.SelectedTab = 1;
            UpdateManager updateManager = UpdateManager.Instance;

            // The progress handler is attached once, before the download starts, and detached when
            // it has ended.
            updateManager.ReportProgress -= ManagerOnReportProgress;
            // Pairing this with the removal just above keeps a repeated UpdateNow from adding a
            // second handler.
            updateManager.ReportProgress += ManagerOnReportProgress;
            updateManager.BeginPrepareUpdates(new AsyncCallback(PrepareUpdatesCallback), null);
        }

        private void ManagerOnReportProgress(UpdateProgressInfo currentStatus) {
            Progress = currentStatus.Percentage;
            RaisePropertyChanged("Progress");
        }

        private void PrepareUpdatesCallback(IAsyncResult ar) {
            // Detached first, whether or not preparation succeeded, so the handler does not
            // outlive this update attempt.
            UpdateManager.Instance.ReportProgress -= ManagerOnReportProgress;

            // The callback may run off the UI thread; any download or apply failure shows a
            // message and shuts the application down on the dispatcher thread.
            if (ar.IsCompleted) {
                UpdateManager manager = UpdateManager.Instance;
                try {
                    // EndPrepareUpdates surfaces a failure of the background download as an
                    // exception here.
                    manager.EndPrepareUpdates(ar);
                }
                catch (UpdateProcessFailedException) {
                    MessageBox.Show(NORRAROClient.Properties.Resources.UpdateDownloadFailed);
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown(0));
                    // Returning keeps the apply step from running after a failed download.
                    return;
                }

                try {
                    // Passes true only when the helper reports no custom updates source.
                    manager.ApplyUpdates(!ClientUpdateHepler.Instance.HasCustomUpdatesSource);
                }
                catch (UpdateProcessFailedException ex) {
                    MessageBox.Show(NORRAROClient.Properties.Resources.UpdateApplyFailed + ex.Message);
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown(0));
                }
            }
        }
    }
}
