/*
 * Represents one library game in the WPF client. It wraps the server's header and details records,
 * tracks install status and the active GameDownload, and exposes commands the view binds to for
 * install, pause, resume, cancel, queue removal and play. Download events arrive in the handlers
 * at the end, which update GameStatus and IsBusy, raise property notifications and forward this
 * object's own events. When a game becomes playable, the status setter reloads the local manifest,
 * and launching pauses the VR client until the game exits. Members marked JsonProperty are
 * persisted with Json.NET, while JsonIgnore members are recomputed from them.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using NORRARO.LaunchWrapper;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Library;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.Properties;
using NORRAROClient.Utilities;
using NORRAROClient.VRModeCommunication;
using NORRAROClient.Vridge;
namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// Most JsonIgnore properties read through GameHeader or GameDetails without null checks, so
    /// both must be set. All three constructors supply them.
    /// </summary>
    public class GameViewModel : ViewModelBase
    {
        public const string PublicVersionToken = "Public version";

        [JsonProperty]
        public LibraryGameHeaderDTO GameHeader { get; set; }

        /// <summary>
        /// The backing field is public, so code that assigns it directly skips the RefreshImages
        /// call made by the GameDetails setter.
        /// </summary>
        public LibraryGameDetailsDTO gameDetails;

        [JsonProperty]
        public LibraryGameDetailsDTO GameDetails
        {
            get { return gameDetails; }
            set
            {
                // The field is assigned before RefreshImages because RefreshImages reads
                // gameDetails.Images to rebuild ImagesList.
                gameDetails = value;
                RefreshImages();
            }
        }

        /// <summary>
        /// The games manager is persisted with the view model. CancelDownload, RemoveFromQueue and
        /// InstallGame call it without a null check, so they need a view model built with a
        /// manager.
        /// </summary>
        [JsonProperty]
        private readonly GamesManager gamesManager;

        private GameDownload gameDownload;

        /// <summary>
        /// Each GameDownload event that this view model handles is routed through this setter, so
        /// downloads should be attached here and not through the backing field.
        /// </summary>
        [JsonProperty]
        public GameDownload GameDownload
        {
            get { return gameDownload; }
            set
            {
                // Handlers are detached from the old download before the swap, so a replaced or
                // cancelled download can no longer change this game's status. Assigning the same
                // object again detaches and then reattaches, which leaves exactly one
                // subscription.
                if (gameDownload != null)
                {
                    gameDownload.OnFinished -= gameDownload_OnFinished;
                    gameDownload.OnError -= gameDownload_OnError;
                    gameDownload.OnPaused -= gameDownload_OnPaused;
                    gameDownload.OnProgress -= gameDownload_OnProgress;
                    gameDownload.OnCanceled -= gameDownload_OnCanceled;
                    gameDownload.FileEnqueued -= gameDownload_FileEnqueued;
                    gameDownload.DownloadStatusChanged -= gameDownload_DownloadStatusChanged;
                }
                gameDownload = value;
                if (gameDownload != null)
                {
                    gameDownload.OnFinished += gameDownload_OnFinished;
                    gameDownload.OnError += gameDownload_OnError;
                    gameDownload.OnPaused += gameDownload_OnPaused;
                    gameDownload.OnProgress += gameDownload_OnProgress;
                    gameDownload.OnCanceled += gameDownload_OnCanceled;
                    gameDownload.FileEnqueued += gameDownload_FileEnqueued;
                    gameDownload.DownloadStatusChanged += gameDownload_DownloadStatusChanged;
                }
            }
        }

        /// <summary>
        /// The Id is used to locate the game's manifest and to build its GameDownload.
        /// </summary>
        [JsonIgnore]
        public int Id
        {
            get { return GameHeader.Id; }
        }

        [JsonIgnore]
        public string Name
        {
            get { return GameHeader.Name; }
            set
            {
                GameHeader.Name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        [JsonIgnore]
        public string CurrentFileName
        {
            get
            {
                if (GameDownload != null)
                    return GameDownload.CurrentFileName;
                return string.Empty;
            }
        }

        private string exeFileName;
        [JsonProperty]
        public string ExeFileName
        {
            get { return exeFileName; }
            set
            {
                exeFileName = value;
                RaisePropertyChanged(() => ExeFileName);
            }
        }

        private string gameDirectory;
        [JsonProperty]
        public string GameDirectory
        {
            get { return gameDirectory; }
            set
            {
                gameDirectory = value;
                RaisePropertyChanged(() => GameDirectory);
            }
        }

        /// <summary>
        /// Description, WebStoreUrl and WebUrl only pass through to GameDetails. They are persisted
        /// as part of GameDetails rather than on their own.
        /// </summary>
        [JsonIgnore]
        public string Description
        {
            get { return GameDetails.Description; }
            set
            {
                GameDetails.Description = value;
                RaisePropertyChanged(() => Description);
            }
        }

        [JsonProperty]
        public DateTime GameDetailsExpirationDate { get; set; }

        /// <summary>
        /// SelectedVersion is passed to the GameDownload that StartDownload creates.
        /// </summary>
        [JsonProperty]
        public string SelectedVersion { get; set; }

        [JsonProperty]
        public bool IsCustomGame { get; set; }

        [JsonIgnore]
        public string WebStoreUrl
        {
            get { return GameDetails.StoreURI; }
            set
            {
                GameDetails.StoreURI = value;
                RaisePropertyChanged(() => WebStoreUrl);
            }
        }

        [JsonIgnore]
        public string WebUrl
        {
            get { return GameDetails.WebsiteURL; }
            set
            {
                GameDetails.WebsiteURL = value;
                RaisePropertyChanged(() => WebUrl);
            }
        }

        [JsonIgnore]
        public BitmapImage LogoBitmap
        {
            get
            {
                // Store games load their logo from the details' logo URL with the default request
                // cache policy. Every read builds a new BitmapImage.
                if (!IsCustomGame)
                {
                    Uri logoUri = new Uri(GameDetails.LogoFullURL);
                    var requestCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Default);

                    return new BitmapImage(logoUri, requestCachePolicy);
                }
                // Custom games have no server details, so they show a relative placeholder image
                // from the application's resources.
                return new BitmapImage(new Uri("/Resources/not_pictured.png", UriKind.Relative));
            }
        }

        [JsonIgnore]
        public int DownloadProgress
        {
            get
            {
                // Without the zero check this would divide by zero before a download reports its
                // size. For example, 250 of 1000 bytes gives 0.25 * 100 = 25, and the cast
                // truncates 99.9 to 99.
                if (GameDownload != null && GameDownload.BytesToDownload != 0)
                    return (int)((double)GameDownload.BytesDownloaded / (double)GameDownload.BytesToDownload * 100);
                return 0;
            }
        }

        [JsonIgnore]
        public long BytesDownloaded
        {
            get
            {
                if (GameDownload != null)
                    return GameDownload.BytesDownloaded;
                return 0;
            }
        }

        [JsonIgnore]
        public long BytesToDownload
        {
            get
            {
                if (GameDownload != null)
                    return GameDownload.BytesToDownload;
                return 0;
            }
        }

        [JsonIgnore]
        public string DownloadProgressText
        {
            get
            {
                // The resource format receives the readable downloaded size, the readable total
                // size and the integer percentage as arguments 0, 1 and 2.
                return string.Format(Resources.TextDownloadBytes, DirectoryHelper.GetReadableStringFromBytes(BytesDownloaded),
                    DirectoryHelper.GetReadableStringFromBytes(BytesToDownload), DownloadProgress);
            }
        }

        private GameStatus gameStatus;
        [JsonProperty]
        public GameStatus GameStatus
        {
            get { return gameStatus; }
            set
            {
                // Custom games only store the value. They raise no property notifications, reload
                // no manifest and never fire StateChanged.
                if (IsCustomGame)
                {
                    gameStatus = value;
                    return;
                }

                // The previous status is captured so that StateChanged fires only on a real
                // transition. Property notifications are raised on every assignment.
                GameStatus prevStatus = gameStatus;
                gameStatus = value;
                RaisePropertyChanged(() => GameStatus);
                // IsUpdateEnabled depends on GameStatus, so its binding is refreshed here too.
                RaisePropertyChanged(() => IsUpdateEnabled);
                if (GameStatus == GameStatus.PLAYABLE)
                {
                    // On becoming playable, the exe name and install folder are reloaded from the
                    // manifest on disk. If the manifest is missing, the null-conditional sets both
                    // to null.
                    var gameManifest = GameManifest.LoadManifestFile(Id, SettingsHelper.Instance.ContentPath);
                    ExeFileName = gameManifest?.ExePath;
                    GameDirectory = gameManifest?.InstallDir;
                }
                if (prevStatus != gameStatus)
                {
                    StateChanged(this, EventArgs.Empty);
                }
            }
        }

        private DownloadError downloadError;
        [JsonProperty]
        public DownloadError DownloadErrorType
        {
            get { return downloadError; }
            set
            {
                downloadError = value;
                RaisePropertyChanged(() => DownloadErrorType);
            }
        }

        [JsonIgnore]
        public DownloadStatus DownloadStatus
        {
            get
            {
                if (GameDownload != null)
                    return GameDownload.DownloadStatus;
                return DownloadStatus.UNDEFINED;
            }
        }

        /// <summary>
        /// Updates are offered only for installed store games while online.
        /// </summary>
        [JsonIgnore]
        public bool IsUpdateEnabled
        {
            get
            {
                if (SettingsHelper.IsInOfflineMode)
                    return false;
                if (IsCustomGame)
                    return false;
                if (GameStatus == GameStatus.PLAYABLE)
                    return true;
                return false;
            }
        }

        [JsonIgnore]
        public string DeleteContentLabel
        {
            get { return this.IsCustomGame ? Resources.MenuDeleteCustomGame : Resources.MenuDeleteLocalContent; }
        }

        [JsonIgnore]
        public bool IsStoreWebsiteEnabled
        {
            get
            {
                if (SettingsHelper.IsInOfflineMode)
                    return false;
                if (string.IsNullOrWhiteSpace(GameDetails.StoreURI))
                    return false;
                return true;
            }
        }

        [JsonIgnore]
        public bool IsGameWebsiteEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(GameDetails.WebsiteURL))
                    return false;
                return true;
            }
        }

        [JsonIgnore]
        public bool IsBusy
        {
            get
            {
                // In offline mode the stored flag is ignored: every game that is not PLAYABLE
                // reports busy, so its controls stay disabled. Setting the property still stores
                // the value for later online use.
                if (SettingsHelper.IsInOfflineMode)
                    return (GameStatus == GameStatus.PLAYABLE ? false : true);
                else
                    return isBusy;
            }
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        private bool isBusy;

        /// <summary>
        /// The collection is replaced, not cleared, on each refresh, so bindings pick it up through
        /// the ImagesList change notification.
        /// </summary>
        private ObservableCollection<ModelVM.ImageViewModel> imagesList;
        [JsonIgnore]
        public ObservableCollection<ModelVM.ImageViewModel> ImagesList
        {
            get
            {
                // The list is rebuilt lazily when the details' image count differs from the list's
                // count. For example, details that gained three images after the list was built
                // empty give 3 != 0, which triggers RefreshImages.
                if (this.gameDetails.Images != null && this.gameDetails.Images.Count != imagesList.Count)
                {
                    RefreshImages();
                }
                return imagesList;
            }
            set
            {
                imagesList = value;
                RaisePropertyChanged(() => ImagesList);
            }
        }

        [JsonIgnore]
        public double TransferRate
        {
            get { return (this.GameDownload != null ? this.GameDownload.TransferRate : 0); }
        }

        private bool nameEditing;
        [JsonIgnore]
        public bool NameEditing
        {
            get
            {
                return this.nameEditing;
            }
            set
            {
                // Only custom games can enter name editing. For store games any value is forced to
                // false, but the notification is still raised so the view resets.
                if (IsCustomGame)
                    this.nameEditing = value;
                else
                    this.nameEditing = false;
                RaisePropertyChanged(() => NameEditing);

            }
        }

        public bool IsPlayable
        {
            get
            {
                if (GameStatus == GameStatus.PLAYABLE)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The parameterless constructor passes no games manager, so GameStatus keeps its default
        /// value and the manager-dependent commands cannot be used. It serves Json.NET, which then
        /// fills the persisted members.
        /// </summary>
        public GameViewModel() : this(new LibraryGameHeaderDTO(), new LibraryGameDetailsDTO(), null)
        {
        }

        public GameViewModel(LibraryGameHeaderDTO gameHeader, GamesManager gamesManager) : this(gameHeader, new LibraryGameDetailsDTO(), gamesManager)
        {
        }

        /// <summary>
        /// Json.NET calls this after it fills the persisted members. The computed download values
        /// are announced again so that bindings read them from the restored GameDownload.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            RaisePropertyChanged(() => DownloadProgress);
            RaisePropertyChanged(() => BytesToDownload);
            RaisePropertyChanged(() => BytesDownloaded);
            RaisePropertyChanged(() => CurrentFileName);
            RaisePropertyChanged(() => DownloadProgressText);
        }

        /// <summary>
        /// The commands are created before any state is assigned, so they exist even if a later
        /// step fails.
        /// </summary>
        public GameViewModel(LibraryGameHeaderDTO gameHeader, LibraryGameDetailsDTO gameDetails, GamesManager gamesManager)
        {
            this.InstallCommand = new RelayCommand(InstallGame);
            this.PauseCommand = new RelayCommand(PauseDownload);
            this.CancelCommand = new RelayCommand(CancelDownload);
            this.RemoveFromQueueCommand = new RelayCommand(RemoveFromQueue);
            this.RemoveFromQueueAndPlayCommand = new RelayCommand(RemoveFromQueueAndPlay);
            this.PlayCommand = new RelayCommand(Play);
            this.ResumeCommand = new RelayCommand(ResumeDownload);
            this.NameKeyDownCommand = new RelayCommand<System.Windows.Input.KeyEventArgs>(NameKeyDown);
            this.MouseClickCommand = new RelayCommand<System.Windows.Input.MouseButtonEventArgs>(MouseClick);

            GameHeader = gameHeader;
            // Assigning through the property runs RefreshImages while ImagesList may still be
            // unset.
            GameDetails = gameDetails;
            NameEditing = false;

            // The status starts as UNPLAYABLE only for view models that have a manager. Because
            // the custom flag is still false at this point, the status setter also runs its
            // notification and StateChanged path.
            if (gamesManager != null)
            {
                this.gamesManager = gamesManager;
                GameStatus = GameStatus.UNPLAYABLE;
            }

            DownloadErrorType = NORRAROClient.Enums.DownloadError.NONE;

            // This replaces any list built by the GameDetails setter above, so the final
            // RefreshImages is needed to repopulate it from the details.
            ImagesList = new ObservableCollection<ModelVM.ImageViewModel>();

            RefreshImages();
        }

        /// <summary>
        /// Cancels first so the download stops writing before its folders are removed; folders are
        /// located by the install directory, the manifest by id.
        /// </summary>
        public void DeleteLocalContent()
        {
            if (GameDownload != null)
            {
                GameDownload.Cancel();
            }
            // The folder is resolved before DeleteManifest runs, because GetInstallDirectory
            // prefers the manifest's install directory. Resolving it afterwards would fall back to
            // GameDirectory or Name.
            string installDirectory = GetInstallDirectory();
            string rootContentFolderPath = Path.Combine(SettingsHelper.Instance.ContentPath, installDirectory);
            string destinationFolderPath = Path.Combine(SettingsHelper.Instance.TemporaryFilesDirectory, installDirectory);
            // Both the installed content and the partial files in the temporary directory are
            // deleted recursively, each only if it exists.
            if (Directory.Exists(rootContentFolderPath))
            {
                Directory.Delete(rootContentFolderPath, true);
            }
            if (Directory.Exists(destinationFolderPath))
            {
                Directory.Delete(destinationFolderPath, true);
            }
            GameManifest.DeleteManifest(Id, SettingsHelper.Instance.ContentPath);
            GameStatus = GameStatus.UNPLAYABLE;
            IsBusy = false;
        }

        /// <summary>
        /// Any running download is cancelled before it is replaced. The GameDownload setter then
        /// detaches its handlers, so its later events are ignored.
        /// </summary>
        public void StartDownload()
        {
            if (GameDownload != null)
            {
                GameDownload.Cancel();
            }
            GameDownload = new GameDownload(Id,
                SettingsHelper.Instance.ContentPath,
                SettingsHelper.Instance.TemporaryFilesDirectory,
                false, SelectedVersion);
            // The status becomes DOWNLOADING before Start, so listeners see the transition before
            // the first progress event arrives.
            GameStatus = GameStatus.DOWNLOADING;
            GameDownload.Start();
        }

        /// <summary>
        /// The game's folder under the content and temporary folders: its manifest's install
        /// directory while the manifest exists.
        /// </summary>
        private string GetInstallDirectory()
        {
            // The fallback order is the manifest's InstallDir, then GameDirectory, then Name. For
            // example, a game that was never installed and has no stored directory resolves to its
            // own name.
            return GameManifest.LoadManifestFile(Id, SettingsHelper.Instance.ContentPath)?.InstallDir ?? GameDirectory ?? Name;
        }

        private void RefreshImages()
        {
            // The list is left unchanged when details or images are null. This keeps the previous
            // or empty collection rather than nulling it.
            if (gameDetails != null && gameDetails.Images != null)
            {
                var list = gameDetails.Images.Select(libraryGameImageDto => new ModelVM.ImageViewModel(libraryGameImageDto)).ToList();
                ImagesList = new ObservableCollection<ModelVM.ImageViewModel>(list);
            }
        }

        /// <summary>
        /// Each event is initialised with an empty handler, so raising it without subscribers needs
        /// no null check.
        /// </summary>
        public event DownloadErrorHandler DownloadError = (a, c) => { };
        public delegate void DownloadErrorHandler(object sender, FileDownloadErrorEventArgs e);

        public event EventHandler StateChanged = (a, c) => { };
        public event EventHandler DownloadProgressed = (a, c) => { };
        public event EventHandler DownloadFinished = (a, c) => { };
        public event EventHandler DownloadFileEnqueued = (a, c) => { };
        public event EventHandler OnNameEditingFinished = (a, c) => { };


        [JsonIgnore]
        public RelayCommand PlayCommand { get; private set; }

        /// <summary>
        /// Play and PlayGameWithoutOculusCheck have the same body: both launch only a PLAYABLE game
        /// and otherwise do nothing.
        /// </summary>
        public void Play()
        {
            if (GameStatus == GameStatus.PLAYABLE)
                LaunchGame();
        }

        public void PlayGameWithoutOculusCheck()
        {
            if (GameStatus == GameStatus.PLAYABLE)
                LaunchGame();
        }

        /// <summary>
        /// The VR client is paused before either launch path. OnGameExit unpauses it, either
        /// through the control server's callback or through the process Exited handlers below.
        /// </summary>
        private void LaunchGame()
        {
            // OnGameExit unpauses the VR mode app again.
            VRCommunicationManager.Instance.PauseVRClient();
            //Route game launch through VRidge if required
            if (VridgeControlServer.LastActiveServerInstance.IsVridgeOnline)
            {
                // On the control server path, store games pass their name and the exe under the
                // content folder, while custom games pass their stored exe path and no name.
                string gameName = null;
                string exePath = null;
                if (!IsCustomGame) { gameName = this.Name; }
                if (IsCustomGame) { exePath = ExeFileName; }
                else { exePath = Path.Combine(Path.Combine(SettingsHelper.Instance.ContentPath, this.GameDirectory), this.ExeFileName); }
                VridgeControlServer.LastActiveServerInstance.StartGameWithVridge(exePath, OnGameExit, gameName);
                Logger.Debug($"Redirecting game launch to VRidge: {exePath}");
            }
            else
            {
                // Monitoring is stopped for the direct launch path, and OnGameExit starts it again
                // when the game ends.
                OculusHelper.Instance.StopMonitoring();
                if (IsCustomGame)
                {
                    try
                    {
                        // For custom games, ExeFileName holds the full path the user chose, so it
                        // is started as is, with no working directory or arguments.
                        var startInfo = new ProcessStartInfo(ExeFileName);
                        var customGameProcess = new Process();
                        customGameProcess.StartInfo = startInfo;
                        // EnableRaisingEvents must be true before Start, or Exited never fires and
                        // the VR client stays paused.
                        customGameProcess.EnableRaisingEvents = true;
                        customGameProcess.Exited += (sender, args) =>
                        {
                            // A process that exits within one second is treated as a launcher
                            // stub. If its name contains the marker, the real game is found by the
                            // part of the name before the marker. For example, an ExeFileName of
                            // Demo followed by the marker gives the process name Demo. Without the
                            // marker, nothing is watched and OnGameExit is not called.
                            if (customGameProcess.ExitTime - customGameProcess.StartTime < new TimeSpan(0, 0, 1))
                            {
                                var indexOfDtr = ExeFileName.IndexOf("_DirectToRift", StringComparison.Ordinal);
                                if (indexOfDtr == -1)
                                    return;
                                var game = Process.GetProcessesByName(ExeFileName.Remove(indexOfDtr)).FirstOrDefault();
                                if (game != null)
                                {
                                    game.EnableRaisingEvents = true;
                                    game.Exited += ProcessHandleOnExited;
                                }
                            }
                            else
                            {
                                ProcessHandleOnExited(sender, args);
                            }
                        };

                        customGameProcess.Start();
                    }
                    catch (Exception exception)
                    {
                        // A bad custom path is logged and reported in a message box.
                        Logger.Error("Something wrong with custom ExePath");
                        Logger.Error(exception.ToString());
                        MessageBox.Show(Resources.ErrorWrongCustomExePath);
                    }
                }
                else
                {
                    GAHelper.Instance.PlayGameEvent(this.Name);
                    try
                    {

                        Process gameProcess;
                        // Store games run from their install folder under the content path, with
                        // that folder as the working directory.
                        var exePath = Path.Combine(SettingsHelper.Instance.ContentPath, GameDirectory, ExeFileName);
                        var workingDirectory = Path.Combine(SettingsHelper.Instance.ContentPath, GameDirectory);
                        // The manifest supplies the wrapper type, the wrapper configuration and
                        // the launch arguments.
                        var manifest = GameManifest.LoadManifestFile(Id, SettingsHelper.Instance.ContentPath);
                        // A nonzero wrapper type selects the wrapped launch. The wrapper's JSON
                        // configuration is deserialized, pointed at the resolved exe, and the
                        // wrapper returns the process to watch.
                        if (manifest?.WrapperType != null && manifest.WrapperType != 0)
                        {
                            CyvoVexWrapperConfig cyvovex_config = Newtonsoft.Json.JsonConvert.DeserializeObject<CyvoVexWrapperConfig>(manifest.WrapperConfigJson);
                            cyvovex_config.ExeToRun = exePath;
                            var cyvovex = new CyvoVexWrapper(cyvovex_config);
                            gameProcess = cyvovex.Launch(manifest.LaunchArgs);
                        }
                        else //Fallback to standard process launch
                        {
                            // The plain launch passes the manifest's arguments only when they are
                            // not blank.
                            ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
                            if (!string.IsNullOrWhiteSpace(manifest.LaunchArgs))
                                startInfo.Arguments = manifest.LaunchArgs;
                            startInfo.WorkingDirectory = workingDirectory;

                            gameProcess = new Process();
                            gameProcess.StartInfo = startInfo;
                            gameProcess.EnableRaisingEvents = true;
                        }


                        // This handler repeats the custom-game stub rule. The 200 ms sleep gives
                        // the real game time to appear before the process-name lookup, and the
                        // found game is also brought to the front.
                        gameProcess.Exited += (sender, args) =>
                        {
                            if (gameProcess.ExitTime - gameProcess.StartTime < new TimeSpan(0, 0, 1))
                            {
                                // HACK: This generally only happens on DTR games that exit immediately.
                                // This delay for creating the newly launched process search gives
                                // the game some time to open itself so the below made process is found, stops nothing for awhile
                                var indexOfDtr = ExeFileName.IndexOf("_DirectToRift", StringComparison.Ordinal);
                                if (indexOfDtr == -1)
                                    return;
                                System.Threading.Thread.Sleep(200);
                                var game = Process.GetProcessesByName(ExeFileName.Remove(indexOfDtr)).FirstOrDefault();
                                if (game != null)
                                {
                                    game.EnableRaisingEvents = true;
                                    game.Exited += ProcessHandleOnExited;
                                    ProcessFocusHelper.BringToFront(game);
                                }
                            }
                            else
                            {
                                ProcessHandleOnExited(sender, args);
                            }
                        };
                        // The Exited handler is attached before Start, so a process that ends
                        // immediately is still observed.
                        gameProcess.Start();

                        // The focus change runs on a worker thread after a 500 ms delay, so the
                        // launching thread is not blocked while the game starts.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            // HACK: This delay for focus gives VrEssence a chance to run a loop and render black frames to the headset,
                            // before any frames are recieved from the headset. In the case of some DTR games,
                            // the child exe isn't done loading when this code is ran so it seems like the game is active
                            // and so VrEssence doesn't render any black frames. Then when game opens and tries
                            // rendering frames, they don't send, and result in the headset stuttering back and forth.
                            // A delay for loops to run would fix this better but would require VrEssence processes to be on seperate threads
                            System.Threading.Thread.Sleep(500);
                            ProcessFocusHelper.BringToFront(gameProcess);
                        });
                    }
                    catch (Exception exception)
                    {
                        // For store games, a launch failure unpauses the VR client here, because
                        // no Exited handler will ever run to do it.
                        Logger.Error("Something wrong with game ExePath");
                        Logger.Error(exception.ToString());
                        MessageBox.Show(Resources.ErrorWrongExePath);
                        VRCommunicationManager.Instance.UnpauseVRClient();
                    }
                }
            }
        }


        /// <summary>
        /// The process Exited events and the control server callback both end in OnGameExit.
        /// </summary>
        private void ProcessHandleOnExited(object sender, EventArgs eventArgs)
        {
            OnGameExit();
        }

        /// <summary>
        /// This reverses the two steps taken before a direct launch: monitoring restarts and the VR
        /// client resumes.
        /// </summary>
        private void OnGameExit()
        {
            OculusHelper.Instance.StartMonitoring();
            VRCommunicationManager.Instance.UnpauseVRClient();
        }

        [JsonIgnore]
        public RelayCommand PauseCommand { get; private set; }

        public void PauseDownload()
        {
            // Pausing only applies while the game is downloading. IsBusy stays true until the
            // OnPaused handler clears it.
            if (GameStatus != GameStatus.DOWNLOADING)
                return;
            if (GameDownload != null)
            {
                IsBusy = true;
                GameDownload.Pause();
            }
        }

        [JsonIgnore]
        public RelayCommand CancelCommand { get; private set; }

        public void CancelDownload()
        {
            if (GameDownload != null)
            {
                GameDownload.Cancel();
            }
            // If this game was the manager's active download, the slot is cleared and the next
            // queued item starts.
            if (this.gamesManager.CurrentDownload == this)
            {
                this.gamesManager.CurrentDownload = null;
                this.gamesManager.DownloadNextItem();
            }
            // An installed game stays PLAYABLE when its update is cancelled. Anything else drops
            // back to UNPLAYABLE.
            if (GameStatus != GameStatus.PLAYABLE)
            {
                GameStatus = GameStatus.UNPLAYABLE;
            }
            IsBusy = false;
        }

        [JsonIgnore]
        public RelayCommand RemoveFromQueueCommand { get; private set; }

        public void RemoveFromQueue()
        {
            // The manager's state is saved only when this game was actually in the queue.
            if (this.gamesManager.DownloadsList.Contains(this))
            {
                this.gamesManager.DownloadsList.Remove(this);
                this.gamesManager.SaveGamesManager();
            }
            // As with cancelling, an installed game keeps PLAYABLE and anything else becomes
            // UNPLAYABLE.
            if (GameStatus != GameStatus.PLAYABLE)
            {
                GameStatus = GameStatus.UNPLAYABLE;
            }
            IsBusy = false;
        }

        [JsonIgnore]
        public RelayCommand RemoveFromQueueAndPlayCommand { get; private set; }

        /// <summary>
        /// The queue entry is removed first. Play then launches only if the game is already
        /// PLAYABLE.
        /// </summary>
        public void RemoveFromQueueAndPlay()
        {
            this.RemoveFromQueue();
            this.Play();
        }

        [JsonIgnore]
        public RelayCommand InstallCommand { get; private set; }

        public void InstallGame()
        {

            // IsBusy is set before the manager is called. The progress, paused, finished and error
            // handlers clear it later.
            this.IsBusy = true;
            this.gamesManager.DownloadGame(this, false);

            GAHelper.Instance.InstallGameEvent(this.Name);

        }

        [JsonIgnore]
        public RelayCommand<KeyEventArgs> NameKeyDownCommand { get; private set; }
        private void NameKeyDown(KeyEventArgs eventArgs)
        {
            // Only the Return key ends editing. It leaves edit mode first and then raises
            // OnNameEditingFinished so listeners can handle the new name.
            if (eventArgs.Key == Key.Return)
            {
                this.NameEditing = false;
                this.OnNameEditingFinished(this, EventArgs.Empty);
            }


        }

        public RelayCommand<MouseButtonEventArgs> MouseClickCommand { get; private set; }
        private void MouseClick(MouseButtonEventArgs args)
        {

            // A ClickCount of two or more is treated as a double-click, which plays the game only
            // when it is PLAYABLE.
            if (args.ClickCount >= 2)
            {

                if (this.GameStatus == GameStatus.PLAYABLE)
                {
                    this.Play();
                }
            }

        }

        [JsonIgnore]
        public RelayCommand ResumeCommand { get; private set; }

        public void ResumeDownload()
        {
            // Resuming needs an existing download that reports itself paused. IsBusy stays true
            // until progress events clear it.
            if (GameDownload != null && GameDownload.IsPaused)
            {
                IsBusy = true;
                GameDownload.Resume();
            }
        }


        #region ThreadRelatedEvents

        /// <summary>
        /// Cancellation needs no work here, because the callers that cancel already set the status
        /// themselves.
        /// </summary>
        private void gameDownload_OnCanceled(object sender, EventArgs e)
        {
        }

        private void gameDownload_OnProgress(object sender, EventArgs e)
        {
            IsBusy = false;
            // Setting DOWNLOADING on every tick is cheap after the first one, because StateChanged
            // fires only on a real change, for example the first tick after a resume from PAUSED.
            GameStatus = GameStatus.DOWNLOADING;
            // Every derived download property is announced again, since each is computed from
            // GameDownload on read.
            RaisePropertyChanged(() => DownloadProgress);
            RaisePropertyChanged(() => BytesToDownload);
            RaisePropertyChanged(() => BytesDownloaded);
            RaisePropertyChanged(() => TransferRate);
            RaisePropertyChanged(() => CurrentFileName);
            RaisePropertyChanged(() => DownloadProgressText);
            DownloadProgressed(this, EventArgs.Empty);
        }

        private void gameDownload_OnPaused(object sender, EventArgs e)
        {
            IsBusy = false;
            GameStatus = GameStatus.PAUSED;
        }

        private void gameDownload_OnFinished(object sender, EventArgs e)
        {
            DownloadErrorType = NORRAROClient.Enums.DownloadError.NONE;
            // The final status comes from the sender. If the sender is not a GameDownload, or its
            // status is not DONE, the game becomes UNPLAYABLE.
            var download = sender as GameDownload;
            IsBusy = false;
            if (download != null && download.DownloadStatus == DownloadStatus.DONE)
            {
                GameStatus = GameStatus.PLAYABLE;
            }
            else
            {
                GameStatus = GameStatus.UNPLAYABLE;
            }
            // DownloadFinished is raised after the status is updated, so listeners see the final
            // GameStatus.
            DownloadFinished(this, EventArgs.Empty);
        }

        private void gameDownload_OnError(object sender, FileDownloadErrorEventArgs e)
        {
            DownloadErrorType = e.Error;
            // The folder is resolved before the manifest may be deleted below, for the same reason
            // as in DeleteLocalContent.
            string installDirectory = GetInstallDirectory();
            // A corrupt-key or server error that changed no files leaves the existing install
            // intact, so the game stays playable and keeps its manifest. Any other error marks it
            // unplayable and deletes the manifest.
            if ((DownloadStatus == NORRAROClient.Enums.DownloadStatus.CORRUPT_KEY || DownloadStatus == NORRAROClient.Enums.DownloadStatus.SERVER_ERROR)
                && GameDownload.FilesChanged == false) //Revert to playable game
            {
                GameStatus = GameStatus.PLAYABLE;
            }
            else
            {
                GameStatus = GameStatus.UNPLAYABLE;

                GameManifest.DeleteManifest(Id, SettingsHelper.Instance.ContentPath);
            }
            IsBusy = false;
            // The temporary folder for this game is removed whatever the error was.
            string destinationFolderPath = Path.Combine(SettingsHelper.Instance.TemporaryFilesDirectory, installDirectory);
            if (Directory.Exists(destinationFolderPath))
            {
                Directory.Delete(destinationFolderPath, true);
            }

            // The error is forwarded only after status and cleanup are done, so listeners see the
            // final state.
            DownloadError(this, e);
        }

        /// <summary>
        /// DownloadStatus is read from the current GameDownload, so only a notification is needed
        /// here.
        /// </summary>
        private void gameDownload_DownloadStatusChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => DownloadStatus);
        }

        /// <summary>
        /// The queued-file event is forwarded with this view model as the sender.
        /// </summary>
        private void gameDownload_FileEnqueued(object sender, EventArgs e)
        {
            DownloadFileEnqueued(this, EventArgs.Empty);
        }

        #endregion
    }
}
