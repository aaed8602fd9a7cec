/*
 * Runs the phone-pairing screen for VR streaming. It owns a VridgeControlServer and listens for
 * two of its events: a new phone registering and the server dying. It moves the main window
 * between two slides, pairing and ready, and uses one dialog host for either the connection-type
 * picker or the phone-confirmation popup. A background thread, along with OS network-change
 * events, keeps a list of usable IPv4 network adapters up to date. Calls that arrive from the
 * server or from the background thread are sent through the main window's dispatcher before they
 * touch bound properties. The selected adapter and the popup-visibility flag are read from both
 * threads.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using NORRARO.ClientCommunication;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.Vridge;
using NORRAROClient.ViewModels.ModelVM;
using NORRAROClient.Views;
using NORRAROClient.Views.ControlTemplates;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Ookii.Dialogs.Wpf;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using NORRAROClient.ViewModels.ViewVM;



namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// View model for the VR streaming page. It is built with the main window view model that it
    /// reads from and writes to.
    /// </summary>
    public class VridgeVM : ViewModelBase
    {

        /// <summary>
        /// Owner view model. It supplies the dispatcher, the content slot the slides are placed
        /// into, and the premium flag.
        /// </summary>
        MainWindowViewModel mainWindowContext;

        /// <summary>
        /// Reads HasVridge live. The view learns of changes only through the PremiumStatusUpdated
        /// handler, which raises this property.
        /// </summary>
        public bool IsPremiumVRidge
        {
            get { return mainWindowContext.HasVridge; }
        }

        public MainWindowViewModel MainWindowContext
        {
            get => mainWindowContext;
            set
            {
                mainWindowContext = value;
                RaisePropertyChanged(() => MainWindowContext);
            }
        }

        /// <summary>
        /// Replaced on every restart in OnCommServerDying, so any handler attached here must also
        /// be attached to each new instance.
        /// </summary>
        VridgeControlServer commServer;

        ObservableCollection<UserControl> vridgeSlides;

        /// <summary>
        /// Built on first access. Index 0 is whatever the main window was showing at that moment,
        /// and index 1 is the ready page bound to this view model. This order must match the
        /// SlideNames values.
        /// </summary>
        public ObservableCollection<UserControl> VridgeSlides
        {
            get
            {
                if (vridgeSlides == null)
                {
                    vridgeSlides = new ObservableCollection<System.Windows.Controls.UserControl>
                    {
                        MainWindowContext.VridgeCurrentContent,
                        new Views.Vridge.Vridge4{DataContext = this},
                    };
                }
                return vridgeSlides;
            }
            set { vridgeSlides = value; }
        }

        int currentSlideIndex = 0;

        string selectedConnectionIcon;

        bool isDialogOpen = false;
        UserControl dialogContent;

        VRidgeConnectionTypeDialog connectionTypeDialog;
        VRidgePhoneConnectedDialog phoneConnectedDialog;

        /// <summary>
        /// Starts true, so the discovery thread rebuilds the adapter list on every pass until an
        /// adapter is chosen.
        /// </summary>
        bool isConnectionSelectionPopupVisible = true;

        /// <summary>
        /// Each value is a position in VridgeSlides and is cast to int by GoToSlide.
        /// </summary>
        enum SlideNames
        {
            PhonePairing = 0,
            FullReady = 1,
        }

        bool isPhonePairingPopupShowing = false;
        bool isTryDemoPopupShowing = false;

        string phoneName;
        bool isReconnecting;
        NetworkInterfaceControllerVM selectedNic;

        #region Commands

        public RelayCommand UseVridgeCommand { get; private set; }
        public RelayCommand PlayDemoCommand { get; private set; }
        public RelayCommand BuyVridgeCommand { get; private set; }
        public RelayCommand ConfirmPhoneCommand { get; private set; }
        public RelayCommand BadPhoneCommand { get; private set; }
        public RelayCommand NextSlideCommand { get; private set; }
        public RelayCommand PreviousSlideCommand { get; private set; }

        public RelayCommand ReadMoreCommand { get; private set; }
        public RelayCommand GetFromGooglePlayCommand { get; private set; }
        public RelayCommand GetFromSideloadCommand { get; private set; }
        public RelayCommand GetHeadsetCommand { get; private set; }
        public RelayCommand DebugPopupCommand { get; private set; }
        public RelayCommand BuyAnywayCommand { get; private set; }

        public RelayCommand PlayCyvoVexGamesCommand { get; private set; }
        public RelayCommand<Window> PlayOculusGameCommand { get; private set; }
        public RelayCommand<Window> PlaySteamGameCommand { get; private set; }
        public RelayCommand ChangePhoneCommand { get; private set; }
        public RelayCommand ChangeConnectionCommand { get; private set; }
        public RelayCommand LaunchSettingsCommand { get; private set; }
        public RelayCommand LaunchSteamvrSettingsCommand { get; private set; }
        public RelayCommand CancelPurchaseCommand { get; private set; }

        #endregion

        #region NIC Selection Properties

        /// <summary>
        /// Written by RefreshAwaitingText, which runs on the UI thread and on the discovery thread.
        /// </summary>
        public string AwaitingConnectionText { get; private set; }

        /// <summary>
        /// Replaced with a new collection on each refresh rather than cleared, so the view must
        /// rebind when the change notification arrives.
        /// </summary>
        public ObservableCollection<NetworkInterfaceControllerVM> NICList { get; set; }

        /// <summary>
        /// A null value is ignored, so the previous adapter and the server's connection stay in
        /// place. A non-null value closes the selection popup, which also closes the dialog, then
        /// copies the icon, points the server at the adapter and updates the awaiting text.
        /// </summary>
        public NetworkInterfaceControllerVM SelectedNIC
        {
            get => selectedNic;
            set
            {
                if (value == null)
                {
                    return;
                }
                IsConnectionSelectionPopupVisible = false;
                selectedNic = value;
                SelectedConnectionIcon = selectedNic.ConnectionIcon;
                commServer.SetConnection(value);
                RefreshAwaitingText();
            }
        }

        public string SelectedConnectionIcon
        {
            get => selectedConnectionIcon;
            set { selectedConnectionIcon = value; RaisePropertyChanged(() => SelectedConnectionIcon); }
        }

        public bool IsDialogOpen
        {
            get => isDialogOpen;
            set { isDialogOpen = value; RaisePropertyChanged(() => IsDialogOpen); }
        }

        public UserControl DialogContent
        {
            get => dialogContent;
            set
            {
                if (DialogContent == null)
                {
                    dialogContent = ConnectionTypeDialog;
                }

                dialogContent = value;
                RaisePropertyChanged(() => DialogContent);
            }
        }

        /// <summary>
        /// Created once and reused, so it keeps its state across repeated openings of the picker.
        /// </summary>
        public VRidgeConnectionTypeDialog ConnectionTypeDialog
        {
            get
            {
                if (connectionTypeDialog == null)
                {
                    connectionTypeDialog = new VRidgeConnectionTypeDialog();
                }
                return connectionTypeDialog;
            }
        }

        public VRidgePhoneConnectedDialog PhoneConnectedDialog
        {
            get
            {
                if (phoneConnectedDialog == null)
                {
                    phoneConnectedDialog = new VRidgePhoneConnectedDialog();
                }
                return phoneConnectedDialog;
            }
        }
        #endregion

        #region Other Properties

        /// <summary>
        /// GoToSlide ignores values outside the slide range. The backing field is assigned before
        /// the call either way.
        /// </summary>
        public int CurrentSlideIndex
        {
            get => currentSlideIndex;
            set { currentSlideIndex = value; GoToSlide(currentSlideIndex); RaisePropertyChanged(() => CurrentSlideIndex); }
        }

        /// <summary>
        /// The connection picker takes priority. This popup takes over the shared dialog, and
        /// closes it, only while the picker is hidden.
        /// </summary>
        public bool IsPhonePairingPopupShowing
        {
            get => isPhonePairingPopupShowing;
            set
            {
                isPhonePairingPopupShowing = value;
                RaisePropertyChanged(() => IsPhonePairingPopupShowing);
                if (isPhonePairingPopupShowing && !IsConnectionSelectionPopupVisible)
                {
                    DialogContent = PhoneConnectedDialog;
                    IsDialogOpen = true;
                }
                else if (!IsConnectionSelectionPopupVisible)
                {
                    IsDialogOpen = false;
                }
            }
        }

        /// <summary>
        /// Opening the picker always swaps the shared dialog to the connection-type content. Hiding
        /// it closes the dialog whatever it held.
        /// </summary>
        public bool IsConnectionSelectionPopupVisible
        {
            get => isConnectionSelectionPopupVisible;
            set
            {
                isConnectionSelectionPopupVisible = value;
                RaisePropertyChanged(() => IsConnectionSelectionPopupVisible);
                if (isConnectionSelectionPopupVisible)
                {
                    DialogContent = ConnectionTypeDialog;
                    IsDialogOpen = true;
                }

                else
                {
                    IsDialogOpen = false;
                }
            }
        }

        public bool IsTryDemoPopupShowing
        {
            get => isTryDemoPopupShowing;
            set { isTryDemoPopupShowing = value; RaisePropertyChanged(() => IsTryDemoPopupShowing); }
        }

        /// <summary>
        /// A new phone name means a reconnect has finished, so IsReconnecting is cleared before the
        /// name is stored.
        /// </summary>
        public string PhoneName
        {
            get => phoneName;
            set { IsReconnecting = false; phoneName = value; RaisePropertyChanged(() => PhoneName); }
        }

        /// <summary>
        /// Raised with a string name, unlike the other properties here, which use expressions.
        /// </summary>
        public bool IsReconnecting
        {
            get => isReconnecting;
            set
            {
                isReconnecting = value;
                RaisePropertyChanged("IsReconnecting");
            }
        }
        #endregion

        /// <summary>
        /// Sets the owner first because VridgeSlides, the dispatcher calls and IsPremiumVRidge all
        /// read it. The commands are wired before the server exists, and the discovery thread
        /// starts only after commServer is assigned.
        /// </summary>
        public VridgeVM(MainWindowViewModel mainWindowContext)
        {
            MainWindowContext = mainWindowContext;
            LoggedUserHelper.Instance.LoggedUser.PremiumStatusUpdated += LoggedUser_PremiumStatusUpdated;
            ReadMoreCommand = new RelayCommand(ReadMore);
            GetFromGooglePlayCommand = new RelayCommand(GetVridgeFromGooglePlay);
            GetFromSideloadCommand = new RelayCommand(GetVridgeFromSideload);
            GetHeadsetCommand = new RelayCommand(GetHeadset);
            ConfirmPhoneCommand = new RelayCommand(AttachPhone);
            BadPhoneCommand = new RelayCommand(DiscardPhone);
            BuyVridgeCommand = new RelayCommand(BuyVridge);
            PlayCyvoVexGamesCommand = new RelayCommand(PlayCyvoVexGames);
            PlayOculusGameCommand = new RelayCommand<Window>(PlayOculusGame);
            PlaySteamGameCommand = new RelayCommand<Window>(PlaySteamVRGame);
            ChangePhoneCommand = new RelayCommand(ChangePhone);
            ChangeConnectionCommand = new RelayCommand(ChangeConnection);
            LaunchSettingsCommand = new RelayCommand(LaunchSettings);
            LaunchSteamvrSettingsCommand = new RelayCommand(LaunchSteamvrSettings);
            ChangeConnectionCommand = new RelayCommand(ChangeConnection);
            LaunchSettingsCommand = new RelayCommand(LaunchSettings);

            // The server is given this view model, so it can call back into
            // ReconnectingStateChange, ConnectionDropped and ConnectionChanged.
            commServer = new VridgeControlServer(this);
            commServer.ServerDying += OnCommServerDying;
            commServer.NewPhoneConnected += OnCommServerNewPhoneConnected;
            // A background thread, so its endless loop does not keep the process alive on exit.
            new Thread(NICDiscoveryThread) { IsBackground = true }.Start();

            // Network changes rebuild the list even while the picker is hidden. The discovery
            // thread, by contrast, refreshes only while it is shown.
            NetworkChange.NetworkAddressChanged += (sender, args) =>
            {
                RefreshNICList();
            };

            NetworkChange.NetworkAvailabilityChanged += (sender, args) =>
            {
                RefreshNICList();
            };

            // A RunSteamvr message from another process starts SteamVR through whichever server
            // instance is current at that moment.
            InterprocessCommunicationHelper.Instance.MessageReceived += (sender, args) =>
            {

                if (args.Message.Type == MessageType.RunSteamvr)
                {
                    commServer.StartSteamvrWithVridge(null);
                }
            };
        }


        /// <summary>
        /// The counter is compared before it is incremented, so the warning appears once it already
        /// exceeds 10. The restart still happens after the warning. The one-second delay runs on
        /// the thread pool, so the UI thread is not blocked.
        /// </summary>
        void OnCommServerDying(object sender, EventArgs args)
        {
            if (VridgeControlServer.RestartCounter++ > 10)
            {
                MessageBox.Show("VRidge server has crashed. You might need to restart CyvoVex.");
            }
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                Logger.Info("Restarting VRidge comm server.");
                // The new server gets the same handlers as the one built in the constructor.
                commServer = new VridgeControlServer(this);
                commServer.ServerDying += OnCommServerDying;
                commServer.NewPhoneConnected += OnCommServerNewPhoneConnected;
            });
        }

        /// <summary>
        /// Raised from the server's side, so all bound state is changed inside the main window's
        /// dispatcher.
        /// </summary>
        void OnCommServerNewPhoneConnected(object sender, NORRARO.Vridge.Transmission.Packets.Payloads.PhoneRegInfo phoneData)
        {


            MainWindowContext.MainWindow.Dispatcher.Invoke(() =>

                {
                    // Setting PhoneName also clears IsReconnecting.
                    PhoneName = phoneData.PhoneName;
                    MainWindowContext.GoToVridge();
                    MainWindowContext.MainWindow.Activate();
                    MainWindowContext.MainWindow.BringIntoView();
                    // Set only after the window is activated. Its setter opens the confirmation
                    // dialog unless the connection picker is visible.
                    IsPhonePairingPopupShowing = true;

                    // Stored in a static field so the stream settings view model can read the
                    // latest phone's decoder data.
                    ViewModels.ViewVM.VridgeStreamSettingsVM.LastPhoneRegInfo = phoneData;

                    // A phone that reports exactly 1280 by 720 for these capability fields gets
                    // the 720p adjustment. Any other pair, for example 1920 by 1080, leaves the
                    // settings untouched.
                    if (phoneData.PhoneDecoderCapabilities.Width30 == 1280 &&
                             phoneData.PhoneDecoderCapabilities.Height30 == 720)
                    {
                        VridgeStreamSettingsVM.SilentlyAdjustTo720Phone();
                    }
                });
        }



        void LoggedUser_PremiumStatusUpdated(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => IsPremiumVRidge);
        }


        /// <summary>
        /// The popup closes only if the server accepts the response. On failure the user is told to
        /// retry and the popup stays open. The analytics event is sent in both cases.
        /// </summary>
        void AttachPhone()
        {
            try
            {
                commServer.RespondToPhoneRegistration(true);
                IsPhonePairingPopupShowing = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error has occured during phone connection. Please try again.");
                Logger.Error("Can't accept phone.", ex);
            }
            GAHelper.Instance.SendVRidgeEvent("Confirm phone pressed", "User confirmed his phone for VRidge.");
        }

        /// <summary>
        /// Closes both popups before switching, so the ready slide is not covered by a stale
        /// dialog.
        /// </summary>
        void GoToMainVridge()
        {
            IsPhonePairingPopupShowing = false;
            IsTryDemoPopupShowing = false;
            GoToSlide(SlideNames.FullReady);
        }

        /// <summary>
        /// Closes the popup before answering the server. Unlike AttachPhone, an exception from the
        /// response is not caught here.
        /// </summary>
        void DiscardPhone()
        {
            IsPhonePairingPopupShowing = false;
            commServer.RespondToPhoneRegistration(false);
            GAHelper.Instance.SendVRidgeEvent("Discard phone pressed", "User discarded found phone for VRidge.");
        }

        void PlayCyvoVexGames()
        {
            MainWindowContext.GoToView(WindowViews.LIBRARY);
        }

        /// <summary>
        /// The window argument is unused. This behaves the same as LaunchSteamvrSettings: it
        /// configures SteamVR when Steam is found, and otherwise opens Steam's about page.
        /// </summary>
        void PlaySteamVRGame(Window window)
        {
            if (SteamvrHelper.IsSteamInstalled())
            {
                SteamvrHelper.ConfigureSteamvr();
            }
            else
            {
                Process.Start("http://store.steampowered.com/about/");
            }
        }

        /// <summary>
        /// Support is checked with the folder-browser dialog's flag before the file dialog is
        /// shown. A cancelled dialog starts nothing.
        /// </summary>
        void PlayOculusGame(Window window)
        {
            var fileDialog = new VistaOpenFileDialog()
            {
                Filter = "Exe Files|*.exe",
                Title = Properties.Resources.TitlePickCustomGame,
            };

            if (!VistaFolderBrowserDialog.IsVistaFolderDialogSupported)
            {
                MessageBox.Show(Properties.Resources.ErrorPopupWindowNotSupported);
                return;
            }

            if (fileDialog.ShowDialog(window) == true)
            {
                GAHelper.Instance.SendVRidgeEvent("User started custom game", "");
                PlayGame(fileDialog.FileName);
            }
        }

        /// <summary>
        /// Forwards only the path to the server and passes null for the other two arguments.
        /// </summary>
        public void PlayGame(string path)
        {
            commServer.StartGameWithVridge(path, null, null);
        }

        /// <summary>
        /// Asks the server for a new phone with true, then moves to the pairing slide. Because that
        /// slide is index 0, GoToSlide also calls FindNewPhone(false).
        /// </summary>
        void ChangePhone()
        {
            Logger.Debug("User requested to change phone.");
            commServer.FindNewPhone(true);
            GAHelper.Instance.SendVRidgeEvent("Change phone pressed", "User want to change the phone for VRidge.");
            GoToSlide(SlideNames.PhonePairing);
        }

        /// <summary>
        /// The null assignment is ignored by the setter, so the old adapter stays selected.
        /// Reopening the picker makes the discovery thread resume its refreshes.
        /// </summary>
        void ChangeConnection()
        {
            Logger.Debug("User requested to change connection.");
            GAHelper.Instance.SendVRidgeEvent("Change connection pressed", "");
            SelectedNIC = null;
            IsConnectionSelectionPopupVisible = true;
        }

        void LaunchSettings()
        {
            Logger.Debug("Quality config launching.");
            GAHelper.Instance.SendVRidgeEvent("Quality settings accessed from VRidge screen", "");
            var settingsWindowView = new SettingsWindowView();
            // The second argument is passed to the settings view model as given. The dialog blocks
            // until it is closed.
            settingsWindowView.DataContext = new SettingsWindowViewModel(MainWindowContext, 1);
            settingsWindowView.ShowDialog();
        }

        void LaunchSteamvrSettings()
        {
            if (SteamvrHelper.IsSteamInstalled())
            {
                SteamvrHelper.ConfigureSteamvr();
            }
            else
            {
                Process.Start("http://store.steampowered.com/about/");
            }
        }



        /// <summary>
        /// Casts the enum to its slide index. For example, FullReady gives 1.
        /// </summary>
        void GoToSlide(SlideNames index)
        {
            GoToSlide((int)index);
        }

        /// <summary>
        /// Indexes outside the slide list are ignored with no side effects. Index 0 restarts the
        /// phone search, and the page view is reported 1-based, so FullReady is reported as
        /// "Slide2".
        /// </summary>
        void GoToSlide(int index)
        {
            if (index < 0 || index >= VridgeSlides.Count())
            {
                return;
            }

            // Swaps the visible content before updating the field. The field is set directly, so
            // no CurrentSlideIndex change notification is raised.
            MainWindowContext.VridgeCurrentContent = VridgeSlides[index];
            currentSlideIndex = index;

            if (index == 0)
            {
                commServer.FindNewPhone(false);
            }

            GAHelper.Instance.ReportPageView("MainWindow/VRidge", $"Slide{currentSlideIndex + 1}");
        }

        /// <summary>
        /// Each of the link methods sends its analytics event before opening the default browser.
        /// </summary>
        public void ReadMore()
        {
            GAHelper.Instance.SendVRidgeEvent("Read more pressed", "User pressed \"Read more\" button", "1");
            Process.Start("https://cyvovex.com/vridge/");
        }

        public void GetVridgeFromSideload()
        {
            GAHelper.Instance.SendVRidgeEvent("Get Vridge Gear VR App pressed", "User clicked \"Get GearVR version\" button", "1");
            Process.Start("http://go.cyvovex.com/gearvr");
        }

        public void GetVridgeFromGooglePlay()
        {
            GAHelper.Instance.SendVRidgeEvent("Get Vridge App pressed", "User clicked \"Get on Google Play\" button", "1");
            Process.Start("http://go.cyvovex.com/get-vridge-app");
        }

        public void GetHeadset()
        {
            GAHelper.Instance.SendVRidgeEvent("Get headset pressed", "User clicked \"Get headset\" button", "1");
            Process.Start("http://go.cyvovex.com/get-headset");
        }

        /// <summary>
        /// Runs on the thread pool so the UI does not wait for the browser to launch. On failure
        /// the user is asked to open the purchase page themselves.
        /// </summary>
        public void BuyVridge()
        {
            Task.Run(() =>
            {
                try
                {
                    APIClientHelper.Instance.Client.LaunchBrowserAndLogin("/buy/vridge");
                }
                catch (Exception)
                {
                    MessageBox.Show("Failed to launch web browser automatically. Please go to https://cyvovex.com/buy/vridge in your browser manually.");
                }
            });
        }

        /// <summary>
        /// Adapters are enumerated on the calling thread, but the collection is rebuilt inside the
        /// dispatcher. The new collection is announced before it is filled, and its own add
        /// notifications update the view.
        /// </summary>
        void RefreshNICList()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            mainWindowContext.MainWindow.Dispatcher.Invoke(() =>
            {
                NICList = new ObservableCollection<NetworkInterfaceControllerVM>();

                RaisePropertyChanged(() => NICList);

                // The first entry is built without an adapter.
                NICList.Add(new NetworkInterfaceControllerVM(this));

                foreach (NetworkInterface adapter in nics)
                {
                    // Keeps only adapters that are up and are neither loopback nor tunnel.
                    if (adapter.OperationalStatus != OperationalStatus.Up ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }


                    // An adapter needs at least one IPv4 unicast address to be listed.
                    if (adapter.GetIPProperties().UnicastAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        try
                        {
                            // Only the first IPv4 address is checked. A prefix of "169" matches
                            // the 169.254 self-assigned range. If the check throws, the adapter is
                            // still added.
                            if (adapter.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault().Address.ToString().StartsWith("169"))
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        NICList.Add(new NetworkInterfaceControllerVM(this, adapter));
                    }
                }
            });
        }

        /// <summary>
        /// May be called off the UI thread. The property is set inside the dispatcher.
        /// </summary>
        public void ReconnectingStateChange(bool isReconnectingStarted)
        {
            mainWindowContext.MainWindow.Dispatcher.Invoke(() =>
            {
                return IsReconnecting = isReconnectingStarted;
            });
        }



        /// <summary>
        /// Returns to the pairing slide, which also restarts the phone search. Exceptions from the
        /// dispatcher are swallowed.
        /// </summary>
        public void ConnectionDropped()
        {
            try
            {
                MainWindowContext.MainWindow.Dispatcher.Invoke(() =>
                {
                    GoToSlide(SlideNames.PhonePairing);
                });
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Only a true value moves to the ready slide. The headset check is triggered whether the
        /// connection came up or went down.
        /// </summary>
        public void ConnectionChanged(bool isConnected)
        {
            try
            {
                if (isConnected)
                {
                    MainWindowContext.MainWindow.Dispatcher.Invoke(GoToMainVridge);
                }
                OculusHelper.Instance.TriggerCheckNow();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Runs for the life of the process and repeats every 4 seconds. It reads the popup flag
        /// without locking, so a change made on the UI thread takes effect on a later pass.
        /// </summary>
        void NICDiscoveryThread()
        {
            while (true)
            {
                if (isConnectionSelectionPopupVisible)
                {
                    RefreshNICList();
                }
                RefreshAwaitingText();
                Thread.Sleep(4000);
            }
        }

        /// <summary>
        /// Called from both threads, and it uses the field directly rather than the property. With
        /// no adapter chosen, it shows the not-configured text.
        /// </summary>
        void RefreshAwaitingText()
        {
            if (selectedNic == null)
            {
                AwaitingConnectionText = "Connection not configured";
            }
            else
            {
                AwaitingConnectionText = "Awaiting connection at: " + selectedNic.ListenAdress;
            }
            RaisePropertyChanged(() => AwaitingConnectionText);
        }
    }
}
