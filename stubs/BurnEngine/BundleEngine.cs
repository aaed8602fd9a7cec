// Stand-in for the WiX Burn engine that hosts a managed bootstrapper application.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    /// <summary>
    /// Detects, plans and applies the packages of a BootstrapperApplicationData.xml. As in Burn,
    /// Detect, Plan and Apply return at once and the application's callbacks follow on the
    /// engine's own thread.
    /// </summary>
    public class BundleEngine : IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int) 0x80070490);
        private const int E_MOREDATA = unchecked((int) 0x800700EA);
        private const int E_FILENOTFOUND = unchecked((int) 0x80070002);
        // ERROR_INSTALL_USEREXIT and ERROR_INSTALL_FAILURE as HRESULTs.
        private const int E_USEREXIT = unchecked((int) 0x80070642);
        private const int E_INSTALLFAILURE = unchecked((int) 0x80070643);
        private const int INET_E_DOWNLOAD_FAILURE = unchecked((int) 0x800C0008);

        /// <summary>
        /// Each package is acquired and executed in this many progress steps.
        /// </summary>
        public const int ProgressSteps = 4;

        private static readonly XNamespace dataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly BlockingCollection<Action> requests = new BlockingCollection<Action>();
        /// <summary>
        /// Only ProgramFilesFolder is defined at the start, and any other name gives E_NOTFOUND
        /// until the application sets it, unlike Burn, which also predefines its other built-in
        /// variables such as WindowsFolder and TempFolder.
        /// </summary>
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private readonly List<Package> packages;
        private IBootstrapperApplication application;
        private LaunchAction plannedAction;

        public BundleEngine(string applicationDataPath)
        {
            packages = XDocument.Load(applicationDataPath).Descendants(dataNamespace + "WixPackageProperties")
                .Select(x => new Package
                {
                    Id = (string) x.Attribute("Package"),
                    Size = (long) x.Attribute("DownloadSize"),
                    Compressed = (string) x.Attribute("Compressed") == "yes"
                })
                .ToList();
            InstalledPackages = new HashSet<string>();
            FailingPackages = new HashSet<string>();
            FailingDownloads = new HashSet<string>();
            CachedPackages = new HashSet<string>();

            // Burn's folder variables end with a separator.
            strings["ProgramFilesFolder"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\";

            var thread = new Thread(ProcessRequests) { IsBackground = true, Name = "Engine" };
            thread.Start();
        }

        /// <summary>
        /// The packages installed on this machine; detect finds them present.
        /// </summary>
        public ISet<string> InstalledPackages { get; private set; }

        /// <summary>
        /// Packages whose execution ends in a fatal error, as a failing MSI does.
        /// </summary>
        public ISet<string> FailingPackages { get; private set; }

        /// <summary>
        /// Packages whose download fails, as an unreachable source does.
        /// </summary>
        public ISet<string> FailingDownloads { get; private set; }

        /// <summary>
        /// Packages already in the package cache; apply executes them without caching them again.
        /// </summary>
        public ISet<string> CachedPackages { get; private set; }

        /// <summary>
        /// The container the compressed packages are acquired from, under its own id; null
        /// acquires each package under the package's id.
        /// </summary>
        public string Container { get; set; }

        /// <summary>
        /// The code the application passed to Quit; null while it runs.
        /// </summary>
        public int? ExitCode { get; private set; }

        /// <summary>
        /// Does what Burn's managed host does once it has created the application: hands it the
        /// engine and the command line.
        /// </summary>
        public void Host(BootstrapperApplication bootstrapperApplication)
        {
            application = bootstrapperApplication;
            var engine = Activator.CreateInstance(typeof(Engine), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
            typeof(BootstrapperApplication).GetProperty("Engine").SetValue(bootstrapperApplication, engine);
            typeof(BootstrapperApplication).GetProperty("Command").SetValue(bootstrapperApplication, new Command());
        }

        private void ProcessRequests()
        {
            foreach (var request in requests.GetConsumingEnumerable())
            {
                try
                {
                    request();
                }
                catch (Exception e)
                {
                    // A failing callback must not end the engine's thread.
                    Log(LogLevel.Error, e.ToString());
                }
            }
        }

        public void Detect(IntPtr hwndParent)
        {
            requests.Add(() =>
            {
                // The bundle counts as installed whenever any listed package is, whereas Burn
                // reads the bundle's own registration. Related bundles are never reported here,
                // though Burn reports them before the packages.
                application.OnDetectBegin(InstalledPackages.Count > 0, packages.Count);
                foreach (var package in packages)
                {
                    application.OnDetectPackageBegin(package.Id);
                    package.State = InstalledPackages.Contains(package.Id) ? PackageState.Present : PackageState.Absent;
                    application.OnDetectPackageComplete(package.Id, 0, package.State);
                }
                application.OnDetectComplete(0);
            });
        }

        public void Plan(LaunchAction action)
        {
            requests.Add(() =>
            {
                plannedAction = action;
                application.OnPlanBegin(packages.Count);
                foreach (var package in packages)
                {
                    // Every action other than Uninstall requests Present, so Layout, Repair and
                    // Modify plan like Install in this stub, unlike Burn, where Layout only caches
                    // and Repair requests a repair.
                    var requested = action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present;
                    application.OnPlanPackageBegin(package.Id, ref requested);

                    package.Execute = ActionState.None;
                    if (requested == RequestState.Present && package.State == PackageState.Absent)
                    {
                        package.Execute = ActionState.Install;
                    }
                    else if ((requested == RequestState.Absent || requested == RequestState.ForceAbsent) && package.State == PackageState.Present)
                    {
                        package.Execute = ActionState.Uninstall;
                    }

                    var rollback = package.Execute == ActionState.Install ? ActionState.Uninstall
                        : package.Execute == ActionState.Uninstall ? ActionState.Install : ActionState.None;
                    application.OnPlanPackageComplete(package.Id, 0, package.State, requested, package.Execute, rollback);
                }
                application.OnPlanComplete(0);
            });
        }

        public void Apply(IntPtr hwndParent)
        {
            requests.Add(() =>
            {
                var toCache = packages.Where(p => p.Execute == ActionState.Install && !CachedPackages.Contains(p.Id)).ToList();
                var toExecute = packages.Where(p => p.Execute != ActionState.None).ToList();
                if (plannedAction == LaunchAction.Uninstall)
                {
                    // Packages are removed in the reverse order of their installation.
                    toExecute.Reverse();
                }

                var status = application.OnApplyBegin() == Result.Cancel ? E_USEREXIT : 0;
                if (status == 0)
                {
                    application.OnApplyPhaseCount(toCache.Count > 0 ? 2 : 1);
                    status = Cache(toCache);
                }
                if (status == 0)
                {
                    status = Execute(toExecute);
                }
                application.OnApplyComplete(status, ApplyRestart.None);
            });
        }

        private int Cache(List<Package> toCache)
        {
            if (toCache.Count == 0)
            {
                return 0;
            }

            var status = 0;
            application.OnCacheBegin();
            var total = toCache.Sum(p => p.Size);
            long cached = 0;
            foreach (var package in toCache)
            {
                application.OnCachePackageBegin(package.Id, 1, package.Size);
                var acquired = package.Compressed && Container != null ? Container : package.Id;
                // A compressed package is copied out of the bundle; any other one is not on this
                // machine, so its source must be resolved to a download.
                application.OnCacheAcquireBegin(acquired, package.Id, package.Compressed ? CacheOperation.Copy : CacheOperation.Download, package.Id);
                if (!package.Compressed && application.OnResolveSource(package.Id, package.Id, package.Id, package.Id) != Result.Download)
                {
                    status = E_FILENOTFOUND;
                }
                else if (FailingDownloads.Contains(package.Id))
                {
                    status = INET_E_DOWNLOAD_FAILURE;
                }

                for (var step = 1; step <= ProgressSteps && status == 0; step++)
                {
                    var progress = package.Size * step / ProgressSteps;
                    var overall = (int) ((cached + progress) * 100 / total);
                    if (application.OnCacheAcquireProgress(acquired, package.Id, progress, package.Size, overall) == Result.Cancel
                        || application.OnProgress(step * 100 / ProgressSteps, overall) == Result.Cancel)
                    {
                        status = E_USEREXIT;
                    }
                }
                cached += package.Size;

                application.OnCacheAcquireComplete(acquired, package.Id, status, 0);
                application.OnCachePackageComplete(package.Id, status, 0);
                if (status != 0)
                {
                    break;
                }
            }
            application.OnCacheComplete(status);
            return status;
        }

        private int Execute(List<Package> toExecute)
        {
            var status = application.OnExecuteBegin(toExecute.Count) == Result.Cancel ? E_USEREXIT : 0;
            var executed = new List<Package>();
            for (var i = 0; i < toExecute.Count && status == 0; i++)
            {
                var package = toExecute[i];
                application.OnExecutePackageBegin(package.Id, true);
                for (var step = 1; step <= ProgressSteps && status == 0; step++)
                {
                    var percentage = step * 100 / ProgressSteps;
                    var overall = (i * 100 + percentage) / toExecute.Count;
                    if (application.OnExecuteProgress(package.Id, percentage, overall) == Result.Cancel
                        || application.OnProgress(percentage, overall) == Result.Cancel)
                    {
                        status = E_USEREXIT;
                    }
                }

                if (status == 0 && FailingPackages.Contains(package.Id))
                {
                    status = E_INSTALLFAILURE;
                }
                if (status == 0)
                {
                    Register(package, package.Execute == ActionState.Install);
                    executed.Add(package);
                }
                application.OnExecutePackageComplete(package.Id, status, ApplyRestart.None, 0);
            }

            if (status != 0)
            {
                // Rollback undoes the packages already executed, newest first.
                executed.Reverse();
                // Rollback here only restores InstalledPackages and raises no callbacks, whereas
                // Burn reports each rolled-back package through OnExecutePackageBegin with execute
                // set to false.
                executed.ForEach(p => Register(p, p.Execute != ActionState.Install));
            }
            application.OnExecuteComplete(status);
            return status;
        }

        private void Register(Package package, bool installed)
        {
            if (installed)
            {
                InstalledPackages.Add(package.Id);
            }
            else
            {
                InstalledPackages.Remove(package.Id);
            }
        }

        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            requests.CompleteAdding();
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!strings.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if (value.Length >= pcchValue)
            {
                // The caller asks again with room for the value and its terminator.
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }

            Marshal.Copy((value + '\0').ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            strings[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = packages.Count;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            // Messages go to Trace in this stub rather than to the bundle's log file as in Burn.
            Trace.WriteLine(level + ": " + wzMessage);
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            // This and the calls below (numeric and version variables, formatting, escaping,
            // conditions, sources, updates, splash screen, elevation and approved executables)
            // throw NotSupportedException in this stub, unlike Burn, which carries them out.
            throw new NotSupportedException();
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            throw new NotSupportedException();
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            throw new NotSupportedException();
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            throw new NotSupportedException();
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            throw new NotSupportedException();
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            throw new NotSupportedException();
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            throw new NotSupportedException();
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            throw new NotSupportedException();
        }

        public void CloseSplashScreen()
        {
            throw new NotSupportedException();
        }

        public int Elevate(IntPtr hwndParent)
        {
            throw new NotSupportedException();
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            throw new NotSupportedException();
        }

        private class Package
        {
            public string Id;
            public long Size;
            public bool Compressed;
            public PackageState State;
            public ActionState Execute;
        }
    }
}
