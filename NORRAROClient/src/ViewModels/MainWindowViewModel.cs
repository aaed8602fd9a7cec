/*
 * Drives the launcher's main window. It tracks the shown tab, the filtered and selected library
 * game, that game's ratings and versions, and the headset status, and exposes them as bindable
 * properties and relay commands. The constructor wires things in a fixed order: user config, the
 * locally saved game list, a background login, the commands, a server sync of the library, API
 * client events, the vote timer, queued and live interprocess messages, then headset monitoring.
 * Library data flows from GetGamesHeaders into GamesManager, then per game through GetGameDetails,
 * and back to the view through RaiseChangesForDetailsGUI. Ratings wait in a five-second window
 * before SendVote sends them, and messages from other processes reach ProcessMessage, which
 * selects, installs, launches or opens games.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Ookii.Dialogs.Wpf;
using Transitionals;
using Transitionals.Transitions;
using NORRARO.ClientCommunication;
using NORRARO.Shared.Config;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO.Requests.Auth;
using NORRARO.WebAPI.Contracts.DTO.Responses.Library;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRARO.WebAPI.Proxy.Exceptions;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.Publisher.Views;
using NORRAROClient.Utilities;
using NORRAROClient.ViewModels.ModelVM;
using NORRAROClient.Views;
using NORRAROClient.Views.ControlTemplates;
using NORRAROClient.Views.Vridge;
using NORRAROClient.VRModeCommunication;
using MessageType = NORRARO.ClientCommunication.MessageType;

namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// View model behind MainWindow. Most properties raise change notifications through
    /// RaisePropertyChanged. Several computed ones have no backing field: FilteredGamesList,
    /// GameRating, UserRating, Versions and SelectedVersion. The view sees their new values only
    /// when another member raises them explicitly.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Window passed to the constructor. It owns the version dialog and the news window, and
        /// its dispatcher is used when work must run on the UI thread.
        /// </summary>
        public readonly MainWindow MainWindow;

        private Transition slidesTransition;
        private UserControl vridgeCurrentContent;
        private string nameFilterString;
        private bool isErrorVisible;
        private bool isSearchVisible;
        private string errorMessage;
        private int currentTab;
        private bool areVRidgeBottomElementsVisible;
        private bool areBottomElementsVisible;
        private string browserWebsiteUrl;
        private bool isStoreButtonChecked;
        private bool isVridgeButtonChecked;
        private bool isLibraryButtonChecked;
        private bool isDialogOpen;
        private string warningMessage;
        private string warningHeader;
        private bool isWarningVisible;
        private SolidColorBrush mainBackground;
        /// <summary>
        /// True while a rating waits in the five-second window before SendVote runs. The timer tick
        /// clears it, and so does rating a different game.
        /// </summary>
        private bool sendVoteDelayActive;
        /// <summary>
        /// Created in the constructor with a 5 second interval. Each tick stops the timer, so it
        /// fires once per Start.
        /// </summary>
        private DispatcherTimer sendVoteDelayTimer;
        /// <summary>
        /// Game whose rating is pending. SendVote reads this instead of SelectedGame, so the vote
        /// goes to the game that was rated.
        /// </summary>
        private GameViewModel votedGame;
        private SocialMediaPopupViewModel socialMediaPopup;
        private GameViewModel selectedGame;
        /// <summary>
        /// Backing field for GamesManager. The constructor sets it through GetUserLocalData before
        /// any member that reads the game list runs.
        /// </summary>
        private GamesManager gamesManager;
        private BitmapImage cachedAvatar;
        private string hmdState;
        private string hmdStateDescription;
        private bool isVRModeActive;
        /// <summary>
        /// Same object as OculusHelper.Instance, assigned in the constructor. Its events drive
        /// HMDState, HMDStateDescription and the warning properties.
        /// </summary>
        private OculusHelper HMDHelper;

        /// <summary>
        /// Built anew on each read from GamesManager.GamesList. It keeps games whose name contains
        /// the filter, ignoring case, sorted by name. For example, the filter "ra" keeps "Rally"
        /// and "Tetra" but not "Golf". Because each read returns a new collection, the view only
        /// sees changes when FilteredGamesList is raised.
        /// </summary>
        public ObservableCollection<GameViewModel> FilteredGamesList
        {
            get
            {
                // A null filter is replaced by an empty string in the field. Every name contains
                // the empty string, so all games match.
                if (NameFilterString == null)
                {
                    nameFilterString = string.Empty;
                }
                return
                    new ObservableCollection<GameViewModel>(
                        from q in GamesManager.GamesList
                        where q.Name.ToUpper().Contains(NameFilterString.ToUpper())
                        orderby q.Name
                        select q);
            }
        }
        public Transition SlidesTransition
        {
            get
            {
                return slidesTransition;
            }
            set
            {
                slidesTransition = value;
                RaisePropertyChanged(() => SlidesTransition);
            }
        }
        /// <summary>
        /// Fixed 200 ms length shared by both slide directions.
        /// </summary>
        public Duration SlideDuration
        {
            get
            {
                return new Duration(TimeSpan.FromMilliseconds(200));
            }
        }

        /// <summary>
        /// Replaces SlidesTransition with a new slide. LEFT starts from offset (-1, 0) and RIGHT
        /// from (1, 0), and both end at (0, 0). Any other direction leaves the current transition
        /// in place.
        /// </summary>
        public void ChangeSlidesTranslationDirection(TranslationDirection direction)
        {
            if (direction == TranslationDirection.LEFT)
            {
                SlidesTransition = new TranslateTransition
                {
                    StartPoint = new Point(-1, 0),
                    EndPoint = new Point(0, 0),
                    Duration = SlideDuration
                };
            }
            if (direction == TranslationDirection.RIGHT)
            {
                SlidesTransition = new TranslateTransition
                {
                    StartPoint = new Point(1, 0),
                    EndPoint = new Point(0, 0),
                    Duration = SlideDuration
                };
            }
        }

        /// <summary>
        /// Created on first read as a Vridge2 view whose data context is a VridgeVM holding this
        /// view model. Later reads return the same instance until the setter replaces it.
        /// </summary>
        public UserControl VridgeCurrentContent
        {
            get
            {
                if (vridgeCurrentContent == null)
                {
                    vridgeCurrentContent = new Vridge2 { DataContext = new VridgeVM(this) };
                }
                return vridgeCurrentContent;
            }
            set
            {
                vridgeCurrentContent = value;
                RaisePropertyChanged(() => VridgeCurrentContent);
            }
        }

        public string NameFilterString
        {
            get
            {
                return nameFilterString;
            }
            // The value is stored first because FilteredGamesList reads it. Nothing else happens
            // while the library is empty. When the filter matches nothing, the error text is shown
            // and the setter returns before FilteredGamesList is raised, so the list on screen is
            // not refreshed. Otherwise the list is refreshed and its first game becomes
            // SelectedGame, which also starts a details fetch for it.
            set
            {
                nameFilterString = value;
                if (GamesManager.GamesCount != 0)
                {
                    if (FilteredGamesList.Count() == 0)
                    {
                        IsErrorVisible = true;
                        ErrorMessage = Properties.Resources.ErrorFilterNoResults;
                        return;
                    }
                    IsErrorVisible = false;
                    RaisePropertyChanged(() => FilteredGamesList);
                    SelectedGame = FilteredGamesList.FirstOrDefault();
                }
            }
        }

        public bool IsErrorVisible
        {
            get
            {
                return isErrorVisible;
            }
            set
            {
                isErrorVisible = value;
                RaisePropertyChanged(() => IsErrorVisible);
            }
        }

        public bool IsSearchVisible
        {
            get
            {
                return isSearchVisible;
            }
            set
            {
                isSearchVisible = value;
                RaisePropertyChanged(() => IsSearchVisible);
            }
        }

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set
            {
                errorMessage = value;
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        public int CurrentTab
        {
            get
            {
                return currentTab;
            }
            set
            {
                currentTab = value;
                RaisePropertyChanged(() => CurrentTab);
            }
        }

        public bool AreVRidgeBottomElementsVisible
        {
            get
            {
                return areVRidgeBottomElementsVisible;
            }
            set
            {
                areVRidgeBottomElementsVisible = value;
                RaisePropertyChanged(() => AreVRidgeBottomElementsVisible);
            }
        }

        public bool AreBottomElementsVisible
        {
            get
            {
                return areBottomElementsVisible;
            }
            set
            {
                areBottomElementsVisible = value;
                RaisePropertyChanged(() => AreBottomElementsVisible);
            }
        }

        public string BrowserWebsiteURL
        {
            get
            {
                return browserWebsiteUrl;
            }
            set
            {
                browserWebsiteUrl = value;
                RaisePropertyChanged(() => BrowserWebsiteURL);
            }
        }

        public bool IsStoreButtonChecked
        {
            get
            {
                return isStoreButtonChecked;
            }
            set
            {
                isStoreButtonChecked = value;
                RaisePropertyChanged(() => IsStoreButtonChecked);
            }
        }

        public bool IsVridgeButtonChecked
        {
            get
            {
                return isVridgeButtonChecked;
            }
            set
            {
                isVridgeButtonChecked = value;
                RaisePropertyChanged(() => IsVridgeButtonChecked);
            }
        }

        public bool IsDialogOpen
        {
            get
            {
                return isDialogOpen;
            }
            set
            {
                isDialogOpen = value;
                RaisePropertyChanged(() => IsDialogOpen);
            }
        }

        public bool IsLibraryButtonChecked
        {
            get
            {
                return isLibraryButtonChecked;
            }
            set
            {
                isLibraryButtonChecked = value;
                RaisePropertyChanged(() => IsLibraryButtonChecked);
            }
        }

        public string WarningMessage
        {
            get
            {
                return warningMessage;
            }
            private set
            {
                warningMessage = value;
                RaisePropertyChanged(() => WarningMessage);
            }
        }

        public string WarningHeader
        {
            get
            {
                return warningHeader;
            }
            private set
            {
                warningHeader = value;
                RaisePropertyChanged(() => WarningHeader);
            }
        }

        public bool IsWarningVisible
        {
            get
            {
                return isWarningVisible;
            }
            private set
            {
                isWarningVisible = value;
                RaisePropertyChanged(() => IsWarningVisible);
            }
        }

        /// <summary>
        /// True only on the library tab (CurrentTab 1) while online. It raises no notification of
        /// its own, so GoToView raises it after each change of CurrentTab.
        /// </summary>
        public bool IsBrowserArrowActive
        {
            get
            {
                return CurrentTab == 1 && !SettingsHelper.IsInOfflineMode;
            }
        }

        /// <summary>
        /// Defaults to a white brush on first read.
        /// </summary>
        public SolidColorBrush MainBackground
        {
            get
            {
                if (mainBackground == null)
                {
                    mainBackground = new SolidColorBrush(Colors.White);
                }
                return mainBackground;
            }
            set
            {
                mainBackground = value;
                RaisePropertyChanged(() => MainBackground);
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, and -1 when the selected game has no votes, a null
        /// vote count or no average. Otherwise it returns the average rounded to a whole number.
        /// Math.Round sends halves to the even neighbour: 3.6 gives 4, 3.5 gives 4 and 2.5 gives 2.
        /// </summary>
        public int GameRating
        {
            get
            {
                if (SelectedGame != null)
                {
                    if (SelectedGame.GameDetails.VoteCount == 0 || !SelectedGame.GameDetails.VoteCount.HasValue || !SelectedGame.GameDetails.AverageRating.HasValue)
                    {
                        return -1;
                    }
                    return (int)Math.Round((float)SelectedGame.GameDetails.AverageRating.Value);
                }
                return 0;
            }
        }

        /// <summary>
        /// The getter returns the user's own vote, or 0 when there is no vote or no selection.
        /// </summary>
        public int UserRating
        {
            get
            {
                if (SelectedGame != null)
                {
                    if (SelectedGame.GameDetails.MyVote.HasValue)
                    {
                        return SelectedGame.GameDetails.MyVote.Value;
                    }
                    return 0;
                }
                return 0;
            }
            // The vote is stored on the game at once, but sending is delayed. Trace: rating game A
            // starts the timer with votedGame A. Rating A again within 5 s only updates MyVote,
            // and the tick sends the latest value. Rating game B before the tick starts SendVote
            // for A immediately and restarts the timer for B. With no selection the value is
            // dropped.
            set
            {
                if (SelectedGame != null)
                {
                    SelectedGame.GameDetails.MyVote = value;
                    // A vote still waiting for another game is sent now, so the window starts
                    // again for this one.
                    if (sendVoteDelayActive && votedGame != SelectedGame)
                    {
                        sendVoteDelayTimer.Stop();
                        sendVoteDelayActive = false;
                        SendVote();
                    }
                    // The window starts only if none is running, so repeated ratings of the same
                    // game do not push the send further back.
                    if (!sendVoteDelayActive)
                    {
                        sendVoteDelayActive = true;
                        votedGame = SelectedGame;
                        sendVoteDelayTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        public SocialMediaPopupViewModel SocialMediaPopup
        {
            get
            {
                if (socialMediaPopup == null)
                {
                    socialMediaPopup = new SocialMediaPopupViewModel();
                }
                return socialMediaPopup;
            }
        }

        /// <summary>
        /// The version picker stays hidden unless a game is selected and its details allow managing
        /// versions.
        /// </summary>
        public Visibility IsVersionPickerVisible
        {
            get
            {
                if (SelectedGame == null)
                {
                    return Visibility.Hidden;
                }
                if (!SelectedGame.GameDetails.CanManageVersions)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads the headset helper directly. Visible while a headset is connected and
        /// IsVridgeOnline is false. HMDOnStatusChanged raises it on each status change.
        /// </summary>
        public bool IsVRModeVisible
        {
            get { return OculusHelper.Instance.IsOculusConnected && !OculusHelper.Instance.IsVridgeOnline; }
        }

        /// <summary>
        /// A new list on each read, always starting with GameViewModel.PublicVersionToken. When
        /// details are loaded, the server's version names follow. For example, server versions [a,
        /// b] give [token, a, b].
        /// </summary>
        public List<string> Versions
        {
            get
            {
                List<string> versions = new List<string> { GameViewModel.PublicVersionToken };
                if (SelectedGame != null && SelectedGame.GameDetails != null && SelectedGame.GameDetails.Versions != null)
                {
                    versions.AddRange(SelectedGame.GameDetails.Versions);
                }
                return versions;
            }
        }

        /// <summary>
        /// Falls back to the public token when there is no selection, no details, no right to
        /// manage versions or no stored choice.
        /// </summary>
        public string SelectedVersion
        {
            get
            {
                if (SelectedGame != null && SelectedGame.GameDetails != null && SelectedGame.GameDetails.CanManageVersions && SelectedGame.SelectedVersion != null)
                {
                    return SelectedGame.SelectedVersion;
                }
                return GameViewModel.PublicVersionToken;
            }
            // Needs a selection with version rights and a non-null value, then asks the user to
            // confirm. On OK the choice is stored and saved, any running download is cancelled,
            // local files are deleted and the game is queued to download again. Switching versions
            // therefore means a full reinstall.
            set
            {
                if (SelectedGame != null && SelectedGame.GameDetails.CanManageVersions && value != null)
                {
                    using (TaskDialog dialog = new TaskDialog())
                    {
                        dialog.WindowTitle = Properties.Resources.ChangeVersionTitle;
                        dialog.MainInstruction = Properties.Resources.ChangeVersionInstruction;
                        dialog.Content = string.Format(Properties.Resources.ChangeVersionContent);
                        TaskDialogButton okButton = new TaskDialogButton(ButtonType.Ok);
                        TaskDialogButton cancelButton = new TaskDialogButton(ButtonType.Cancel);
                        dialog.Buttons.Add(okButton);
                        dialog.Buttons.Add(cancelButton);
                        if (dialog.ShowDialog(MainWindow) == okButton)
                        {
                            SelectedGame.SelectedVersion = value;
                            GamesManager.SaveGamesManager();
                            SelectedGame.CancelDownload();
                            SelectedGame.DeleteLocalContent();
                            GamesManager.DownloadGame(SelectedGame, true);
                            return;
                        }
                        // On cancel nothing is stored. The notification is raised later on the
                        // dispatcher, after the binding has finished writing the rejected value,
                        // so the picker reads back the unchanged SelectedVersion.
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            RaisePropertyChanged(() => SelectedVersion);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Reading it while empty calls SelectFirstGame, which assigns through the setter. A read
        /// can therefore start a details fetch and raise change notifications. It can still return
        /// null when the library is empty or the filter matches nothing.
        /// </summary>
        public GameViewModel SelectedGame
        {
            get
            {
                if (selectedGame == null)
                {
                    SelectFirstGame();
                }
                return selectedGame;
            }
            // Details are fetched without awaiting, and GetGameDetails raises the details again
            // when its fetch ends for the game still selected. RaiseChangesForDetailsGUI runs now,
            // so the view shows whatever details are already cached.
            set
            {
                selectedGame = value;
                if (value != null)
                {
                    GetGameDetails(selectedGame);
                }
                RaiseChangesForDetailsGUI();
            }
        }

        /// <summary>
        /// Game whose name is being edited. RenameCustomGame sets it and GameSelectionChanged
        /// clears it.
        /// </summary>
        private GameViewModel EditedGame { get; set; }

        public GamesManager GamesManager
        {
            get
            {
                return gamesManager;
            }
            set
            {
                gamesManager = value;
                RaisePropertyChanged(() => GamesManager);
            }
        }

        public BitmapImage CachedAvatar
        {
            get
            {
                return cachedAvatar;
            }
            set
            {
                cachedAvatar = value;
                RaisePropertyChanged(() => CachedAvatar);
            }
        }

        /// <summary>
        /// Read from the logged-in user on every access, with no change notification.
        /// </summary>
        public string UserName
        {
            get { return LoggedUserHelper.Instance.LoggedUser.Nickname; }
        }

        /// <summary>
        /// Reads the static setting on each access. UpdateGame and GetGameDetails check it before
        /// going to the server.
        /// </summary>
        public bool IsInOfflineMode
        {
            get { return SettingsHelper.IsInOfflineMode; }
        }

        public string HMDState
        {
            get
            {
                return hmdState;
            }
            private set
            {
                hmdState = value;
                RaisePropertyChanged(() => HMDState);
            }
        }

        public string HMDStateDescription
        {
            get
            {
                return hmdStateDescription;
            }
            private set
            {
                hmdStateDescription = value;
                RaisePropertyChanged(() => HMDStateDescription);
            }
        }

        /// <summary>
        /// This and HasVridge are raised again whenever the logged-in user reports a premium status
        /// update, through the handler subscribed in the constructor.
        /// </summary>
        public bool ArePremiumServicesLoaded
        {
            get { return LoggedUserHelper.Instance.LoggedUser.ArePremiumServicesLoaded; }
        }

        public bool HasVridge
        {
            get { return LoggedUserHelper.Instance.LoggedUser.IsPremiumServiceAvailable(PremiumServiceType.VRidge); }
        }

        /// <summary>
        /// Attempts left for credential login in DoTokenLogin. Each failure lowers it and nothing
        /// resets it, so the five attempts are shared by every call on this instance.
        /// </summary>
        private int loginRetryCount = 5;
        /// <summary>
        /// The order of steps matters. The user config is keyed by the user's email. GamesManager
        /// must be loaded before anything reads the game list. The commands and GamesManager must
        /// exist before queued interprocess messages are processed, because processing can select,
        /// install and launch games.
        /// </summary>
        public MainWindowViewModel(MainWindow mainWindow)
        {
            MainWindow = mainWindow;

            // Load user config
            string configPath = Path.Combine(SettingsHelper.Instance.ConfigDirectory, LoggedUserHelper.Instance.LoggedUser.Email);
            LoggedUserHelper.Instance.LoadUserConfig(configPath);

            // The first-launch flag is cleared and saved at once, so it reads true only during the
            // first construction for this user.
            if (LoggedUserHelper.Instance.UserConfig.IsFirstLaunch)
            {
                LoggedUserHelper.Instance.UserConfig.IsFirstLaunch = false;
                LoggedUserHelper.Instance.SaveUserConfig(configPath);
            }
            // Starts on the VRIDGE tab, CurrentTab 0.
            GoToView(WindowViews.VRIDGE);

            // Sets GamesManager from the saved games.conf, or from GamesManager.Instance when
            // there is no saved file.
            GetUserLocalData();

#pragma warning disable 4014
            // Login runs on the thread pool and is not awaited. The constructor goes on while
            // DoTokenLogin may spend up to about 20 seconds waiting between retries.
            Task.Run(() =>
#pragma warning restore 4014
            {
                return DoTokenLogin();
            });

            VridgeCommand = new RelayCommand(() =>
            {
                GoToVridge();
            });

            LibraryCommand = new RelayCommand(GoToLibrary);

            DownloadsCommand = new RelayCommand(GoToDownloads);

            GoToGameStoreSiteCommand = new RelayCommand(GoToGameStoreSite);
            GoToGameSiteCommand = new RelayCommand(GoToGameSite);

            UpdateCommand = new RelayCommand(UpdateGame);

            RepairCommand = new RelayCommand(RepairGame);
            ConfirmRepairDialogCommand = new RelayCommand(ConfirmRepair);
            ConfirmDeleteDialogCommand = new RelayCommand(ConfirmDelete);
            CancelDialogCommand = new RelayCommand(CancelDialog);

            // The window parameter is forwarded, but RefreshGame does not use it.
            RefreshCommand = new RelayCommand<Window>((Window param) =>
            {
                RefreshGame(param);
            });

            SettingsCommand = new RelayCommand(OpenSettings);

            FeedbackCommand = new RelayCommand(Feedback);

            DeleteLocalContentCommand = new RelayCommand<Window>(DeleteGame);

            // The command parameter is ignored; the window captured from the constructor is always
            // used.
            LogoutCommand = new RelayCommand<Window>((Window param) =>
            {
                Logout(mainWindow);
            });

            AddCustomGameCommand = new RelayCommand<Window>((Window param) =>
            {
                AddCustomGame(param);
            });

            OpenVRidgeInstructionsCommand = new RelayCommand(OpenVRidgeInstructions);

            FacebookButtonCommand = new RelayCommand(OpenFacebook);
            TwitterButtonCommand = new RelayCommand(OpenTwitter);
            YoutubeButtonCommand = new RelayCommand(OpenYoutube);
            RedditButtonCommand = new RelayCommand(OpenReddit);
            BlogButtonCommand = new RelayCommand(OpenBlog);

            // canExecuteVR always returns true, so the command is always enabled.
            VRModeCommand = new RelayCommand(VRMode, canExecuteVR);

            RenameCustomGameCommand = new RelayCommand(RenameCustomGame);
            GameSelectionChangedCommand = new RelayCommand(GameSelectionChanged);

            // Online, the library is synced from the server, and a failure is only logged by the
            // continuation. Offline, the first local game is selected right away.
            if (!SettingsHelper.IsInOfflineMode)
            {
                GetGamesHeaders().ContinueWith(t => Logger.Error("Could not sync the library.", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                SelectFirstGame();
            }

            // Events of the shared API client. A logout restarts the client, an update requirement
            // starts the updater, and a refreshed token is written to settings and saved.
            APIClientHelper.Instance.Client.LoggedOut += (object sender, EventArgs args) =>
            {
                Logout(mainWindow);
            };

            APIClientHelper.Instance.Client.UpdateRequired += (object sender, EventArgs args) =>
            {
                StartUpdateProcess(mainWindow);
            };

            APIClientHelper.Instance.Client.TokenRefreshed += (object sender, EventArgs args) =>
            {
                SettingsHelper.Instance.LoginToken = APIClientHelper.Instance.Client.RefreshToken.Token;
                SettingsHelper.Instance.SaveSettings();
            };

            // Vote timer used by UserRating. A tick first stops the timer so it fires once per
            // Start, then clears the pending flag, then queues SendVote on the dispatcher.
            sendVoteDelayTimer = new DispatcherTimer();
            sendVoteDelayTimer.Interval = new TimeSpan(0, 0, 5);
            sendVoteDelayTimer.Tick += (object sender, EventArgs args) =>
            {
                sendVoteDelayTimer.Stop();
                sendVoteDelayActive = false;
                Dispatcher.CurrentDispatcher.InvokeAsync<System.Threading.Tasks.Task>(async () => await SendVote());
            };

            // IPC message receiving handling
            InterprocessCommunicationHelper.Instance.MessageReceived += InterprocessMessageReceived;

            // Messages that arrived before this view model existed are handled now, after the live
            // handler is attached. The queue is then cleared so none is handled twice.
            foreach (NorraroMessage message in InterprocessCommunicationHelper.Instance.LocalMessages)
            {
                ProcessMessage(message);
            }
            InterprocessCommunicationHelper.Instance.LocalMessages.Clear();

            // Monitoring starts after both handlers are attached. The direct call with null
            // arguments fills HMDState and the headset flags before the first status event
            // arrives.
            isVRModeActive = false;
            HMDHelper = OculusHelper.Instance;
            HMDHelper.StatusChanged += HMDOnStatusChanged;
            HMDHelper.OldVersionDetected += HmdHelperOnOldVersionDetected;
            HMDHelper.StartMonitoring();
            HMDOnStatusChanged(null, null);

            LoggedUserHelper.Instance.LoggedUser.PremiumStatusUpdated += (object sender, EventArgs args) =>
            {
                RaisePropertyChanged(() => ArePremiumServicesLoaded);
                RaisePropertyChanged(() => HasVridge);
            };

            // This is modal. If the notice is not accepted, the application shuts down.
            DisplayLegalNoticeMaybe();
            // Not awaited. The news window appears about 1.5 s later on the window's dispatcher,
            // after the constructor has returned.
            DisplayNewsMaybe();
        }

        /// <summary>
        /// Shows the terms window only until they are accepted. ShowDialog returns a nullable bool,
        /// so only an explicit true counts as acceptance; false or null shuts the application down.
        /// </summary>
        private static void DisplayLegalNoticeMaybe()
        {
            if (!SettingsHelper.Instance.IsTosAccepted)
            {
                LegalNotice legalWindow = new LegalNotice { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                if (legalWindow.ShowDialog() == true)
                {
                    SettingsHelper.Instance.AcceptCurrentTos();
                }
                else
                {
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Shows the update notes once. If the stored LastNewsPieceNumber is below 540, the window
        /// opens modally over MainWindow, and then 540 is stored and saved. Later launches skip it
        /// while the stored value stays at 540 or above.
        /// </summary>
        private async Task DisplayNewsMaybe()
        {
            await Task.Delay(1500);
            MainWindow.Dispatcher.Invoke(() =>
            {
                if (SettingsHelper.Instance.LastNewsPieceNumber < 540)
                {
                    UpdateNotes newsWindow = new UpdateNotes {ShowActivated = true, WindowStartupLocation = WindowStartupLocation.CenterScreen, Owner = MainWindow};
                    newsWindow.ShowDialog();

                    SettingsHelper.Instance.LastNewsPieceNumber = 540;
                    SettingsHelper.Instance.SaveSettings();
                }
            });
        }

        /// <summary>
        /// Shows the warning banner, with the installed and the client runtime versions filled into
        /// the resource text.
        /// </summary>
        private void HmdHelperOnOldVersionDetected(object sender, EventArgs eventArgs)
        {
            IsWarningVisible = true;
            WarningHeader = Properties.Resources.WarningHeaderWrongRuntime;
            WarningMessage = string.Format(Properties.Resources.WarningMessageWrongRuntime, HMDHelper.InstalledRuntimeVersion, HMDHelper.ClientRuntimeVersion);
        }
        public bool IsOculusConnected
        {
            get { return HMDHelper.IsOculusConnected; }
        }
        /// <summary>
        /// Maps IsVridgeOnline to one of two fixed status texts and matching descriptions. It then
        /// raises the two properties that are read straight from the helper. The constructor also
        /// calls it with null arguments.
        /// </summary>
        private void HMDOnStatusChanged(object sender, EventArgs eventArgs)
        {
            if (HMDHelper.IsVridgeOnline)
            {
                HMDState = "VRidge is ON";
                HMDStateDescription = Properties.Resources.HMDStatusVridgeDescription;
            }
            else
            {
                HMDState = "VRidge is OFF";
                HMDStateDescription = Properties.Resources.HMDStatusConnectedDescription;
            }
            RaisePropertyChanged(() => IsOculusConnected);
            RaisePropertyChanged(() => IsVRModeVisible);
        }

        /// <summary>
        /// Invoke runs the update attempt synchronously on the window's dispatcher thread,
        /// whichever thread raised UpdateRequired.
        /// </summary>
        private void StartUpdateProcess(MainWindow mainWindow)
        {
            mainWindow.Dispatcher.Invoke(() =>
            {
                ClientUpdateHepler.Instance.TryToUpdate(true);
            });
        }

        private bool canExecuteVR()
        {
            return true;
        }

        /// <summary>
        /// Does nothing if the stored refresh token is still valid. Otherwise it logs in with the
        /// saved email and password, retrying while loginRetryCount is above zero, with 5 s between
        /// attempts. Trace with five failures: the count goes 4, 3, 2, 1, 0, four 5 s delays run,
        /// and the loop ends without an exception reaching the caller.
        /// </summary>
        internal async Task DoTokenLogin()
        {
            if (APIClientHelper.Instance.Client.RefreshToken.IsValid())
            {
                Logger.Info("Token refresh success");
                return;
            }

            Logger.Info("Token refresh failure, performing credentials login");
            if ((SettingsHelper.Instance.LoginEmail != null) && (SettingsHelper.Instance.LoginPassword != null))
            {
                string userName = SettingsHelper.Instance.LoginEmail;
                string password = SettingsHelper.Instance.LoginPassword;
                bool loggedIn = false;
                do
                {
                    try
                    {
                        UserLoginDTO request = new UserLoginDTO
                        {
                            Email = userName,
                            Password = password
                        };
                        await APIClientHelper.Instance.Client.AuthClient.LoginWithEmail(request);

                        loggedIn = true;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Login retry, error: " + e);
                        loginRetryCount--;
                        // There is no delay after the last failure, so the loop ends at once when
                        // the count reaches zero.
                        if (loginRetryCount > 0)
                        {
                            await Task.Delay(5000);
                        }
                    }
                } while (!loggedIn && loginRetryCount > 0);
            }
            else
            {
                Logger.Info("Email or password are null, aborting credentials login");
            }
        }
        /// <summary>
        /// Handler for live messages from other processes. They take the same path as the queued
        /// ones handled in the constructor.
        /// </summary>
        private void InterprocessMessageReceived(object sender, MessageEventArgs messageEventArgs)
        {
            ProcessMessage(messageEventArgs.Message);
        }

        #region Navigation

        public RelayCommand VridgeCommand { get; private set; }
        public void GoToVridge()
        {
            GoToView(WindowViews.VRIDGE);
        }

        public RelayCommand<Window> LogoutCommand { get; private set; }
        /// <summary>
        /// Sets the stored login token's expiration date to now and saves the settings. It then
        /// shuts down and starts a new instance with -restart. A custom updates source is passed on
        /// with double quotes stripped, so the quoted argument stays one value: a source a"b
        /// becomes -updatessource "ab". A failed start is only logged.
        /// </summary>
        public void Logout(Window window)
        {
            GAHelper.Instance.SendEvent("Client", "Logged out", "", "");
            SettingsHelper.Instance.LoginTokenExpirationDate = DateTime.Now;
            SettingsHelper.Instance.SaveSettings();

            window.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();

                try
                {
                    string args = "-restart";

                    if (ClientUpdateHepler.Instance.HasCustomUpdatesSource)
                    {
                        args += " -updatessource \"" + (ClientUpdateHepler.Instance.UpdatesSource ?? string.Empty).Replace("\"", string.Empty) + "\"";
                    }

                    Process.Start(Path.Combine(SettingsHelper.Instance.ApplicationDirectory, SettingsHelper.Instance.ApplicationExeName), args);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed relogging: " + e);
                }
            });
        }

        public RelayCommand LibraryCommand { get; private set; }
        public void GoToLibrary()
        {
            GoToView(WindowViews.LIBRARY);
        }

        public RelayCommand DownloadsCommand { get; private set; }
        public void GoToDownloads()
        {
            GoToView(WindowViews.DOWNLOADS);
        }
        #endregion

        #region Library View
        public RelayCommand GoToGameStoreSiteCommand { get; private set; }
        /// <summary>
        /// STORE matches none of the branches in GoToView, so the tab, buttons and page view stay
        /// as they were. Only BrowserWebsiteURL changes, to the selected game's store address.
        /// </summary>
        public void GoToGameStoreSite()
        {
            GoToView(WindowViews.STORE);
            this.BrowserWebsiteURL = SelectedGame.WebStoreUrl;
        }

        public RelayCommand UpdateCommand { get; private set; }
        /// <summary>
        /// Skipped offline. It counts running processes named like the game's exe without its
        /// extension; a path ending in Game.exe looks for processes named Game. Only a non-custom,
        /// playable game with no running process is updated.
        /// </summary>
        public void UpdateGame()
        {

            if (!IsInOfflineMode)
            {
                int processCount = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SelectedGame.ExeFileName)).Count();
                if (!this.SelectedGame.IsCustomGame && this.SelectedGame.GameStatus == GameStatus.PLAYABLE && processCount == 0)
                {
                    GamesManager.UpdateGame(this.SelectedGame);
                }
            }
        }

        private UserControl dialogContent;
        public UserControl DialogContent
        {
            get
            {
                return dialogContent;
            }
            set
            {
                dialogContent = value;
                RaisePropertyChanged(() => DialogContent);
            }
        }

        public RelayCommand RepairCommand { get; private set; }
        /// <summary>
        /// Custom games get no repair. Other games open the repair confirmation, and ConfirmRepair
        /// does the work.
        /// </summary>
        public void RepairGame()
        {
            if (!this.SelectedGame.IsCustomGame)
            {
                DialogContent = new RepairGameDialog();
                IsDialogOpen = true;
            }
        }

        public RelayCommand ConfirmRepairDialogCommand { get; private set; }
        /// <summary>
        /// Cancels any download, deletes local files and queues a fresh download, the same sequence
        /// the version change uses. Then it closes the dialog.
        /// </summary>
        public void ConfirmRepair()
        {
            SelectedGame.CancelDownload();
            SelectedGame.DeleteLocalContent();
            GamesManager.DownloadGame(SelectedGame, true);

            IsDialogOpen = false;
        }

        public RelayCommand CancelDialogCommand { get; private set; }

        public void CancelDialog()
        {
            IsDialogOpen = false;
        }

        public RelayCommand<Window> RefreshCommand { get; private set; }
        /// <summary>
        /// Setting the expiration date to MinValue makes GetGameDetails treat the 30-minute cache
        /// as expired, so details are fetched again. The window argument is unused.
        /// </summary>
        public void RefreshGame(Window window)
        {
            if (!this.SelectedGame.IsCustomGame)
            {
                this.SelectedGame.GameDetailsExpirationDate = DateTime.MinValue;
                GetGameDetails(this.SelectedGame);
            }
        }

        public RelayCommand SettingsCommand { get; private set; }
        /// <summary>
        /// Opens modally, passing this view model and 0 to the settings view model.
        /// </summary>
        public void OpenSettings()
        {
            SettingsWindowViewModel viewModel = new SettingsWindowViewModel(this, 0);
            new SettingsWindowView { DataContext = viewModel }.ShowDialog();
        }

        public RelayCommand FeedbackCommand { get; private set; }
        public void Feedback()
        {
            // Opens the support page through Utils.TryLaunchingBrowser.
            Utils.TryLaunchingBrowser("https://support.vendor.example/hc/en-us");
        }

        public RelayCommand<Window> DeleteLocalContentCommand { get; private set; }
        /// <summary>
        /// Downloaded games ask for confirmation through the dialog. A custom game is removed from
        /// GamesManager with no dialog, and the first remaining game is selected.
        /// </summary>
        public void DeleteGame(Window window)
        {
            if (!this.SelectedGame.IsCustomGame)
            {
                DialogContent = new DeleteGameDialog();
                this.IsDialogOpen = true;
            }
            else
            {
                GamesManager.RemoveGame(this.SelectedGame);
                RaisePropertyChanged(() => this.FilteredGamesList);
                SelectFirstGame();
            }
        }

        public RelayCommand ConfirmDeleteDialogCommand { get; private set; }
        /// <summary>
        /// If the game is the current download or the current update, that transfer is cancelled,
        /// its files deleted, the slot cleared and the next queued item started. Otherwise the game
        /// is taken out of the download queue and its files deleted. Either way it ends as
        /// UNPLAYABLE and is not removed from the list here.
        /// </summary>
        public void ConfirmDelete()
        {
            if (GamesManager.CurrentDownload == SelectedGame)
            {
                SelectedGame.CancelDownload();
                SelectedGame.DeleteLocalContent();
                GamesManager.CurrentDownload = null;
                GamesManager.DownloadNextItem();
            }
            else if (GamesManager.CurrentUpdate == SelectedGame)
            {
                SelectedGame.CancelDownload();
                SelectedGame.DeleteLocalContent();
                GamesManager.CurrentUpdate = null;
                GamesManager.UpdateNextItem();
            }
            else
            {
                GamesManager.RemoveDownloadFromQueue(SelectedGame);
                SelectedGame.DeleteLocalContent();
            }
            SelectedGame.GameStatus = GameStatus.UNPLAYABLE;
            this.IsDialogOpen = false;
        }

        public RelayCommand<Window> AddCustomGameCommand { get; private set; }
        /// <summary>
        /// Lets the user pick an exe and adds it as a custom game named after the file. Names
        /// longer than 35 characters are cut to their first 34: a 40-character name keeps 34, while
        /// a 35-character name stays whole. The new game is marked PLAYABLE at once and selected,
        /// and the search bar and list are refreshed.
        /// </summary>
        public void AddCustomGame(System.Windows.Window window)
        {
            VistaOpenFileDialog dialog = new VistaOpenFileDialog();
            dialog.Filter = "Exe Files|*.exe";
            dialog.Title = Properties.Resources.TitlePickCustomGame;
            // The check uses VistaFolderBrowserDialog support. When it fails, only a message box
            // is shown and no file dialog opens.
            if (!VistaFolderBrowserDialog.IsVistaFolderDialogSupported)
            {
                System.Windows.MessageBox.Show(Properties.Resources.ErrorPopupWindowNotSupported);
            }
            else if (dialog.ShowDialog(window) == true)
            {
                Logger.Info("Selected file: " + dialog.FileName);
                string gameName = Path.GetFileNameWithoutExtension(dialog.FileName);

                GameViewModel newGame = new GameViewModel(new LibraryGameHeaderDTO { Name = gameName }, new LibraryGameDetailsDTO { Name = gameName, Description = Properties.Resources.TextCustomGameDescription }, GamesManager);
                if (newGame.Name.Count() > 35)
                {
                    newGame.Name = newGame.Name.Remove(34);
                }
                newGame.IsCustomGame = true;
                newGame.ExeFileName = dialog.FileName;

                newGame.GameStatus = GameStatus.PLAYABLE;

                GamesManager.AddGame(newGame);

                SelectedGame = newGame;

                IsSearchVisible = true;
                IsErrorVisible = false;
                RaisePropertyChanged(() => FilteredGamesList);
            }
        }

        public RelayCommand OpenVRidgeInstructionsCommand { get; private set; }
        /// <summary>
        /// Reports a usage event, then opens the guides page.
        /// </summary>
        public void OpenVRidgeInstructions()
        {
            GAHelper.Instance.SendClientUsageEvent("VRidge instructions site clicked", "", "1");
            Utils.TryLaunchingBrowser("https://support.vendor.example/hc/en-us/categories/201277805-Guides");
        }

        /// <summary>
        /// Each of these opens a social or blog page after reporting a usage event naming the link.
        /// </summary>
        public RelayCommand FacebookButtonCommand { get; private set; }
        public RelayCommand TwitterButtonCommand { get; private set; }
        public RelayCommand YoutubeButtonCommand { get; private set; }
        public RelayCommand RedditButtonCommand { get; private set; }
        public RelayCommand BlogButtonCommand { get; private set; }

        public void OpenFacebook()
        {
            GAHelper.Instance.SendClientUsageEvent("Facebook page link clicked", "", "1");
            Utils.TryLaunchingBrowser("https://www.facebook.com/ExampleVendor/");
        }

        public void OpenTwitter()
        {
            GAHelper.Instance.SendClientUsageEvent("Twitter page link clicked", "", "1");
            Utils.TryLaunchingBrowser("https://twitter.com/ExampleVendor");
        }
        public void OpenYoutube()
        {
            GAHelper.Instance.SendClientUsageEvent("Youtube page link clicked", "", "1");
            Utils.TryLaunchingBrowser("https://www.youtube.com/channel/EXAMPLE_CHANNEL_ID");
        }
        public void OpenReddit()
        {
            GAHelper.Instance.SendClientUsageEvent("Reddit page link clicked", "", "1");
            Utils.TryLaunchingBrowser("https://www.reddit.com/r/vridge");
        }
        public void OpenBlog()
        {
            GAHelper.Instance.SendClientUsageEvent("Blog page link clicked", "", "1");
            Utils.TryLaunchingBrowser("http://blog.vendor.example/");
        }

        public RelayCommand GoToGameSiteCommand { get; private set; }
        /// <summary>
        /// Any exception, including one from a missing selection or URL, is logged instead of
        /// thrown.
        /// </summary>
        public void GoToGameSite()
        {
            try
            {
                GAHelper.Instance.SendClientUsageEvent("Game site clicked", "", "1");
                Utils.TryLaunchingBrowser(this.SelectedGame.WebUrl);
            }
            catch (Exception ex)
            { 
                Logger.Error(ex.ToString());
            }
           }

        public RelayCommand OhGodCommand { get; private set; }

        public RelayCommand VRModeCommand { get; private set; }
        /// <summary>
        /// Pauses headset monitoring and starts the VR communication channel while the VR client
        /// runs from the VRClient folder. The Exited handler reverses both steps. With
        /// EnableRaisingEvents set and no SynchronizingObject, Process raises Exited on a
        /// thread-pool thread.
        /// </summary>
        public void VRMode()
        {
            GAHelper.Instance.ReportPageView("VRMode/", "VRMode");

            OculusHelper.Instance.StopMonitoring();

            VRCommunicationManager.Instance.Start();

            Process process = new Process();
            // The path is built from the application's own folder, whatever the working directory.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(SettingsHelper.Instance.ApplicationDirectory, "VRClient", "VRClient.exe"));
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = true;
            process.Exited += (object sender, EventArgs args) =>
            {
                OculusHelper.Instance.StartMonitoring();

                VRCommunicationManager.Instance.Stop();
            };
            process.Start();

            // The process is handed to VRCommunicationManager only after it has started.
            VRCommunicationManager.Instance.VRClientProcess = process;
        }

        #region Custom game name editing
        public RelayCommand RenameCustomGameCommand { get; private set; }

        /// <summary>
        /// Turns on name editing and subscribes to its end. EditedGame remembers the game, so the
        /// handler and GameSelectionChanged can still reach it after the selection moves.
        /// </summary>
        private void RenameCustomGame()
        {
            if (SelectedGame != null)
            {
                SelectedGame.NameEditing = true;

                SelectedGame.OnNameEditingFinished += SelectedGame_OnNameEditingFinished;

                EditedGame = SelectedGame;
            }
        }

        /// <summary>
        /// Unsubscribes first, so each rename handles its end once. It then applies the same 35/34
        /// length cut as AddCustomGame, refreshes the list and saves. It reads EditedGame rather
        /// than the sender, so EditedGame must still be set when it runs.
        /// </summary>
        private void SelectedGame_OnNameEditingFinished(object sender, EventArgs e)
        {
            EditedGame.OnNameEditingFinished -= SelectedGame_OnNameEditingFinished;

            if (EditedGame.Name.Count() > 35)
            {
                EditedGame.Name = EditedGame.Name.Remove(34);
            }

            RaisePropertyChanged(() => FilteredGamesList);

            GamesManager.SaveGamesManager();
        }

        public RelayCommand GameSelectionChangedCommand { get; private set; }

        /// <summary>
        /// Leaving a game mid-edit closes the edit and runs the finish logic directly, which also
        /// unsubscribes. The game is then forgotten.
        /// </summary>
        private void GameSelectionChanged()
        {
            if (EditedGame != null)
            {
                EditedGame.NameEditing = false;

                SelectedGame_OnNameEditingFinished(null, EventArgs.Empty);

                EditedGame = null;
            }
        }
        #endregion Custom game name editing

        /// <summary>
        /// Maps the view to a tab index (VRIDGE 0, LIBRARY 1, DOWNLOADS 2), reports a page view and
        /// sets the nav buttons and bottom bars to match. Any other value changes nothing.
        /// </summary>
        public void GoToView(WindowViews view)
        {
            if (view == WindowViews.VRIDGE)
            {
                GAHelper.Instance.ReportPageView("MainWindow/", "VRidge");
                CurrentTab = 0;
                // Raised after CurrentTab changes because IsBrowserArrowActive is computed from
                // it.
                RaisePropertyChanged(() => IsBrowserArrowActive);
                IsVridgeButtonChecked = true;
                IsLibraryButtonChecked = false;
                AreBottomElementsVisible = false;
                AreVRidgeBottomElementsVisible = true;
            }
            else if (view == WindowViews.LIBRARY)
            {
                GAHelper.Instance.ReportPageView("MainWindow/", "Library");
                CurrentTab = 1;
                RaisePropertyChanged(() => IsBrowserArrowActive);
                IsVridgeButtonChecked = false;
                IsLibraryButtonChecked = true;
                AreBottomElementsVisible = true;
                AreVRidgeBottomElementsVisible = false;
            }
            else if (view == WindowViews.DOWNLOADS)
            {
                GAHelper.Instance.ReportPageView("MainWindow/Library/", "Downloads");
                CurrentTab = 2;
                RaisePropertyChanged(() => IsBrowserArrowActive);
                IsVridgeButtonChecked = false;
                IsLibraryButtonChecked = false;
                AreBottomElementsVisible = false;
                AreVRidgeBottomElementsVisible = false;
            }
        }

        #endregion Navigation

        /// <summary>
        /// With games present, it selects the first filtered game and shows the search bar. With
        /// none, it shows the empty-library error and hides search. When the filter excludes every
        /// game, the selection is set to null while the error stays hidden.
        /// </summary>
        private void SelectFirstGame()
        {
            if (GamesManager.GamesCount > 0)
            {
                SelectedGame = this.FilteredGamesList.FirstOrDefault();
                this.IsSearchVisible = true;
                this.IsErrorVisible = false;
            }
            else
            {
                IsErrorVisible = true;
                IsSearchVisible = false;
                ErrorMessage = Properties.Resources.ErrorNoGamesInLibrary;

            }
        }

        /// <summary>
        /// Starts a details fetch for every game without awaiting and refreshes the list. The
        /// selection is kept only if it is still among the filtered games; otherwise the first one
        /// is selected.
        /// </summary>
        private void RefreshGamesDetails()
        {
            foreach (GameViewModel game in GamesManager.GamesList)
            {
                GetGameDetails(game);
            }

            RaisePropertyChanged(() => FilteredGamesList);

            if (SelectedGame == null || !FilteredGamesList.Contains(SelectedGame))
            {
                SelectFirstGame();
            }
        }
        /// <summary>
        /// Raises the three bindings derived from the selected game's versions.
        /// </summary>
        private void RaiseVersionInformationChanged()
        {
            RaisePropertyChanged(() => Versions);
            RaisePropertyChanged(() => SelectedVersion);
            RaisePropertyChanged(() => IsVersionPickerVisible);
        }
        /// <summary>
        /// Merges the server's game list into GamesManager by Id: known games take the server name,
        /// and unknown ones are added. Each game is passed to VRCommunicationManager. Local games
        /// absent from the server's list are left alone. Exceptions from the request reach the
        /// caller, and the constructor and ProcessMessage log them.
        /// </summary>
        public async Task GetGamesHeaders()
        {
            LibraryGameHeaderListDTO myGames = await APIClientHelper.Instance.Client.Secure.GetMyGames();

            foreach (LibraryGameHeaderDTO header in myGames.LibraryGameHeaderList)
            {
                GameViewModel vm = GamesManager.GamesList.FirstOrDefault(q => q.Id == header.Id);
                if (vm != null)
                {
                    vm.Name = header.Name;
                }
                else
                {
                    vm = new GameViewModel(header, GamesManager);
                    GamesManager.AddGame(vm);
                }
                VRCommunicationManager.Instance.UpdateGame(vm);
            }

            RefreshGamesDetails();
        }

        /// <summary>
        /// Fetches details only for a non-null, non-custom game while online, and only once its
        /// cached details have expired. Errors are logged, with a short message when the game is
        /// missing server-side. The games manager is saved on every call, including skipped ones.
        /// </summary>
        public async Task GetGameDetails(GameViewModel game)
        {
            if (game != null && !this.IsInOfflineMode && !game.IsCustomGame && game.GameDetailsExpirationDate < DateTime.Now)
            {
                try
                {
                    game.GameDetails = await APIClientHelper.Instance.Client.Secure.GetLibraryGameDetails(game.Id);
                    // A successful fetch is reused for the next 30 minutes unless RefreshGame
                    // clears the date.
                    game.GameDetailsExpirationDate = DateTime.Now.AddMinutes(30);
                    // The fetch ends after the selection was shown, so the shown details are
                    // refreshed when they belong to the selected game.
                    if (game == selectedGame)
                    {
                        RaiseChangesForDetailsGUI();
                    }
                }
                catch (APIClientException e)
                {
                    Logger.Error(e.Error == APIErrors.LibraryGameNotFound
                        ? $"Game {game.Name} was not found server-side"
                        : e.ToString());
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                }
            }

            GamesManager.SaveGamesManager();
        }
        /// <summary>
        /// Raises every property derived from the selected game, so the details pane, the ratings
        /// and the version picker read it again.
        /// </summary>
        private void RaiseChangesForDetailsGUI()
        {
            RaisePropertyChanged(() => SelectedGame);
            RaisePropertyChanged(() => UserRating);
            RaisePropertyChanged(() => GameRating);
            RaiseVersionInformationChanged();
        }
        /// <summary>
        /// Loads games.conf from the user's config folder, which is named by email, when the file
        /// exists; otherwise it uses the shared GamesManager.Instance.
        /// </summary>
        private void GetUserLocalData()
        {
            string gamesConfigurationPath = Path.Combine(Path.Combine(SettingsHelper.Instance.ConfigDirectory, LoggedUserHelper.Instance.LoggedUser.Email), "games.conf");
            if (File.Exists(gamesConfigurationPath))
            {
                GamesManager = GamesManager.LoadGamesManager(gamesConfigurationPath);
                return;
            }
            GamesManager = GamesManager.Instance;
        }

        private async Task SendVote()
        {
            // The game is copied into a local at the start. A new rating that changes votedGame
            // during the await therefore does not redirect this result.
            GameViewModel game = votedGame;
            double? newAvg = game.GameDetails.AverageRating;
            try
            {
                // The vote is read when the timer fires, not when it was clicked, so only the
                // latest value within the 5-second window is sent. It goes to the game that was
                // rated, even if another game is selected by then. On an APIClientException the
                // game keeps its previous average.
                newAvg = await APIClientHelper.Instance.Client.Secure.RateGame(game.Id, game.GameDetails.MyVote.Value);
            }
            catch (APIClientException)
            {
            }
            finally
            {
                // Runs on success and on failure. After an APIClientException, newAvg still holds
                // the earlier average. Other exceptions still propagate after this block.
                game.GameDetails.AverageRating = newAvg;
                RaiseChangesForDetailsGUI();
            }
        }

        /// <summary>
        /// Async void: exceptions not caught inside end up on the caller's synchronization context.
        /// Each message type is checked on its own, and StartGame and UploadGame need a logged-in
        /// user.
        /// </summary>
        private async void ProcessMessage(NorraroMessage msg)
        {
            // StartGame: a known game is selected and the library shown. It is then launched if
            // playable, installed if unplayable, or resumed if paused.
            if (msg.Type == MessageType.StartGame && LoggedUserHelper.Instance.LoggedUser != null)
            {
                this.IsSearchVisible = true;

                // find the needed game locally
                GameViewModel game =
                    GamesManager.GamesList.FirstOrDefault(q => (q.Id == msg.Parameter));

                bool localGame = (game != null);

                if (localGame)
                {
                    // The selection is looked up in the filtered list, while Play acts on the game
                    // found in the full list.
                    SelectedGame = this.FilteredGamesList.FirstOrDefault(q => q.Id == msg.Parameter);
                    GoToLibrary();

                    // if the game is installed - launch it
                    if (game.GameStatus == GameStatus.PLAYABLE)
                    {
                        game.Play();
                    }
                    // if installed partly - resume installation
                    else if (game.GameStatus == GameStatus.UNPLAYABLE)
                    {
                        if (SelectedGame != null)
                        {
                            SelectedGame.InstallGame();
                        }
                    }
                    else if (game.GameStatus == GameStatus.PAUSED)
                    {
                        if (SelectedGame != null)
                        {
                            SelectedGame.ResumeDownload();
                        }
                    }

                }
                else // game not found locally. sync and try again to find the game
                {
                    // Unknown game: offline, nothing happens. Online, the library is synced, the
                    // game's details fetched, and the game selected and installed.
                    if (!SettingsHelper.IsInOfflineMode)
                    {
                        try
                        {
                            await GetGamesHeaders();
                        }
                        catch (APIClientException e)
                        {
                            // A failed sync ends the message here instead of crashing the client.
                            Logger.Error(e.ToString());
                            return;
                        }
                        await GetGameDetails(GamesManager.Instance.GamesList.FirstOrDefault(g => { return g.Id == msg.Parameter; }));
                        SelectedGame = this.FilteredGamesList.FirstOrDefault(q => q.Id == msg.Parameter);
                        GoToLibrary();

                        if (SelectedGame != null)
                        {
                            SelectedGame.InstallGame();
                        }
                    }
                }
            }
            // UploadGame: asks for write access to the version set named by the parameter and
            // opens a non-modal publisher window on the UI thread. Any failure is logged and shown
            // in a message box.
            if (msg.Type == MessageType.UploadGame && LoggedUserHelper.Instance.LoggedUser != null)
            {
                try
                {
                    WriteAccessGrantForGameVersionSet grant =
                        await
                            APIClientHelper.Instance.Client.Publisher.GetWriteAccessForGameVersionSetId(
                                msg.Parameter);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PublisherWindow window = new PublisherWindow(grant) { ShowActivated = true };
                        window.Show();
                        window.Activate();
                    });
                }
                catch (Exception e)
                {
                    Logger.Error("Write access could not be granted for required version set.", e);
                    MessageBox.Show("Write access could not be granted for required version set.");
                }
            }
            if (msg.Type == MessageType.ShowUp)
            {
                // A second launch without a command brings this window forward.
                MainWindow.Dispatcher.Invoke(() => MainWindow.Activate());
            }
            // RefreshLibrary: syncs the library. If the body is runGame, the named game is then
            // installed when the filtered list contains it.
            if (msg.Type == MessageType.RefreshLibrary)
            {
                try
                {
                    await GetGamesHeaders();
                }
                catch (APIClientException e)
                {
                    Logger.Error(e.ToString());
                    return;
                }
                if (msg.Body == "runGame")
                {
                    this.FilteredGamesList.FirstOrDefault(q => q.Id == msg.Parameter)?.InstallGame();
                }
            }
            // Reloads the premium data. The null-conditional skips it when no user is logged in,
            // and the returned task is not awaited.
            if (msg.Type == MessageType.RefreshPremiumServices)
            {
                Logger.Debug("Refreshing extended account data.");
                LoggedUserHelper.Instance.LoggedUser?.LoadPremiumServicesAsync(true);
            }
        }
    }
}
