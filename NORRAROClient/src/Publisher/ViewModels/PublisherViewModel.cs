/*
 * Drives a WPF publisher window that checks a local game folder and executable against a
 * write-access grant, hashes the folder into a manifest and hands it to a GameUpload for upload.
 * The grant fixes the selected game and version on construction, while the version-set list loads
 * in the background. Validate and Upload share one path: ValidateExecute checks inputs,
 * BeginCreatingManifest starts hashing, and the HashingComplete handler runs DoneCreatingManifest,
 * which builds the GameUpload and signals validationDone. Upload is enabled only after a
 * successful standalone validation; it then re-runs validation on a worker task and waits on
 * validationDone before calling ForceUpload.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Ookii.Dialogs.Wpf;
using NORRARO.DevClient.Model;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRAROClient.Exceptions;
using NORRAROClient.Helpers;
using NORRAROClient.Publisher.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NORRAROClient.Publisher.ViewModels
{
    public class PublisherViewModel : ViewModelBase
    {
        const bool IsGzipEnabled = false;

        string executablePath;
        string folderPath;
        GameUpload gameUpload;        
        string logString;
        double progressValue;
        string selectedVersion;        
        string status;
        List<string> versionList;
        PublisherWindow window;        
        readonly APIClientHelper api;


        /// <summary>
        /// InitPublisherAccount is started without being awaited, so it runs synchronously up to
        /// the version-set request and finishes later. The commands are created after it starts.
        /// </summary>
        public PublisherViewModel(PublisherWindow window, WriteAccessGrantForGameVersionSet grant)
        {
            this.window = window;
            api = APIClientHelper.Instance;
            this.grant = grant;            
            InitPublisherAccount();
            InitCommands();
        }

        public string ExecutablePath
        {
            get { return executablePath; }
            set
            {
                executablePath = value;
                RaisePropertyChanged(() => ExecutablePath);
            }
        }
        /// <summary>
        /// Blank input is ignored and the previous folder is kept. A trailing backslash is added so
        /// the prefix removal in BeginCreatingManifest leaves a relative path: C:\Games\X becomes
        /// C:\Games\X\.
        /// </summary>
        public string FolderPath
        {
            get { return folderPath; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                if (value.Last() != '\\') value += "\\";

                folderPath = value;
                RaisePropertyChanged(() => FolderPath);
            }
        }
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
                RaisePropertyChanged(() => ProgressVisibility);
                RaisePropertyChanged(() => ProgressIndeterminate);
            }
        }
        public string LogString
        {
            get { return logString; }
            set
            {
                logString = value;
                RaisePropertyChanged(() => LogString);
            }
        }
        public RelayCommand PickExecutable { get; set; }
        public RelayCommand PickFolder { get; set; }
        public RelayCommand RefreshVersions { get; set; }        

        /// <summary>
        /// Any value outside 0 to 100 switches the bar to indeterminate; BeginCreatingManifest sets
        /// -1 to get this while hashing.
        /// </summary>
        public bool ProgressIndeterminate
        {
            get
            {
                if (ProgressValue < 0 || ProgressValue > 100) return true;
                return false;
            }
        }
        public double ProgressValue
        {
            get { return progressValue; }
            set
            {
                progressValue = value;
                RaisePropertyChanged(() => ProgressValue);
                RaisePropertyChanged(() => ProgressIndeterminate);
            }
        }
        /// <summary>
        /// Hidden rather than Collapsed, so the bar keeps its layout space when idle.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get { if (IsBusy) return Visibility.Visible; return Visibility.Hidden; }
        }

        public PublisherGameHeaderDTO SelectedGame
        {
            get { return selectedGame; }
            set
            {
                selectedGame = value;
                RaisePropertyChanged(() => SelectedGame);
            }
        }
        public string SelectedVersion
        {
            get { return selectedVersion; }
            set
            {
                selectedVersion = value;
                RaisePropertyChanged(() => SelectedVersion);
            }
        }
        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                RaisePropertyChanged(() => Status);
            }
        }
        public RelayCommand Upload { get; set; }
        public RelayCommand Validate { get; set; }
        bool isUploadReady;
        /// <summary>
        /// The setter runs on the window's dispatcher and blocks until it is done. UploadExecute
        /// sets it from a thread-pool task, and RaiseCanExecuteChanged has to reach the Upload
        /// button on the UI thread.
        /// </summary>
        bool IsUploadReady
        {
            get { return isUploadReady; }
            set
            {
                window.Dispatcher.Invoke(() =>
                {
                    isUploadReady = value;
                    Upload.RaiseCanExecuteChanged();
                    RaisePropertyChanged(() => IsUploadReady);
                });
            }
        }
        /// <summary>
        /// Starts true so the progress bar shows until InitPublisherAccount has loaded the version
        /// sets.
        /// </summary>
        bool isBusy = true;
        List<PublisherGameHeaderDTO> publishedGames = new List<PublisherGameHeaderDTO>();
        PublisherGameHeaderDTO selectedGame = new PublisherGameHeaderDTO();
        string versionName = "1.0.0";
        /// <summary>
        /// Signalled by DoneCreatingManifest on both its invalid and finished paths, and when the
        /// check fails before or during it. UploadExecute waits on it before uploading.
        /// </summary>
        AutoResetEvent validationDone = new AutoResetEvent(false);
        /// <summary>
        /// Supplies the game and version name shown in the window and is passed on to each
        /// GameUpload.
        /// </summary>
        WriteAccessGrantForGameVersionSet grant = null;

        /// <summary>
        /// Appends on the dispatcher and keeps only the last 100000 characters: a log that would
        /// reach 100010 characters loses its first 10. The log box is scrolled to the end after
        /// each entry.
        /// </summary>
        internal void Log(string msg, bool endLine = true)
        {
            window.Dispatcher.Invoke(() =>
            {
                var newLog = LogString + msg;
                if (endLine) newLog += Environment.NewLine;
                if (newLog.Length > 100000)
                    newLog = newLog.Substring(newLog.Length - 100000);

                LogString = newLog;
                window.txtLog.ScrollToEnd();
            });
        }
        /// <summary>
        /// Contains is a substring test, not a prefix test; with FolderPath C:\G\ and
        /// ExecutablePath C:\G\bin\a.exe it passes. The thrown ValidationExceptions are caught and
        /// logged by ValidateExecute.
        /// </summary>
        void CheckIfFolderContainsExecutable()
        {
            if (string.IsNullOrWhiteSpace(ExecutablePath) || string.IsNullOrWhiteSpace(FolderPath))
                throw new ValidationException("You need to provide game folder and executable paths.");

            if (!ExecutablePath.Contains(FolderPath))
                throw new ValidationException("Executable file needs to be located inside uploded folder.");
        }
        /// <summary>
        /// Uses 1024-based steps: 512 gives 512.00B, 1536 gives 1.50KB and 3145728 gives 3.00MB.
        /// Anything larger stays in MB.
        /// </summary>
        string ConvertLongBytesToHumanReadable(long bytes)
        {
            //Bytes
            if (bytes < 1024) return bytes.ToString("0.00") + "B";
            // KB
            if (bytes < 1048576) return (bytes / 1024f).ToString("0.00") + "KB";
            //MB
            return (bytes / 1048576f).ToString("0.00") + "MB";
        }
        void InitCommands()
        {
            PickFolder = new RelayCommand(PickFolderExecute);
            PickExecutable = new RelayCommand(PickExecutableExecute);
            Validate = new RelayCommand(() => ValidateExecute());
            // Upload can run only while CanUpload returns IsUploadReady. The Validate lambda uses
            // the default isPreparingUpload of false.
            Upload = new RelayCommand(UploadExecute, CanUpload);
        }
        bool CanUpload()
        {
            return IsUploadReady;
        }

        /// <summary>
        /// The game and version come straight from the grant; only the version-set list is fetched.
        /// An API failure is logged and leaves versionList null, and that value is later passed to
        /// GameUpload. IsBusy goes false on both paths.
        /// </summary>
        async Task InitPublisherAccount()
        {
            SelectedGame = grant.Game;
            SelectedVersion = grant.VersionName;
            try
            {
                versionList = await api.Client.Publisher.GetVersionSetsForGame(grant.Game.Id);
            }
            catch (NORRARO.WebAPI.Proxy.Exceptions.APIClientException ex)
            {
                Log(ex.HumanReadableError);
            }
            IsBusy = false;
        }       
        void PickExecutableExecute()
        {
            var dialog = new VistaOpenFileDialog();
            dialog.Multiselect = false;            
            if (dialog.ShowDialog() == true)
            {
                ExecutablePath = dialog.FileName;
            }
        }        
        void PickFolderExecute()
        {
            var gameFolderDialog = new VistaFolderBrowserDialog();
            if (gameFolderDialog.ShowDialog() == true)
            {
                FolderPath = gameFolderDialog.SelectedPath;
            }
        }
        /// <summary>
        /// The path check runs before IsBusy is raised, so a missing or misplaced path throws
        /// straight to ValidateExecute without showing progress.
        /// </summary>
        void BeginCreatingManifest(bool isPreparingUpload)
        {
            CheckIfFolderContainsExecutable();
            Log("Starting file hashing.");
            IsBusy = true;
            ProgressValue = -1;
            var manifest = new GameManifest();
            // Any exception from DoneCreatingManifest is logged, marks the upload invalid and
            // still signals validationDone, so a waiting UploadExecute wakes up. These catch
            // blocks write the isUploadReady field directly, so no CanExecuteChanged is raised
            // there.
            manifest.HashingComplete += async (s, e) =>
            {
                Log("Hashing complete");
                try
                {
                    await DoneCreatingManifest(manifest, isPreparingUpload);
                }
                catch (CyvoVexException x)
                {
                    Log("Exception has occured: " + x.Message);
                    isUploadReady = false;
                    gameUpload.IsValid = false;
                    validationDone.Set();
                }
                catch (Exception x)
                {
                    Log(x.ToString());
                    isUploadReady = false;
                    gameUpload.IsValid = false;
                    validationDone.Set();
                }
                // IsBusy is cleared through the dispatcher after both success and failure.
                await window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    IsBusy = false;
                }));
            };
            
            manifest.CreateManifest(SelectedGame.Id, SelectedGame.Name, FolderPath, true);
            // Strips the folder prefix to get the executable path relative to the folder: C:\G\
            // and C:\G\bin\a.exe give bin\a.exe.
            manifest.ExePath = ExecutablePath.Remove(ExecutablePath.IndexOf(FolderPath), FolderPath.Length);
            manifest.Version = SelectedVersion;
        }
        async Task DoneCreatingManifest(GameManifest manifest, bool isPreparingUpload)
        {
            // Sums BytesToDownload over the manifest's files for the log line.
            var totalBytes = manifest.FilesList.Select(file => file.BytesToDownload).Sum();
            Log("Hashed total of " + ConvertLongBytesToHumanReadable(totalBytes) + " files");
            // An invalid manifest marks any earlier GameUpload invalid, disables Upload and
            // signals validationDone before returning.
            if (manifest.IsInvalid)
            {
                Log("There was an error creating manfiest.");
                if (gameUpload != null) gameUpload.IsValid = false;
                IsUploadReady = false;
                validationDone.Set();
                return;
            }
            gameUpload = new GameUpload(manifest, this, versionList, grant, window);
            // The temp folder is created and then deleted at once, which only tests that it can be
            // made. After that, the connection is set up.
            if (gameUpload.CreateTempFolder())
            {
                gameUpload.DeleteTempFolder();
                await gameUpload.SetupConnection();
                Log("Everything looks okay.");
                gameUpload.IsValid = true;
                // When called from UploadExecute (isPreparingUpload true), the button stays
                // disabled while that task goes on to upload.
                if (!isPreparingUpload) IsUploadReady = true;
            }
            else
            {
                Log("Failed creating temporary folder.");
                isUploadReady = false;
                gameUpload.IsValid = false;
            }
            // Signalled once on both the success and the temp-folder failure branch.
            validationDone.Set();            
        }
        /// <summary>
        /// Clears IsUploadReady first, so Upload stays disabled until this run succeeds. A null
        /// version, or a version name longer than 10 characters, is rejected. Input and API errors
        /// are logged and signal validationDone, so a waiting UploadExecute wakes up.
        /// </summary>
        void ValidateExecute(bool isPreparingUpload = false)
        {
            IsUploadReady = false;            
            try
            {
                if (SelectedGame == null)
                    throw new ValidationException("No product selected");
                if (SelectedVersion == null || SelectedVersion.Length > 10)
                    throw new ValidationException("Invalid version set selected.");                

                BeginCreatingManifest(isPreparingUpload);
            }
            catch (ValidationException ex)
            {
                Log(ex.Message);
                validationDone.Set();
            }
            catch (NORRARO.WebAPI.Proxy.Exceptions.APIClientException ex)
            {
                Log(ex.HumanReadableError);
                validationDone.Set();
            }            
        }
        /// <summary>
        /// Clears readiness at once to block repeat clicks. The task resets validationDone because
        /// a standalone Validate run leaves it signalled with nobody waiting, and WaitOne would
        /// otherwise return at once. Validation then re-runs with isPreparingUpload true, and the
        /// upload starts only if the resulting gameUpload is valid.
        /// </summary>
        void UploadExecute()
        {
            if (!IsUploadReady) return;
            IsUploadReady = false;
            Task.Run(async () =>
            {
                validationDone.Reset();
                ValidateExecute(true);
                validationDone.WaitOne();
                if (gameUpload == null || !gameUpload.IsValid)
                {
                    Log("UploadPackage failed validation #1");
                    return;
                }
                if (gameUpload.IsValid)
                {
                    await gameUpload.ForceUpload();
                }
            });
        }
    }
}
