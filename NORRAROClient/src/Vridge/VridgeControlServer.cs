/*
 * Runs the desktop side of the phone link. The constructor starts a background loop that
 * broadcasts on the selected network interface while Searching. It also starts a thread that
 * accepts TCP clients on the listener created by SetConnection and passes registration packets to
 * ReceivePhoneRegistration. A phone whose name is already in acceptedPhones is accepted at once; a
 * new one raises NewPhoneConnected and waits for RespondToPhoneRegistration. An accepted phone
 * gets a control channel and a ping-probed MTU. The streaming executable is then launched on a
 * worker thread by StartGameWithVridge or StartSteamvrWithVridge, with State coordinating every
 * step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using NORRAROClient.Helpers;
using NORRAROClient.ViewModels.ModelVM;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.Transmission.Packets;
using NORRAROClient.Utilities;
using NORRAROClient.Views;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using NORRARO.Vridge.Transmission.Packets.Payloads;
using NORRAROClient.ViewModels.ViewVM;

namespace NORRAROClient.Vridge
{
    public class VridgeControlServer
    {
        /// <summary>
        /// ReceivePhoneRegistration refuses phones that report a lower ProtocolVersion or that send
        /// the old registration packet type.
        /// </summary>
        public const int RequiredProtocolVersion = 540;

        /// <summary>
        /// The background loops read this state to decide whether to broadcast or accept
        /// registrations. Closing ends both loops.
        /// </summary>
        public enum ConnectionState
        {
            Awaiting,
            ChoosingConnection,
            Searching,
            ProcessingNew,
            PendingConfirmation,
            Estabilished,
            Streaming,
            Closing,
        }

        NORRAROClient.ViewModels.VridgeVM viewModel;
        PhoneClient connectedPhone;

        /// <summary>
        /// Holds the names of phones accepted during this instance's lifetime. A phone that
        /// reconnects with a name in this list is accepted without asking the user again.
        /// FindNewPhone(true) clears the list.
        /// </summary>
        List<string> acceptedPhones = new List<string>();

        TcpListener listener;

        public event EventHandler<PhoneRegInfo> NewPhoneConnected;
        public event EventHandler ServerDying;

        /// <summary>
        /// This executable is launched for the probe, streaming and cleanup runs; the arguments
        /// come from StartupOptions.BuildCommandLine.
        /// </summary>
        public string vridgeExePath = "VRidge.exe";

        public static VridgeControlServer LastActiveServerInstance { get; private set; }

        ConnectionState state;
        Process activeVridgeServer;
        NetworkInterfaceControllerVM netInterfaceToUse;

        /// <summary>
        /// MTU is static, so the value found by CheckMTU is shared by every instance and passed on
        /// each launch command line. 1472 is the first size probed, and minimalMTU is the floor.
        /// </summary>
        public static int MTU = 1472;
        static int minimalMTU = 576;

        public static int RestartCounter = 0;

        /// <summary>
        /// listenerFixCounter counts consecutive failed accepts for this instance.
        /// listenerFixCriticalFlag is static and is never reset once set, so it carries over to any
        /// later instance.
        /// </summary>
        int listenerFixCounter = 0;
        /// <summary>
        /// isVersionMismatchMessageShown is true while the out-of-date message box is open, and
        /// Broadcast skips broadcasting during that time.
        /// </summary>
        static bool isVersionMismatchMessageShown = false;
        static bool listenerFixCriticalFlag = false;

        public VridgeControlServer(NORRAROClient.ViewModels.VridgeVM vm)
        {
            this.viewModel = vm;
            // Awaiting is also the default value of the enum field, so this assignment hits the
            // setter's early return and does not notify the view model.
            State = ConnectionState.Awaiting;
            var newThread = new Thread(Broadcast)
            {
                IsBackground = true
            };
            newThread.Start();
            Helpers.OculusHelper.Instance.RegisterVridgeControl(this);
            LastActiveServerInstance = this;
            // The accept thread idles in 1-second sleeps until SetConnection creates a listener.
            AwaitClients();
            try
            {
                HardwareReporter.SeedMFTList(MFUtils.GetAvailableH264MFTs(false));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to seed MFT data: " + e);
            }
        }

        public static void KillVridge()
        {
            // Requests a shutdown only by writing an empty marker file; no process is terminated
            // here.
            File.WriteAllText("Config/exitrequested.vdg", "");
        }

        /// <summary>
        /// Finalizer, run on the garbage collector's finalizer thread. Switching to Closing makes
        /// Broadcast and WaitingForClient leave their loops at their next state check.
        /// </summary>
        ~VridgeControlServer()
        {
            State = ConnectionState.Closing;
            try
            {
                listener?.Stop();
            }
            catch (Exception)
            {
                listener?.Stop();
            }
            ServerDying?.Invoke(this, null);
            ExternalStatusTracker.Dispose();
        }

        internal ConnectionState State
        {
            get => state;
            private set
            {
                // Assigning the current state again is ignored, so the view model hears only real
                // transitions. It receives true only for Estabilished, so moving into Streaming
                // reports false.
                if (value == state)
                    return;
                Logger.Debug($"VRidge state transition from {state} to {value}");
                state = value;
                viewModel.ConnectionChanged(value == ConnectionState.Estabilished);
            }
        }

        internal bool IsVridgeOnline => State == ConnectionState.Estabilished || State == ConnectionState.Streaming;

        public void RespondToPhoneRegistration(bool isAccepted)
        {
            // Without a pending phone there is nothing to answer.
            if (connectedPhone == null)
                return;

            try
            {
                connectedPhone.RespondToPhoneRegistration(isAccepted);
                if (isAccepted)
                {
                    acceptedPhones.Add(connectedPhone.Name);

                    // The control channel starts before the state changes. ConectionDropped is the
                    // callback the phone's reader thread runs after repeated read failures.
                    connectedPhone.StartControlChannel(this.ConectionDropped);
                    State = ConnectionState.Estabilished;

                    // If a streaming process is still running, the phone is being re-accepted
                    // mid-session: it gets the reconnect game-starting packet and the state goes
                    // back to Streaming. Otherwise the MTU is probed against the phone's address
                    // and sent to it ahead of any launch.
                    if (activeVridgeServer != null && !activeVridgeServer.HasExited)
                    {
                        connectedPhone.NotifyGameStarting(true);
                        State = ConnectionState.Streaming;
                    }
                    else
                    {
                        CheckMTU(connectedPhone.Address);
                        connectedPhone.SendMTU(MTU);
                    }

                    ExternalStatusTracker.SetStatus(true);
                }
                else
                    FindNewPhone();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to respond to client.", e);
                // Any failure while answering, including an exception from the MTU ping, drops
                // this phone and returns to searching.
                FindNewPhone();
            }
        }

        /// <summary>
        /// Runs on the PhoneClient reader thread and puts the server back into Searching. It then
        /// polls State every 500 ms for 10 rounds, about 5 seconds. If a registration brings the
        /// state to Estabilished or Streaming within that window, the drop counts as a reconnect.
        /// Otherwise the view model is told the connection dropped, and the external status is set
        /// to false.
        /// </summary>
        void ConectionDropped()
        {
            Logger.Error("VRidge control connection has been dropped.");
            FindNewPhone();
            viewModel.ReconnectingStateChange(true);
            //Short reconnection window
            for (var i = 0; i < 10; i++)
            {
                if (State == ConnectionState.Estabilished || State == ConnectionState.Streaming)
                {
                    Logger.Debug("Client reconnected before hard timeout.");
                    viewModel.ReconnectingStateChange(false);
                    return;
                }

                Thread.Sleep(500);
            }
            
            Logger.Debug("Client did not reconnect.");
            viewModel.ConnectionDropped();
            viewModel.ReconnectingStateChange(false);
            ExternalStatusTracker.SetStatus(false);
        }

        /// <summary>
        /// Setting Searching turns broadcasting back on and lets WaitingForClient pass the next
        /// registration to ReceivePhoneRegistration. Passing true also forgets previously accepted
        /// phones, so each of them must be confirmed again.
        /// </summary>
        public void FindNewPhone(bool clearPreAcceptedPhoneList = false)
        {
            if (clearPreAcceptedPhoneList)
                acceptedPhones.Clear();

            connectedPhone?.Disconnect();
            connectedPhone = null;
            State = ConnectionState.Searching;
        }

        public void StartGameWithVridge(string path, Action exitCallback = null, string analitycsGameName = null)
        {
            // The analytics event is sent before the state check, so it is recorded even when the
            // launch is refused.
            GAHelper.Instance.SendVRidgeEvent("VRidge game started", analitycsGameName ?? "Custom");
            try
            {
                // Only an accepted, idle phone qualifies. Streaming is refused as well, so a
                // second launch cannot start while one is running.
                if (State != ConnectionState.Estabilished)
                    throw new InvalidOperationException("VRidge mobile cannot be reached.");

                Logger.Debug("VRidge startup requested for: " + path);

                // The per-user file path is ConfigDirectory, then a folder named after the
                // logged-in user's Email, then PremiumFileName.
                var loggedUserName = LoggedUserHelper.Instance.LoggedUser.Email;
                var premiumFilePath = Path.Combine(
                    Path.Combine(SettingsHelper.Instance.ConfigDirectory, loggedUserName),
                    ViewModels.UserViewModel.PremiumFileName);

                // The capture command line carries the MTU and the local and remote addresses of
                // the phone's control socket.
                var cmdLine = StartupOptions.BuildCommandLine(
                    StartupOptions.StartupType.StartCaptureHook, premiumFilePath,
                    loggedUserName, applicationToLaunch: path, mtuValue: MTU,

                    localIp: (connectedPhone.Socket.Client.LocalEndPoint as IPEndPoint)?.Address.ToString(),
                    phoneIp: (connectedPhone.Socket.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString());

                var probeLine = StartupOptions.BuildCommandLine(
                    StartupOptions.StartupType.Probe, premiumFilePath,
                    loggedUserName, applicationToLaunch: path);

                // The launch and the wait for the process run on a background thread, so this
                // method returns at once. exitCallback runs from that thread when the process ends
                // or the launch fails.
                var newThread = new Thread(() =>
                {
                    var canWriteWithoutAdmin = false;



                    try
                    {
                        // A probe run of the executable, given up to 5 seconds, decides whether
                        // the real launch and a later cleanup must use the runas verb.
                        canWriteWithoutAdmin = ProbeCanWrite(probeLine);
                        Logger.Debug("Can launch VRidge without admin rights: " + canWriteWithoutAdmin);
                        StartVridgeProcess(cmdLine, Path.GetFileNameWithoutExtension(path), canWriteWithoutAdmin);
                        State = ConnectionState.Streaming;

                        // Blocks the worker thread until the streaming process exits.
                        // activeVridgeServer is null if Process.Start returned no process.
                        activeVridgeServer?.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        HandleVridgeStartError(e);
                    }
                    finally
                    {
                        // A non-zero exit code triggers a cleanup run of the executable with the
                        // CleanupCaptureHook arguments, elevated when the probe failed. Exit code
                        // -402 first shows the trial-ended message.
                        if (activeVridgeServer != null && activeVridgeServer.HasExited && activeVridgeServer.ExitCode != 0)
                        {
                            if (activeVridgeServer.ExitCode == -402)
                                OnTimeExpired();

                            Logger.Debug("VRidge cleanup requested");
                            var cleanup = new ProcessStartInfo(vridgeExePath,
                                StartupOptions.BuildCommandLine(
                                    StartupOptions.StartupType.CleanupCaptureHook, applicationToLaunch: path));
                            if (!canWriteWithoutAdmin)
                                cleanup.Verb = "runas";
                            Process.Start(cleanup);
                        }
                        // Only Streaming is rolled back to Estabilished. If the phone dropped in
                        // the meantime and the state is Searching, it stays Searching.
                        if (State == ConnectionState.Streaming)
                            State = ConnectionState.Estabilished;

                        // Once this is cleared, RespondToPhoneRegistration no longer treats a
                        // reconnecting phone as mid-session.
                        activeVridgeServer = null;
                        exitCallback?.Invoke();
                    }
                })
                {
                    IsBackground = true
                };
                newThread.Start();
            }
            catch (Exception e)
            {
                // Failures before the thread starts, such as the state check, are reported here,
                // so exitCallback still runs on this path.
                HandleVridgeStartError(e);
                exitCallback?.Invoke();
            }
        }

        void OnTimeExpired()
        {
            MessageBox.Show(@"VRidge trial session ended. Please unlock VRidge for unlimited session time.");
        }

        public void StartSteamvrWithVridge(Action exitCallback = null)
        {
            string analyticsGameName = "SteamVR";
            // Follows the same flow as StartGameWithVridge, with two differences. No probe is made
            // and the process is always started without runas. On exit, only -402 is acted on, and
            // no cleanup run is started.
            GAHelper.Instance.SendVRidgeEvent("VRidge for SteamVR started", analyticsGameName ?? "Custom");
            try
            {
                if (State != ConnectionState.Estabilished)
                    throw new InvalidOperationException("VRidge mobile cannot be reached.");

                var loggedUserName = LoggedUserHelper.Instance.LoggedUser.Email;
                var premiumFilePath = Path.Combine(
                    Path.Combine(SettingsHelper.Instance.ConfigDirectory, loggedUserName),
                    ViewModels.UserViewModel.PremiumFileName);

                var cmdLine = StartupOptions.BuildCommandLine(
                    StartupOptions.StartupType.SteamVR, premiumFilePath,
                    loggedUserName, mtuValue: MTU,
                    localIp: (connectedPhone.Socket.Client.LocalEndPoint as IPEndPoint)?.Address.ToString(),
                    phoneIp: (connectedPhone.Socket.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString());

                var newThread = new Thread(() =>
                {
                    try
                    {
                        StartVridgeProcess(cmdLine, "SteamVR", true);
                        State = ConnectionState.Streaming;

                        activeVridgeServer?.WaitForExit();

                        if (activeVridgeServer != null && activeVridgeServer.HasExited && activeVridgeServer.ExitCode == -402)
                        {
                            OnTimeExpired();
                        }
                    }
                    catch (Exception e)
                    {
                        HandleVridgeStartError(e);
                    }
                    finally
                    {
                        if (State == ConnectionState.Streaming)
                            State = ConnectionState.Estabilished;

                        activeVridgeServer = null;
                        exitCallback?.Invoke();
                    }
                })
                {
                    IsBackground = true
                };
                newThread.Start();
            }
            catch (Exception e)
            {
                HandleVridgeStartError(e);
                exitCallback?.Invoke();
            }
        }

        void HandleVridgeStartError(Exception x)
        {
            Logger.Error("VRidge couldn't be started.", x);
            MessageBox.Show(
                "VRidge could not start. You might need to restart mobile app and/or CyvoVex and try again.\n" + x.Message);
        }

        /// <summary>
        /// Starts the process, then sends the non-reconnect game-starting packet to the phone. It
        /// then creates and shows the hosting window on the main window's UI thread through
        /// Dispatcher.Invoke, because callers run this on a worker thread.
        /// </summary>
        void StartVridgeProcess(string cmdLine, string appName, bool canWriteWithoutAdmin)
        {
            var startInfo = new ProcessStartInfo(vridgeExePath, cmdLine);
            if (!canWriteWithoutAdmin)
            {
                //VRidge needs administrative rights to create config files.
                startInfo.Verb = "runas";
            }
            startInfo.WindowStyle = ProcessWindowStyle.Minimized;

            activeVridgeServer = Process.Start(startInfo);

            connectedPhone.NotifyGameStarting(false);

            viewModel.MainWindowContext.MainWindow.Dispatcher.Invoke(() =>
            {
                var hoster = new VridgeHoster(activeVridgeServer, appName);
                hoster.Show();
                hoster.BringIntoView();
            });
        }

        /// <summary>
        /// Returns true only if the probe process exits within 5000 ms with code 0. A timeout, a
        /// non-zero code or no process at all counts as needing elevation.
        /// </summary>
        bool ProbeCanWrite(string cmdLine)
        {
            var process = Process.Start(new ProcessStartInfo(vridgeExePath, cmdLine) { WindowStyle = ProcessWindowStyle.Minimized });
            process?.WaitForExit(5000);

            if (process != null && process.HasExited && process.ExitCode == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Checks State every 200 ms and leaves the loop once it is Closing. It broadcasts only
        /// while Searching with an interface selected and no version-mismatch message open.
        /// Broadcast errors are logged, and the broadcast is retried on the next tick.
        /// </summary>
        void Broadcast()
        {
            while (true)
            {
                if (State == ConnectionState.Closing)
                    break;

                if (State == ConnectionState.Searching && netInterfaceToUse != null && !isVersionMismatchMessageShown)
                {
                    try
                    {
                        netInterfaceToUse.Broadcast();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("UDP Broadcast failed\n" + e);
                    }
                }

                Thread.Sleep(200);
            }
        }

        void AwaitClients()
        {
            var newThread = new Thread(WaitingForClient)
            {
                IsBackground = true
            };
            newThread.Start();
        }

        /// <summary>
        /// Handles one client at a time. Its first packet must arrive within 5000 ms and be a
        /// registration packet received while Searching; anything else closes the connection.
        /// </summary>
        void WaitingForClient()
        {
            while (State != ConnectionState.Closing)
            {
                TcpClient tcpClient = null;
                try
                {
                    if (listener == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    Logger.Debug("Awaiting mobile client.");
                    try
                    {
                        tcpClient = this.listener.AcceptTcpClient();
                    }
                    catch (InvalidOperationException e)
                    {
                        Logger.Warning("Can't accept clients: " + e);
                        Thread.Sleep(500);
                        // Once the counter passes 10, about 5 seconds at 500 ms per retry, the
                        // listener is dropped through SetConnection(null) and the connection
                        // selection popup is shown. Only a successful accept resets the counter,
                        // so after a new listener is set, its next accept failure goes straight to
                        // the critical branch. That branch shows a message and throws, ending this
                        // thread.
                        listenerFixCounter++;
                        if (listenerFixCounter > 10)
                        {
                            if (listenerFixCriticalFlag)
                            {
                                MessageBox.Show("Critical error has occured. Please send clientLogs.txt from CyvoVex/logs folder to team@vendor.example if this error repeats.");
                                throw new InvalidOperationException("Listening failure", e);
                            }

                            Logger.Warning("Retry count exceeded. Attempting to restart server.");
                            GAHelper.Instance.SendVRidgeError("TCPClient can't accept", State.ToString());
                            listenerFixCriticalFlag = true;
                            SetConnection(null);
                            State = ConnectionState.Searching;
                            viewModel.IsConnectionSelectionPopupVisible = true;
                        }
                        continue;
                    }

                    // A successful accept ends the failure streak.
                    listenerFixCounter = 0;

                    if (State == ConnectionState.Closing)
                        break;

                    var netStream = tcpClient.GetStream();

                    Logger.Debug("Mobile client connecting: " +
                                 (tcpClient.Client.RemoteEndPoint as IPEndPoint)?.Address);
                    
                    var recvPacket = netStream.ReadPacket(5000);
                    if ((recvPacket.Type == PacketType.PacketRegistryDataOld || recvPacket.Type == PacketType.PacketRegistryData)
                        && State == ConnectionState.Searching)
                    {
                        ReceivePhoneRegistration(recvPacket, tcpClient);
                    }
                    else
                    {
                        // A registration arriving while not Searching, or any other first packet,
                        // is closed. The state falls back to Searching unless a phone is already
                        // Estabilished or Streaming.
                        if (!IsVridgeOnline)
                            State = ConnectionState.Searching;
                        tcpClient.Close();
                        Logger.Debug("Unknown hello message. Ignoring.");
                    }
                }
                catch (System.IO.IOException)
                {
                    // An IOException from the hello read, such as a timeout or a closed
                    // connection, only closes that client; the loop keeps accepting.
                    tcpClient?.Close();
                    Logger.Info("Connection closed, possibly by direct connect ping. Reopening.");
                }
                catch (SocketException)
                {
                    // Stopping the listener in SetConnection interrupts a blocked AcceptTcpClient;
                    // the loop then retries with whatever listener is current.
                    Logger.Info("Control socket restarting.");
                }
                catch (ObjectDisposedException)
                {
                    Logger.Info("Control socket restarting.");
                }
                catch (Exception e)
                {
                    Logger.Info("Waiting for client dropped with unknown error: " + e);
                    // Any other exception is rethrown out of this background thread, ending the
                    // accept loop.
                    throw;
                }
            }
        }

        /// <summary>
        /// MessageBox.Show blocks the accept thread until the user dismisses it. While the box is
        /// open the flag is true, which pauses Broadcast and stops a second mismatching phone from
        /// opening another box.
        /// </summary>
        void DisplayVersionMismatch()
        {
            if (!isVersionMismatchMessageShown)
            {
                isVersionMismatchMessageShown = true;
                MessageBox.Show(
                    "Mobile app is out of date. \n\nPlease update VRidge from Google Play. If you don't see any updates try restarting Google Play or phone itself.");
                isVersionMismatchMessageShown = false;
            }
        }

        void ReceivePhoneRegistration(Packet packet, TcpClient client)
        {
            // A refused phone is still wrapped in a PhoneClient named "Android", so that
            // RespondToPhoneRegistration(false) can send the deny packet through it. That call
            // then disconnects the phone via FindNewPhone.
            PhoneRegInfo inPacket = new PhoneRegInfo();
            try
            {
                if (packet.Type == PacketType.PacketRegistryDataOld)
                    throw new InvalidOperationException($"Protocol v{RequiredProtocolVersion} required. Phone supports <undefined>.");
                
                inPacket = new PhoneRegInfo(packet);
                
                if (inPacket.ProtocolVersion < RequiredProtocolVersion)
                {
                    throw new InvalidOperationException($"Protocol v{RequiredProtocolVersion} required. Phone supports v{inPacket.ProtocolVersion}.");
                }
            }
            catch (InvalidOperationException e)
            {
                Logger.Info("Version mismatch: " + e);
                connectedPhone?.Disconnect();
                connectedPhone = new PhoneClient("Android", client, this);
                RespondToPhoneRegistration(false);

                DisplayVersionMismatch();
                return;
            }
            catch (Exception e)
            {
                connectedPhone?.Disconnect();
                connectedPhone = new PhoneClient("Android", client, this);
                RespondToPhoneRegistration(false);

                Logger.Info("Phone init packet cannot be decoded: " + e);
                return;
            }
            

            // Only one phone is tracked at a time, so any previous phone is disconnected before
            // the new one replaces it.
            connectedPhone?.Disconnect();
            connectedPhone = new PhoneClient(inPacket.PhoneName, client, this);

            // Acceptance depends only on the phone name the phone reports.
            if (acceptedPhones.Contains(connectedPhone.Name))
            {
                Logger.Debug("Previously accepted client reconnecting: " + inPacket.PhoneName);
                RespondToPhoneRegistration(true);
            }
            else
            {
                Logger.Debug("New client connecting: " + inPacket.PhoneName);
                NewPhoneConnected?.Invoke(this, inPacket);
                // The user's answer arrives later through RespondToPhoneRegistration, which acts
                // on the connectedPhone stored here.
                State = ConnectionState.PendingConfirmation;
            }
        }

        /// <summary>
        /// Switches the listening interface. It drops any phone and stops the old listener. Unless
        /// value is null, it starts a new listener on the shared port: for an Automatic interface
        /// it binds to all addresses, otherwise to the interface's ListenIP. With a null value, the
        /// accept thread idles until a listener exists again.
        /// </summary>
        public void SetConnection(NetworkInterfaceControllerVM value)
        {
            netInterfaceToUse = value;
            FindNewPhone();

            connectedPhone?.Disconnect();

            listener?.Stop();

            if (value == null)
            {
                listener = null;
                return;
            }

            listener = netInterfaceToUse.Type == NetworkInterfaceControllerVM.NICType.Automatic
                ? new TcpListener(IPAddress.Any, Endpoints.CyvovexClientServerPort)
                : new TcpListener(netInterfaceToUse.ListenIP, Endpoints.CyvovexClientServerPort);
            listener.Start();
        }

        /// <summary>
        /// Finds the largest ping payload that reaches the phone unfragmented. Starting at 1472, it
        /// pings with a 200 ms timeout, drops 16 bytes after each failure and stops at the first
        /// success. For example, two PacketTooBig replies lead to sizes 1456, then 1440. If every
        /// probe fails, 1472 − 16 × 56 = 576 ends the loop with 576. A null reply sets 1200
        /// instead.
        /// </summary>
        void CheckMTU(IPAddress clientIP)
        {
            Logger.Info("Starting MTU discovery.");
            int mtu = 1472;
            while (mtu > minimalMTU)
            {
                var ping = new Ping();
                // The options are TTL 128 with dontFragment set, so an oversized packet is
                // rejected rather than split.
                var opts = new PingOptions(128, true);
                var reply = ping.Send(clientIP, 200, new byte[mtu], opts);
                ping.Dispose();

                if (reply == null)
                {
                    Logger.Info("Ping response not receieved. Falling back to 1200.");
                    mtu = 1200;
                    break;
                }

                if (reply.Status == IPStatus.PacketTooBig)
                {
                    mtu -= 16;
                    Logger.Info("MTU too large, trying with " + mtu);
                    continue;
                }

                if (reply.Status == IPStatus.Success)
                {
                    break;
                }

                mtu -= 16;
            }

            if (mtu < minimalMTU)
                mtu = minimalMTU;

            Logger.Info("MTU set to " + mtu);
            // The result is stored in the static MTU, which later launches pass on their command
            // lines.
            MTU = mtu;
        }

        public void ResetTracking()
        {
            // Forwards the request to the connected phone; with no phone, nothing happens.
            connectedPhone?.ResetTracking();
        }


    }
}
