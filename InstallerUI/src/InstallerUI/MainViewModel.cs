/*
 * Drives the installer screens from the bootstrapper engine's callbacks. The core package's
 * detected state picks install or uninstall and the first tab, and the commands step through the
 * terms, licence and folder tabs before calling Plan. PlanComplete hands the chosen folder to the
 * engine and calls Apply. Cache and execute callbacks fill per-package dictionaries, which
 * RecalculateProgress folds into one percentage and a megabyte count, while the canceled flag
 * makes later callbacks answer Cancel. HandleComplete picks the final tab and the flag that
 * decides the exit code.
 */
using System;
using System.Xml.Linq;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using InstallerUI.Model;
using System.Linq;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Forms;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace InstallerUI
{
    /// <summary>
    /// The MainViewModel class sits between the UI and the bootstrapper to keep bootstrapper logic out of the UI.
    /// 
    /// It reads the bundle's package data, reacts to the bootstrapper's events, and exposes the
    /// state and commands the UI binds to, such as the chosen install directory, progress and the current tab.
    /// </summary>
    class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// CurrentTab stores these members as plain integers, so their order fixes the numbers the
        /// view receives. The view model sets CurrentTab only through SetTab.
        /// </summary>
        private enum Tabs
        {
            TOS = 0,
            EULA,
            DIRECTORY,
            PROGRESS,
            INSTALL_SUCCESS,
            ERROR,
            CANCELED,
            UNINSTALL_SUCCESS
        }

        private string downloadAmount;
        private bool canInstall;
        private bool canUninstall;
        private bool canCancel;
        private string installDir;
        private bool isWorking;
        private bool canExit;
        private int currentTab;
        private string progressPercentage;
        private string progressInfo;
        private string installButtonText;
        private float progress;

        private bool contentVisible;

        /// <summary>
        /// True after a successful install or uninstall. OnExitCommand reads it to quit with 0.
        /// </summary>
        private bool succesfullyInstalled;
        /// <summary>
        /// Set by OnCancel. Callbacks check it to stop updating the UI and to answer Cancel to the
        /// engine.
        /// </summary>
        private bool canceled;

        private bool errorOcurred;

        /// <summary>
        /// Holds only the first ApplyPhaseCount value, since that handler unsubscribes itself.
        /// </summary>
        private int phaseCount;

        /// <summary>
        /// Bytes of every uncompressed package planned for install, as added in
        /// PlanPackageComplete. It is the right-hand figure of DownloadAmount.
        /// </summary>
        private long totalDownloadSize = 0;

        /// <summary>
        /// Set by UninstallCommand. It switches progress to the engine's overall percentage, makes
        /// ExecuteBegin close running instances and makes cache progress events be ignored.
        /// </summary>
        private bool uninstalling;
        /// <summary>
        /// Last overall cache percentage from CacheAcquireProgress. RecalculateProgress applies
        /// this one value to every package entry.
        /// </summary>
        private int cacheProgress;

        /// <summary>
        /// Keyed by package id. Slot 0 is set to 100 when that id's cache acquire completes; slot 1
        /// holds its latest execute percentage.
        /// </summary>
        private Dictionary<string, int[]> phasesProgress; 

        /// <summary>
        /// Compared with event package ids to choose status text. The core package's detected state
        /// also decides between install and uninstall.
        /// </summary>
        private static string corePackageName = "CoreInstaller.msi";
        private static string vrPackageName = "VRClientInstaller.msi";

        /// <summary>
        /// Filled once from the bundle data file by ExtractManifest. If reading fails it stays
        /// empty, and no download sizes are counted.
        /// </summary>
        private List<BundlePackage> BundlePackages;

        /// <summary>
        /// Bytes acquired so far for each uncompressed package planned for install. The values are
        /// summed into DownloadAmount.
        /// </summary>
        private Dictionary<string, long> downloadProgress; 

        /// <summary>
        /// Elements of the bundle data file are matched in this namespace. Without it, Element and
        /// Descendants would find nothing.
        /// </summary>
        private XNamespace _manifestNamespace = XNamespace.Get("http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData");
        public BootstrapperApplication Bootstrapper { get; private set; }

        public RelayCommand InstallCommand { get; private set; }

        public RelayCommand UninstallCommand { get; private set; }

        public RelayCommand SelectFolderCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand ExitCommand { get; private set; }

        public RelayCommand StartCyvovex { get; private set; }

        public bool CanInstall
        {
            get
            {
                return canInstall;
            }
            set
            {
                canInstall = value; 
                RaisePropertyChanged(() => CanInstall);
            }
        }


        public bool CanUninstall
        {
            get { return canUninstall; }
            set
            {
                canUninstall = value;
                RaisePropertyChanged(() => CanUninstall);
            }
        }

        public string InstallDir
        {
            get { return installDir; }
            set { 
                installDir = value;
                RaisePropertyChanged(() => InstallDir);
                // FinalInstallPath is derived from InstallDir, so a change must raise both.
                RaisePropertyChanged(() => FinalInstallPath);
            }
        }

        public bool IsWorking
        {
            get { return isWorking; }
            set { 
                isWorking = value;
                RaisePropertyChanged(() => IsWorking);
            }
        }

        public bool CanCancel
        {
            get { return canCancel; }
            set
            {
                canCancel = value;
                RaisePropertyChanged(() => CanCancel);
            }
        }

        public bool CanExit
        {
            get { return canExit; }
            set {
                canExit = value;
                RaisePropertyChanged(() => CanExit);
            }
        }

        public int CurrentTab
        {
            get { return currentTab; }
            set
            {
                currentTab = value;
                RaisePropertyChanged(() => CurrentTab);
            }
        }

        public string ProgressPercentage
        {
            get { return progressPercentage; }
            set
            {
                progressPercentage = value;
                RaisePropertyChanged(() => ProgressPercentage);
            }
        }

        public string ProgressInfo
        {
            get { return progressInfo; }
            set { progressInfo = value;
            RaisePropertyChanged(()=>ProgressInfo);
            }
        }

        public float Progress
        {
            get { return progress; }
            set { progress = value;
                RaisePropertyChanged(() => Progress);     
            }
        }

        public bool ContentVisible
        {
            get { return contentVisible; }
            set { contentVisible = value;
                RaisePropertyChanged(()=>ContentVisible);
            }
        }

        public string DownloadAmount
        {
            get { return downloadAmount; }
            set
            {
                downloadAmount = value;
                RaisePropertyChanged(() => DownloadAmount);     
            }
        }

        public string FinalInstallPath
        {
            get
            {
                var toBeInstalled = string.Empty;

                // InstallDir must be non-null here; a path such as "C:\" gets no extra separator,
                // so it gives "C:\Cyvovex".
                if (!InstallDir.EndsWith("\\"))
                    toBeInstalled += "\\";

                toBeInstalled += "Cyvovex";

                return InstallDir + toBeInstalled;
            }
        }

        public string InstallButtonText
        {
            get { return installButtonText; }
            set { installButtonText = value;
                RaisePropertyChanged("InstallButtonText");
            }
        }

        /// <summary>
        /// Handlers are attached first. Run calls Detect only after this constructor returns, so
        /// detection callbacks already find them in place.
        /// </summary>
        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;

            Bootstrapper.ApplyComplete += OnApplyComplete;

            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;

            Bootstrapper.PlanComplete += OnPlanComplete;

            Bootstrapper.DetectComplete += OnDetectComplete;

            Bootstrapper.ApplyBegin += BootstrapperOnApplyBegin;

            Bootstrapper.ExecuteBegin += OnExecuteBegin;

            Bootstrapper.ExecuteComplete += OnExecuteComplete;

            Bootstrapper.ExecutePackageBegin += OnExecutePackageBegin;

            Bootstrapper.ApplyPhaseCount += OnApplyPhaseCount;

            Bootstrapper.ResolveSource += OnResolveSource;

            Bootstrapper.Progress += OnProgress;

            Bootstrapper.CacheAcquireProgress += OnCacheAcquireProgress;
            Bootstrapper.CacheAcquireBegin += OnCacheAcquireBegin;
            Bootstrapper.CacheAcquireComplete += OnCacheAcquireComplete;

            Bootstrapper.PlanRelatedBundle += BootstrapperOnPlanRelatedBundle;

            Bootstrapper.ExecuteProgress += OnExecuteProgress;

            Bootstrapper.PlanPackageComplete += BootstrapperOnPlanPackageComplete;

            Bootstrapper.CachePackageBegin += BootstrapperOnCachePackageBegin;

            downloadProgress = new Dictionary<string, long>();

            BundlePackages = new List<BundlePackage>();

            ExtractManifest();

            // Nothing can be installed or uninstalled until DetectPackageComplete reports the core
            // package's state.
            CanInstall = false;
            CanUninstall = false;
            CanCancel = false;
            CanExit = true;
            ContentVisible = false;
            succesfullyInstalled = false;
            canceled = false;
            errorOcurred = false;
            uninstalling = false;
            phasesProgress = new Dictionary<string, int[]>();
            cacheProgress = 0;
            ProgressPercentage = "0%";
            Progress = 0;

            // Each press moves one tab forward, and only on the folder tab does it start planning
            // an install. On any later tab the press does nothing.
            InstallCommand = new RelayCommand(() =>
            {
                var currentTab = (Tabs) CurrentTab;

                if (currentTab == Tabs.TOS)
                    SetTab(Tabs.EULA);
                else if (currentTab == Tabs.EULA)
                    SetTab(Tabs.DIRECTORY);
                else if (currentTab == Tabs.DIRECTORY)
                {
                    // Set before Plan, so the tab the engine's callbacks set is not overwritten.
                    SetTab(Tabs.PROGRESS);

                    Bootstrapper.Engine.Plan(LaunchAction.Install);
                }
            });

            UninstallCommand = new RelayCommand(() =>
            {
                SetTab(Tabs.PROGRESS);
                // Set before Plan, since the engine's callbacks (and the ExecuteBegin that
                // CloseInstances depends on) may follow at once on its own thread.
                uninstalling = true;
                Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
            });

            ExitCommand = new RelayCommand(OnExitCommand);

            SelectFolderCommand = new RelayCommand(OnSelectFolder);

            CancelCommand = new RelayCommand(OnCancel);


            StartCyvovex = new RelayCommand(OnStartCyvovex);
        }

        /// <summary>
        /// Creates the package's progress entry on first sight, which keeps the divisor in
        /// RecalculateProgress above zero. Ids other than the two known packages leave the status
        /// text unchanged.
        /// </summary>
        private void BootstrapperOnCachePackageBegin(object sender, CachePackageBeginEventArgs e)
        {
            if (canceled)
                return;

            if(!phasesProgress.ContainsKey(e.PackageId))
            {
                phasesProgress.Add(e.PackageId, new int[2]);
            }

            if (e.PackageId == corePackageName)
            {
                ProgressInfo = "Downloading Cyvovex Client";
            }

            else if (e.PackageId == vrPackageName)
            {
                ProgressInfo = "Downloading VR Client";
            }
        }

        /// <summary>
        /// Counts only packages planned for install that are absent and not compressed into the
        /// bundle. Each such id must arrive at most once, since Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        private void BootstrapperOnPlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            if((e.Execute==ActionState.Install || e.Execute==ActionState.Install)
                && e.State == PackageState.Absent)
            {
                var package = BundlePackages.Find(x=>x.Name == e.PackageId);
                if (package != null && !package.Compressed)
                {
                    totalDownloadSize += package.PackageSize;
                    downloadProgress.Add(package.Name, 0);
                }
            }
        }

        /// <summary>
        /// Every related bundle is planned for removal, whatever state the engine proposed.
        /// </summary>
        void BootstrapperOnPlanRelatedBundle(object sender, PlanRelatedBundleEventArgs planRelatedBundleEventArgs)
        {
            planRelatedBundleEventArgs.State = RequestState.ForceAbsent;
        }

        /// <summary>
        /// Uninstall takes the engine's overall percentage directly, while install updates this
        /// package's execute slot and recomputes the blend. Math.Max keeps the bar from ever moving
        /// backward.
        /// </summary>
        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            if (canceled)
                return;

            if (uninstalling)
            {
                Progress = Math.Max(e.OverallPercentage, Progress);
                ProgressPercentage = ((int)Progress)+"%";
            }   
            else
            {
                // A package that never went through CachePackageBegin, for example one that was
                // already cached, gets its entry here.
                if (!phasesProgress.ContainsKey(e.PackageId))
                {
                    phasesProgress.Add(e.PackageId, new int[2]);
                }
                phasesProgress[e.PackageId][1] = e.ProgressPercentage;
                RecalculateProgress();
            }
        }

        private void OnCacheAcquireComplete(object sender, CacheAcquireCompleteEventArgs e)
        {
            // The id can be a container as well as a package; only a package has an entry in
            // phasesProgress.
            if (phasesProgress.ContainsKey(e.PackageOrContainerId))
                phasesProgress[e.PackageOrContainerId][0] = 100;
            // Marks the download as finished by setting its count to the full size. Find cannot
            // miss here, because downloadProgress only holds names taken from BundlePackages.
            if (downloadProgress.ContainsKey(e.PackageOrContainerId))
            {
                downloadProgress[e.PackageOrContainerId] = BundlePackages.Find(p => p.Name == e.PackageOrContainerId).PackageSize;
            }
        }

        private void OnCacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            
        }

        /// <summary>
        /// Unsubscribing at once keeps only the first phase count reported.
        /// </summary>
        private void OnApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            Bootstrapper.ApplyPhaseCount -= OnApplyPhaseCount;

            phaseCount = e.PhaseCount;
        }

        /// <summary>
        /// On install, a cancel reaches the engine by setting Result.Cancel on the next acquire
        /// event. The byte count stored for the id is replaced by e.Progress, not added to it.
        /// </summary>
        private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            if (uninstalling)
                return;

            if (canceled)
            {
                e.Result = Result.Cancel;
                return;
            }

            cacheProgress = e.OverallPercentage;

            if (downloadProgress.ContainsKey(e.PackageOrContainerId))
            {
                downloadProgress[e.PackageOrContainerId] = e.Progress;
            }

            RecalculateProgress();
        }

        /// <summary>
        /// Example: two entries, cacheProgress 100 and execute slots 50 and 0. The terms are
        /// 80+10=90 and 80+0=80, so the sum is 170, and 170/2 gives 85. That shows as "85%" unless
        /// Progress was already higher.
        /// </summary>
        private void RecalculateProgress()
        {
            if (canceled)
                return;

            var total = phasesProgress.Values.Sum(progresses => 0.8 * cacheProgress + 0.2*progresses[1]);

            // Called only after CachePackageBegin or ExecuteProgress has added at least one
            // entry, so Count is not zero.
            total = total/ phasesProgress.Count;

            Progress = Math.Max((float)total, Progress);

            ProgressPercentage = ((int)Progress) + "%";

            var totalDownloaded = downloadProgress.Sum(l => l.Value);

            // Integer division by 1024 twice truncates. For example, 5,500,000 bytes gives 5371,
            // then 5, shown as "5MB".
            DownloadAmount = (totalDownloaded / 1024 / 1024) + "MB / " + (totalDownloadSize/1024/1024) + "MB";
        }

        /// <summary>
        /// Success, whether install or uninstall, quits with 0. Cancel and every other state quit
        /// with two different nonzero codes.
        /// </summary>
        private void OnExitCommand()
        {
            if (succesfullyInstalled)
            {
                Bootstrapper.Engine.Quit(0);
            }
            else if (canceled)
            {
                Bootstrapper.Engine.Quit(0x642);
            }
            else
            {
                Bootstrapper.Engine.Quit(1626);
            }
            
        }

        /// <summary>
        /// InstallDir must already be set, which DetectComplete does. The method starts the
        /// installed executable, then ends the engine with 0.
        /// </summary>
        private void OnStartCyvovex()
        {
            var path = InstallDir;

            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }

            // The path must match the Cyvovex subfolder that FinalInstallPath builds.
            Process.Start(path+ "Cyvovex\\Cyvovex.exe");

            Bootstrapper.Engine.Quit(0);
        }

        /// <summary>
        /// Status text is chosen by package id. Any id containing "redist" gets the redistributable
        /// text.
        /// </summary>
        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            if (canceled)
                return;

            if (!uninstalling)
            {
                if (e.PackageId == corePackageName)
                {
                    ProgressInfo = "Installing Cyvovex client";
                }

                else if (e.PackageId == vrPackageName)
                {
                    ProgressInfo = "Installing VR Client";
                }

                else if (e.PackageId.Contains("redist"))
                {
                    ProgressInfo = "Installing Visual C++ Redistributable";
                }
            }
            else
            {
                // Every process named "Cyvovex" has been killed in ExecuteBegin.
                if(!canceled) ProgressInfo = "Uninstalling";
            }
        }

        /// <summary>
        /// Passes a pending cancel to the engine on every general progress event.
        /// </summary>
        private void OnProgress(object sender, ProgressEventArgs e)
        {
            if (canceled)
                e.Result = Result.Cancel;
        }

        /// <summary>
        /// Always asks the engine to download a missing source rather than prompting for a
        /// location.
        /// </summary>
        private void OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            e.Result = Result.Download;
        }

        private void OnExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            HandleComplete(e.Status);
        }

        /// <summary>
        /// Locks the buttons for the execute phase. On uninstall, running instances are killed
        /// inside this handler, before the engine goes on executing.
        /// </summary>
        private void OnExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            CanInstall = false;
            CanUninstall = false;
            CanCancel = true;
            CanExit = false;

            if (uninstalling)
            {
                CloseInstances();
            }
        }

        /// <summary>
        /// Only sets the flag and the text. The engine stops when a later Progress or
        /// CacheAcquireProgress handler answers Cancel, and the final tab then comes from
        /// HandleComplete.
        /// </summary>
        private void OnCancel()
        {
            canceled = true;
            ProgressInfo = "Canceling";
            CanCancel = false;
        }

        /// <summary>
        /// Cancel is enabled from the start of apply, so the download phase can be cancelled as
        /// well as execution.
        /// </summary>
        private void BootstrapperOnApplyBegin(object sender, ApplyBeginEventArgs applyBeginEventArgs)
        {
            ProgressInfo = "Preparing installation";
            CanCancel = true;
            CanInstall = false;
            CanExit = false;
        }

        /// <summary>
        /// Closing the dialog without OK leaves InstallDir unchanged.
        /// </summary>
        private void OnSelectFolder()
        {
            var dialog = new FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                InstallDir = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Sets the default folder to the engine's ProgramFilesFolder value. This setter also
        /// raises FinalInstallPath.
        /// </summary>
        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            InstallDir = Bootstrapper.Engine.StringVariables["ProgramFilesFolder"];
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative status is an HRESULT failure, and in that case Apply is never called and
            // the final tab is set here.
            if (e.Status >= 0)
            {
                // Must come before Apply so the engine's InstallFolder variable holds the folder
                // the user chose. Apply is given no parent window handle.
                Bootstrapper.Engine.StringVariables["InstallFolder"] = InstallDir;
                Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
            else
                HandleComplete(e.Status);
        }

        /// <summary>
        /// Only the core package's state picks the flow. Absent starts the wizard at the terms tab;
        /// present offers uninstall on the folder tab with content hidden. Any other state leaves
        /// both CanInstall and CanUninstall false.
        /// </summary>
        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if(e.PackageId == corePackageName)
            {
                if (e.State == PackageState.Absent)
                {
                    CanInstall = true;

                    ContentVisible = true;

                    SetTab(Tabs.TOS);
                }

                else if (e.State == PackageState.Present)
                {
                    CanUninstall = true;

                    ContentVisible = false;

                    SetTab(Tabs.DIRECTORY);
                }
            }
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // When cancelled or failed, ExecuteComplete may never fire, so the final tab is set
            // from ApplyComplete instead.
            if (canceled || e.Status < 0)
                HandleComplete(e.Status);
        }

        /// <summary>
        /// Branch order matters: cancel wins over any status, then a successful uninstall, then
        /// failure, then success. For example, status 0 after a cancel still shows CANCELED and
        /// keeps the exit code nonzero. With unchanged flags, a second call sets the same tab
        /// again.
        /// </summary>
        private void HandleComplete(int status)
        {
            CanCancel = false;
            CanInstall = false;
            CanUninstall = false;
            CanExit = true;

            if (canceled)
            {
                succesfullyInstalled = false;
                SetTab(Tabs.CANCELED);
            }
            else if (uninstalling && status >= 0)
            {
                // After a successful uninstall succesfullyInstalled is true, so Exit returns 0.
                succesfullyInstalled = true;
                SetTab(Tabs.UNINSTALL_SUCCESS);
            }
            else if (status < 0)
            {
                succesfullyInstalled = false;
                SetTab(Tabs.ERROR);
                errorOcurred = true;
            }
            else if (status >= 0)
            {
                succesfullyInstalled = true;
                SetTab(Tabs.INSTALL_SUCCESS);                
            }

        }

        /// <summary>
        /// Kills every running process named Cyvovex, one by one, without waiting for it to exit.
        /// </summary>
        private void CloseInstances()
        {
            foreach (var cyvovexInstance in Process.GetProcessesByName("Cyvovex"))
            {
                cyvovexInstance.Kill();
            }
        }

        /// <summary>
        /// Reads BootstrapperApplicationData.xml beside the assembly on every access. A missing
        /// file throws, and a root element outside _manifestNamespace gives null.
        /// </summary>
        public XElement ApplicationData
        {
            get
            {
                string directory = Path.GetDirectoryName(this.GetType().Assembly.Location);
                string fileLocation = Path.Combine(directory, "BootstrapperApplicationData.xml");

                using (StreamReader reader = new StreamReader(fileLocation))
                {
                    var fileContent = reader.ReadToEnd();
                    XDocument xDocument = XDocument.Parse(fileContent);
                    return xDocument.Element(_manifestNamespace + "BootstrapperApplicationData");
                }
            }
        }

        /// <summary>
        /// Select is lazy, so the BundlePackage constructors run inside AddRange, within the try.
        /// Any exception from the file or from a malformed element is swallowed.
        /// </summary>
        void ExtractManifest()
        {
            try
            {
                var data = ApplicationData;

                var packages =
                    data.Descendants(_manifestNamespace + "WixPackageProperties").Select(x => new BundlePackage(x));

                BundlePackages.AddRange(packages);
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the button caption only for the three wizard tabs, and the other tabs keep the last
        /// caption. A value outside the enum throws before CurrentTab changes.
        /// </summary>
        private void SetTab(Tabs tab)
        {
            switch (tab)
            {
                case Tabs.TOS:
                    InstallButtonText = "Accept";
                    break;
                case Tabs.EULA:
                    InstallButtonText = "Accept";
                    break;
                case Tabs.DIRECTORY:
                    InstallButtonText = "Install";
                    break;
                case Tabs.PROGRESS:                    
                    break;
                case Tabs.INSTALL_SUCCESS:             
                    break;
                case Tabs.ERROR:
                    break;
                case Tabs.CANCELED:
                    break;
                case Tabs.UNINSTALL_SUCCESS:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("tab", tab, null);
            }

            CurrentTab = (int) tab;
        }

    }
}
