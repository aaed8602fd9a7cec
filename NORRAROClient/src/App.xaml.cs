/*
 * Starts the client as a single instance. An optional URI command-line argument is turned into a
 * message. A named mutex then decides the path: a second launch forwards that message to the
 * running copy and exits, while the first copy starts the message receiver, queues its own
 * command, checks for updates, and initializes the embedded browser and crypto. The static
 * constructor hooks assembly loading, so listed assemblies are strong-name checked as they load,
 * and computes the machine id. Exit and crash handlers shut the browser down, and only the mutex
 * owner releases the mutex and stops the receivers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using CefSharp;
using NORRARO.ClientCommunication;
using NORRARO.Shared.Config;
using NORRAROClient.Helpers;
using NORRAROClient.Utilities;
using NORRAROClient.VRModeCommunication;
using MessageBox = System.Windows.MessageBox;
using MessageType = NORRARO.ClientCommunication.MessageType;

namespace NORRAROClient {
    public partial class App : System.Windows.Application {
        /// <summary>
        /// Stays null if hardware ID generation throws; the error is logged and a message box is
        /// shown, but startup continues.
        /// </summary>
        internal static string MachineId = null;

        /// <summary>
        /// Set to true only in a launch that found the mutex already held, just before that process
        /// exits.
        /// </summary>
        public static bool ShouldShutdown = false;
        
        DispatcherTimer clientUpdateTimer;

        /// <summary>
        /// Released in OnExit only when mutexOwned is true, since ReleaseMutex throws for a thread
        /// that does not own the mutex.
        /// </summary>
        Mutex singleInstantionMutex;
        const string mutexName = "vresingleinstancemutexabbd";
        bool mutexOwned = false;

        /// <summary>
        /// Only assemblies whose simple name exactly matches an entry here are strong-name checked;
        /// all others load without the check.
        /// </summary>
        static readonly List<string> assembliesToVerify = new List<string> {
            "NORRARO.Shared.Config",
            "NORRARO.WebAPI.Contracts",
            "NORRARO.WebAPI.Proxy"
        };

        /// <summary>
        /// Native strong-name check from the runtime: it takes the assembly file path and an input
        /// flag byte, and writes output flags back by reference.
        /// </summary>
        [DllImport("mscoree.dll")]
        public static extern bool StrongNameSignatureVerificationEx([MarshalAs(UnmanagedType.LPWStr)]string wszFilePath, byte dwInFlags, ref byte pdwOutFlags);

        void StartupHandler(object sender, StartupEventArgs e) {
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Runs before App is first used, so the AssemblyLoad hook is in place for assemblies
        /// loaded afterwards.
        /// </summary>
        static App() {
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
            
            try { MachineId = HardwareReporter.GenerateMachineID(); }
            catch (Exception ex) {
                Logger.Error(ex.ToString());
                System.Windows.Forms.MessageBox.Show("Critical system error. VRidge will not work. Please send files in CyvoVex/logs/ folder to support@company.example.");
            }
        }

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            // Makes relative paths resolve against the executable's folder, whatever directory the
            // process was started from.
            Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            
            string[] args = Environment.GetCommandLineArgs();

            List<string> segments = null;
            if (args.Count() > 1) {
                try {
                    var uri = new Uri(args[1]);
                    segments = new List<string>();
                    segments.Add(uri.Authority);
                    if (uri.Segments.Count() > 1)
                        segments.Add(uri.Segments[1]);
                }
                catch (UriFormatException) {
                    // No URI. Not a problem. We will just not use this.
                }
            }

            var command = new NorraroMessage();
            // With no parsed segments, command stays a plain new message.
            if (segments != null && segments.Count > 0) {
                switch (segments[0]) {
                    case "rungame":
                        command.Type = MessageType.StartGame;
                        int parameter;
                        // A missing or non-numeric id leaves Parameter at its default while Type
                        // stays StartGame.
                        if (segments.Count > 1 && int.TryParse(segments[1], out parameter)) {
                            command.Parameter = parameter;
                        }
                        // A rungame Parameter of -1 is sent as ShowUp instead of a run request.
                        if (command.Parameter == -1) {
                            command.Type = MessageType.ShowUp;
                        }
                        break;
                    case "uploadgame":
                        int gameId;
                        // Without a numeric id, command is left as the plain new message.
                        if (segments.Count > 1 && int.TryParse(segments[1], out gameId)) {
                            command = new NorraroMessage(gameId, MessageType.UploadGame);
                        }
                        break;
                    case "refreshservices":
                        command = new NorraroMessage(MessageType.RefreshPremiumServices);
                        break;
                    case "steamvr":
                        command = new NorraroMessage(MessageType.RunSteamvr);
                        break;
                    default:
                        command.Type = MessageType.ShowUp;
                        break;
                }
            }

            //restarting check
            if (args.Length > 1 && Array.IndexOf(args, "-restart") != -1) {
                //hack-fix launching mmultiple clients
                int currentID = Process.GetCurrentProcess().Id;
                string exeFullName = AppDomain.CurrentDomain.FriendlyName;
                // FriendlyName ends in ".exe", so the last four characters are removed, e.g.
                // "NORRAROClient.exe" becomes "NORRAROClient", which is the name the process lookup
                // expects.
                var processes = Process.GetProcessesByName(exeFullName.Remove(exeFullName.Length - 4));
                foreach (var p in processes) {
                    if (p.Id != currentID)
                        p.WaitForExit(3000);
                }
            }

            // With initiallyOwned true, only the process that creates the named mutex gets
            // ownership; mutexOwned is false when another process already holds it.
            singleInstantionMutex = new System.Threading.Mutex(true, mutexName, out mutexOwned);
            if (!mutexOwned) {
                ShouldShutdown = true;
                // With no usable command, ShowUp is still sent so the running copy hears about
                // this launch.
                if (command.Type != MessageType.Empty) {
                    InterprocessCommunicationHelper.Instance.SendMessage(command);
                }
                else {
                    InterprocessCommunicationHelper.Instance.SendMessage(new NorraroMessage(MessageType.ShowUp));
                }
                
                // Exits at once, so a second copy never starts the receiver, updater or browser.
                Environment.Exit(0);
            } else {
                // Only the owning copy listens, so messages from later launches reach it.
                InterprocessCommunicationHelper.Instance.StartReceiver();

                // The first copy queues its own command locally. RefreshPremiumServices and Empty are
                // not queued.
                if (command.Type != MessageType.Empty && command.Type != MessageType.RefreshPremiumServices) {
                    InterprocessCommunicationHelper.Instance.LocalMessages.Add(command);
                }
            }

            if (args.Length > 1) {
                // "-updatessource value" overrides the update source; it is ignored when it is the
                // last argument.
                int i = Array.IndexOf(args, "-updatessource");
                if (i != -1 && args.Length > i + 1) {
                    ClientUpdateHepler.Instance.SetSourceManually(args[i + 1]);
                }
            }

            // One update attempt runs now, then periodic checking starts.
            ClientUpdateHepler.Instance.TryToUpdate(true);
            ClientUpdateHepler.Instance.StartCheckingForUpdates();

            InitCefSharp();

            AssymetricCrypto.InitPublic();

            var file = Assembly.GetExecutingAssembly().Location;

            AdminOperationsHelper.Instance.CheckProtocole(file);
            AdminOperationsHelper.Instance.CheckPermissions();
        }

        static void InitCefSharp() {
            // If initialization returns false, startup continues after the message and only online
            // features are lost.
            if (!Cef.Initialize(new CefSettings() {
                UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.130 Safari/537.36 CyvoVex",
                CefCommandLineArgs = {
                    {"disable-gpu-compositing", "1"},
                }
            })) {
                MessageBox.Show("Web browser failed to load. You need to restart application to use online features. Game library will continue to work.");
            }
        }
        
        protected override void OnExit(ExitEventArgs e) {
            base.OnExit(e);
            Cleanup();

            // Only the copy that owns the mutex started the receiver, so it alone stops it.
            if (mutexOwned) {
                singleInstantionMutex.ReleaseMutex();
                InterprocessCommunicationHelper.Instance.StopReceiver();

                VRCommunicationManager.Instance.Stop();
            }
        }

        static void Cleanup() {
            Cef.Shutdown();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // Non-Exception objects are logged as a generic exception. Initialized is checked so
            // games are saved only when the manager was set up.
            Logger.Crash(e.ExceptionObject as Exception ?? new Exception("Unknown exception"));
            if (GamesManager.Initialized)
                GamesManager.Instance.SaveGamesManager();
            Cleanup();
        }

        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
            var currentAssembly = args.LoadedAssembly;
            var assemblyName = currentAssembly.GetName().Name;

            // Unlisted names return at once. A listed assembly that fails verification is logged,
            // reported and ends the process with exit code -1564.
            if (false == assembliesToVerify.Contains(assemblyName)) {
                return;
            }
            if (!VerifyStrongSignature(currentAssembly)) {
                Logger.Error("CyvoVex integrity could not be validated. Please try reinstalling CyvoVex or contacting us if you already did.");
                MessageBox.Show("CyvoVex integrity could not be validated. Please try reinstalling CyvoVex or contacting us if you already did.");
                Environment.Exit(-1564);
            }
        }

        private static bool VerifyStrongSignature(Assembly assembly) {
            Logger.Debug("Verifying: " + assembly.FullName);
            byte pdwOutFlags = 0;
            // Checks the file at the assembly's Location, with 1 as the input flag, and logs the
            // result before returning it.
            bool result = StrongNameSignatureVerificationEx(assembly.Location, 1, ref pdwOutFlags);
            Logger.Debug(assembly.FullName + " validity: " + result);
            return result;
        }
    }
}
