/*
 * Locates a SteamVR install, prepares it for the driver folder lib\Driver\oculus_vridge next to
 * the entry assembly, and launches it. Paths come from the Steam registry values or from the
 * OpenVR paths file in local application data. That file's external_drivers, runtime and config
 * arrays drive ConfigureSteamvr and SetRenderingProperties. Driver registration runs the runtime's
 * vrpathreg.exe as a hidden child process. ConfigureSteamvr fixes the order: find a runtime, clear
 * legacy driver files, unregister stale driver copies, register the current one, then launch.
 * DropDrivers separately overwrites the oculus_legacy driver DLLs with embedded resources, moving
 * Valve-signed originals to a backup first.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using NORRAROClient.Helpers;
using NORRAROClient.Properties;
using NORRARO.Shared.Config.Vridge;

namespace NORRAROClient.Vridge {

    class SteamvrHelper {

        /// <summary>
        /// Returns steamapps\common\SteamVR under the registry's Steam folder, falling back to
        /// steamapps\common\OpenVR. It returns null when the registry value is absent or neither
        /// folder exists, and also when anything throws, since every exception is swallowed.
        /// </summary>
        public static string FindSteamvrDirectory() {

            string steamvrDirectory = null;

            try {

                var steamPath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);

                if(!String.IsNullOrEmpty(steamPath)) {

                    var steamvrPath = Path.Combine(steamPath, @"steamapps\common\SteamVR");

                    if(Directory.Exists(steamvrPath)) {
                        steamvrDirectory = steamvrPath;
                    } else {
                        steamvrPath = Path.Combine(steamPath, @"steamapps\common\OpenVR");
                        if(Directory.Exists(steamvrPath)) {
                            steamvrDirectory = steamvrPath;
                        }
                    }
                    
                }

                if(!String.IsNullOrEmpty(steamvrDirectory) && Directory.Exists(steamvrDirectory)) {
                    // GetFullPath turns the registry-derived path into an absolute one with the
                    // platform's separators before it is combined and compared elsewhere.
                    steamvrDirectory = Path.GetFullPath(steamvrDirectory);
                }

            } catch(Exception) {

            }

            return steamvrDirectory;
        }

        public static bool IsSteamvrValid(string path) {
            // Only checks that the file exists and is named exactly vrpathreg.exe; the name
            // comparison is case-sensitive.
            return File.Exists(path) && Path.GetFileName(path) == "vrpathreg.exe";
        }

        /// <summary>
        /// For each of the win32 and win64 folders under drivers\oculus_legacy\bin, overwrites
        /// driver_oculus_legacy.dll with an embedded copy and adds the matching LibOVRRT DLL. A
        /// missing folder is skipped, and IO exceptions are not caught here, so they reach the
        /// caller.
        /// </summary>
        public static void DropDrivers(string steamvrPath) {
            string driverBinPath = Path.Combine(steamvrPath, @"drivers\oculus_legacy\bin");
            string win32Path = Path.Combine(driverBinPath, "win32");
            string win64Path = Path.Combine(driverBinPath, "win64");

            #region x32 driver deployiment
            if(Directory.Exists(win32Path)) {
                Logger.Info("Deploying x32 driver");

                var originalDriver = Path.Combine(win32Path, "driver_oculus_legacy.dll");
                // Only a Valve-signed file is moved aside, so running this again over an already
                // replaced DLL overwrites it in place and leaves the saved original untouched.
                if(IsDllOriginal(originalDriver)) {
                    var backupPath = originalDriver + ".backup";
                    // File.Move throws when the destination exists, so an older backup is deleted
                    // first.
                    if(File.Exists(backupPath)) {
                        File.Delete(backupPath);
                    }
                    File.Move(originalDriver, backupPath);
                }
                File.WriteAllBytes(originalDriver, Resources.driver_oculus_legacy32);
                File.WriteAllBytes(Path.Combine(win32Path, "LibOVRRT32_0_8.dll"), Resources.LibOVRRT32_0_8);
            }
            #endregion

            #region x64 driver deployiment
            if(Directory.Exists(win64Path)) {
                Logger.Info("Deploying x64 driver");
                var originalDriver = Path.Combine(win64Path, "driver_oculus_legacy.dll");
                if(IsDllOriginal(originalDriver)) {
                    var backupPath = originalDriver + ".backup";
                    if(File.Exists(backupPath)) {
                        File.Delete(backupPath);
                    }
                    File.Move(originalDriver, backupPath);
                }
                File.WriteAllBytes(originalDriver, Resources.driver_oculus_legacy64);
                File.WriteAllBytes(Path.Combine(win64Path, "LibOVRRT64_0_8.dll"), Resources.LibOVRRT64_0_8);
            }
            #endregion
        }

        /// <summary>
        /// CreateFromSignedFile throws for an unsigned or missing file, which lands in the empty
        /// catch and yields false. A signed file counts as original when its subject contains
        /// Valve, compared case-sensitively.
        /// </summary>
        public static bool IsDllOriginal(string dllPath) {

            bool result = false;
            try {
                var cert = X509Certificate.CreateFromSignedFile(dllPath);
                if(cert == null) {
                    result = false;
                } else {
                    result = cert.Subject.Contains("Valve");
                }
            } catch(Exception) {

            }

            return result;
        }

        /// <summary>
        /// Looks for vrpathreg.exe under the folder from FindSteamvrDirectory, preferring bin\win32
        /// over bin\win64. It returns null when no folder was found or neither file exists.
        /// </summary>
        public static string FindPathReg() {

            string pathReg = null;

            var steamvrDirectory = FindSteamvrDirectory();

            if(!String.IsNullOrEmpty(steamvrDirectory)) {

                var win32 = @"bin\win32\vrpathreg.exe";
                var win64 = @"bin\win64\vrpathreg.exe";

                var pathRegCandidate = Path.Combine(steamvrDirectory, win32);

                if(File.Exists(pathRegCandidate)) {
                    pathReg = pathRegCandidate;
                } else {
                    pathRegCandidate = Path.Combine(steamvrDirectory, win64);
                    if(File.Exists(pathRegCandidate)) {
                        pathReg = pathRegCandidate;
                    }
                }
            }
            if(pathReg == null) {
                return null;
            }
            return Path.GetFullPath(pathReg);
        }

        /// <summary>
        /// Runs path with adddriver and the quoted absolute driver folder, without waiting for it
        /// to finish. True means only that the process was started, and a failing Start throws to
        /// the caller.
        /// </summary>
        public static bool RegisterDriver(string path) {
            if(String.IsNullOrEmpty(path)) {
                return false;
            }

            string currentFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            currentFolder = Path.Combine(currentFolder, "lib\\Driver\\oculus_vridge");
            currentFolder = Path.GetFullPath(currentFolder);

            var args = "adddriver \"" + currentFolder + "\"";

            Process proc = new Process();
            proc.StartInfo.FileName = path;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            proc.Dispose();

            return true;
        }

        /// <summary>
        /// Cuts the given path right after its last SteamVR or OpenVR occurrence to get the install
        /// root. For example, C:\Steam\steamapps\common\SteamVR\bin\win32 becomes
        /// C:\Steam\steamapps\common\SteamVR. A path containing neither name, matched
        /// case-sensitively, counts as already clean.
        /// </summary>
        public static bool IsLegacyRemoved(string vrpathregDirectory) {

            string installDirectoryName = "SteamVR";
            if(!vrpathregDirectory.Contains(installDirectoryName)) {
                installDirectoryName = "OpenVR";
                if(!vrpathregDirectory.Contains(installDirectoryName)) {
                    return true;
                }

            }

            try {

                string steamvrDirectory = vrpathregDirectory.Remove(vrpathregDirectory.LastIndexOf(installDirectoryName) + installDirectoryName.Length);
                string oculusLegacyDirectory = Path.Combine(steamvrDirectory, @"drivers\oculus_legacy\bin");

                string win32Path = Path.Combine(oculusLegacyDirectory, @"win32\LibOVRRT32_0_8.dll");
                string win64Path = Path.Combine(oculusLegacyDirectory, @"win64\LibOVRRT64_0_8.dll");

                // The LibOVRRT files that DropDrivers writes mark the legacy driver. Deleting them
                // is refused with a message while a Steam or vrserver process runs, and false then
                // makes ConfigureSteamvr stop.
                if(File.Exists(win32Path) || File.Exists(win64Path)) {
                    string warn = "Legacy driver has been found. To remove it, please turn off Steam and try again.";

                    if(Process.GetProcessesByName("Steam").FirstOrDefault() != null) {
                        MessageBox.Show(warn);
                        return false;
                    }

                    if(Process.GetProcessesByName("vrserver").FirstOrDefault() != null) {
                        MessageBox.Show(warn);
                        return false;
                    }

                    try {
                        if(File.Exists(win32Path)) {
                            File.Delete(win32Path);
                        }

                        if(File.Exists(win64Path)) {
                            File.Delete(win64Path);
                        }
                    } catch(Exception) {
                        return false;
                    }

                }

                return true;

            } catch(Exception) {

            }

            return true;

        }

        /// <summary>
        /// Returns openvr\openvrpaths.vrpath under local application data, or an empty string when
        /// it does not exist; LoadVrPaths turns that empty path into null.
        /// </summary>
        public static string GetOpenvrLocalsPath() {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var path = "openvr\\openvrpaths.vrpath";
            var fullPath = Path.Combine(local, path);

            if(!File.Exists(fullPath)) {
                return String.Empty;
            }

            return fullPath;
        }

        public static JObject LoadVrPaths(string path) {
            string fileData;
            try {
                fileData = File.ReadAllText(path);
            } catch(Exception) {
                return null;
            }

            // A read failure or malformed JSON returns null.
            try {
                return JObject.Parse(fileData);
            } catch(Exception) {
                return null;
            }
        }

        static void RunSteamvr() {
            Process.Start("steam://rungameid/250820");

            // With the watchdog setting on, a separate thread waits 5 seconds. It then calls
            // StartSteamvrWithVridge on the last active server instance if vrserver runs but no
            // Vridge process does. The thread is not a background thread, so it keeps the process
            // alive until it ends.
            if(ShouldUseSafeMode()) {
                Thread t = new Thread(new ThreadStart(delegate {
                    Thread.Sleep(5000);
                    if(Process.GetProcessesByName("vrserver").Length != 0 && Process.GetProcessesByName("Vridge").Length == 0) {
                        VridgeControlServer.LastActiveServerInstance.StartSteamvrWithVridge(null);
                    }
                }));
                t.Start();
            }
        }

        /// <summary>
        /// A runtime folder counts as valid when it exists and has both drivers and bin subfolders;
        /// a null or empty path is rejected by Directory.Exists.
        /// </summary>
        static bool IsRuntimePathValid(string path) {

            string[] pathToCheck = new string[]{
                "drivers",
                @"bin"
            };

            if(Directory.Exists(path)) {
                foreach(var item in pathToCheck) {
                    string fullpath = Path.Combine(path, item);
                    if(!Directory.Exists(fullpath)) {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        static void UnregisterDrivers(string runtimePath, List<string> pathsToRemove) {

            // The tool is looked up in bin\win32 first, then bin\win64, and nothing is done when
            // neither exists.
            string pathRegPath = Path.Combine(runtimePath, @"bin\win32\vrpathreg.exe");
            if(!File.Exists(pathRegPath)) {
                pathRegPath = Path.Combine(runtimePath, @"bin\win64\vrpathreg.exe");
            }

            if(!File.Exists(pathRegPath)) {
                return;
            }

            Process proc = new Process();
            proc.StartInfo.FileName = pathRegPath;
            proc.StartInfo.CreateNoWindow = true;
            // One Process object is reused, and each run with the current arguments is waited
            // for, so no two runs edit the paths file at once.
            foreach(var item in pathsToRemove) {
                string arg = "removedriver \"" + item + "\"";
                proc.StartInfo.Arguments = arg;
                proc.Start();
                proc.WaitForExit();
            }
            proc.Dispose();

            // The fixed pauses give the tool runs time to update the paths file before SteamVR
            // starts.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Starts vrpathreg adddriver for driverPath without waiting for the run to end; a missing
        /// tool means a silent return.
        /// </summary>
        static void RegisterDriver(string runtimePath, string driverPath) {

            string pathRegPath = Path.Combine(runtimePath, @"bin\win32\vrpathreg.exe");
            if(!File.Exists(pathRegPath)) {
                pathRegPath = Path.Combine(runtimePath, @"bin\win64\vrpathreg.exe");
            }

            if(!File.Exists(pathRegPath)) {
                return;
            }

            Process proc = new Process();
            proc.StartInfo.FileName = pathRegPath;
            proc.StartInfo.CreateNoWindow = true;

            string arg = "adddriver \"" + driverPath + "\"";
            proc.StartInfo.Arguments = arg;
            proc.Start();
            proc.Dispose();

            Thread.Sleep(1000);
        }

        public static void ConfigureSteamvr() {

            string currentFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            currentFolder = Path.Combine(currentFolder, "lib\\Driver\\oculus_vridge");
            currentFolder = Path.GetFullPath(currentFolder);

            bool isDriverRegistered = false;
            List<String> pathToUnregister = new List<string>();

            // Check existing drivers
            var openvrLocals = GetOpenvrLocalsPath();
            JObject localsObject = null;
            if(!String.IsNullOrEmpty(openvrLocals)) {
                localsObject = LoadVrPaths(openvrLocals);
            }
            if(localsObject != null) {
                JArray externalDrivers = null;
                try {
                    // The cast throws when external_drivers holds something other than an array,
                    // which leaves externalDrivers null; a missing key gives null directly.
                    externalDrivers = (JArray)localsObject["external_drivers"];
                } catch(Exception) {

                }

                if(externalDrivers != null) {

                    var drivers = externalDrivers.Select(d => (string)d).ToList();

                    // Registration is detected by an exact, case-sensitive string match against
                    // the absolute folder. The same folder stored with different casing or
                    // separators therefore counts as unregistered.
                    if(drivers.Contains(currentFolder)) {
                        isDriverRegistered = true;
                    }

                    foreach(var driver in drivers) {
                        // Every other entry containing oculus_vridge is treated as a stale copy.
                        // With entries D:\Old\lib\Driver\oculus_vridge and the current folder, the
                        // old one is queued for removal and isDriverRegistered becomes true.
                        if(driver.Contains("oculus_vridge") && driver != currentFolder) {
                            pathToUnregister.Add(driver);
                        }
                    }
                }
            }

            // Get valid runtime
            string validRuntime = String.Empty;
            if(localsObject != null) {
                JArray runtimeArray = null;
                try {
                    runtimeArray = (JArray)localsObject["runtime"];
                } catch(Exception) {

                }

                if(runtimeArray != null) {
                    var runtimes = runtimeArray.Select(d => (string)d).ToList();

                    // The first runtime entry that has drivers and bin folders wins; if none does,
                    // the SteamVR folder found through the registry is tried below.
                    foreach(var runtime in runtimes) {
                        if(IsRuntimePathValid(runtime)) {
                            validRuntime = runtime;
                            break;
                        }
                    }
                }
            }

            if(String.IsNullOrEmpty(validRuntime)) {
                var steamvrPath = FindSteamvrDirectory();
                if(IsRuntimePathValid(steamvrPath)) {
                    validRuntime = steamvrPath;
                }
            }

            if(String.IsNullOrEmpty(validRuntime)) {
                // SteamVR path is not valid, so starting it and skipping driver registration
                RunSteamvr();
                return;
            }

            // check for legacy drivers in the runtime folder
            if(!IsLegacyRemoved(validRuntime)) {
                return;
            }

            // Unregister useless drivers
            if(pathToUnregister.Count > 0) {
                UnregisterDrivers(validRuntime, pathToUnregister);
            }

            // Register current driver folder if required
            if(!isDriverRegistered) {
                RegisterDriver(validRuntime, currentFolder);
            }

            // Run steamvr
            RunSteamvr();
        }

        /// <summary>
        /// Merges the window size, render scale, fake sensor flag and display mode into the
        /// driver_vridge section of steamvr.vrsettings. The file is the one in the first config
        /// folder listed in the paths file, and its other sections are kept. Nothing happens unless
        /// Steam is installed and the paths file parses.
        /// </summary>
        public static void SetRenderingProperties(int width, int height, int scale, bool fakeSensorEnabled, int displayMode) {

            if(!IsSteamInstalled()) {
                return;
            }

            var openvrLocals = GetOpenvrLocalsPath();
            // When the paths file is missing, the empty path makes ReadAllText throw inside
            // LoadVrPaths, so the null check below returns.
            var localsObject = LoadVrPaths(openvrLocals);
            if(localsObject == null) {
                return;
            }

            JArray configPathsArray = null;
            try {
                configPathsArray = (JArray)localsObject["config"];
            } catch(Exception) {

            }

            if(configPathsArray != null && configPathsArray.Count > 0) {

                var configPaths = configPathsArray.Select(d => (string)d).ToList();

                // Setup inside SteamVR directory if it's active
                JObject vrSettings = null;
                var steamvrSettingsPath = Path.Combine(configPaths.First(), "steamvr.vrsettings");
                if(File.Exists(steamvrSettingsPath)) {
                    try {
                        vrSettings = JObject.Parse(File.ReadAllText(steamvrSettingsPath));
                    } catch(Exception) {
                        vrSettings = null;
                    }
                }

                // A missing or unparsable settings file starts from an empty object, so the
                // written file then holds only the driver_vridge section.
                if(vrSettings == null) {
                    vrSettings = new JObject();
                }

                JToken driverVridgeProperties = vrSettings["driver_vridge"];
                if(driverVridgeProperties == null) {
                    driverVridgeProperties = new JObject();
                }

                driverVridgeProperties["windowWidth"] = width;
                driverVridgeProperties["windowHeight"] = height;
                driverVridgeProperties["renderScale"] = scale;
                driverVridgeProperties["fakeSensorEnabled"] = fakeSensorEnabled;
                driverVridgeProperties["hmdMode"] = displayMode;
                vrSettings["driver_vridge"] = driverVridgeProperties;

                var containerFolder = Path.GetDirectoryName(steamvrSettingsPath);
                // The file is written only when its config folder exists, so a listed but absent
                // folder is not created. Write errors are not caught here.
                if(containerFolder != null && Directory.Exists(containerFolder)) {
                    File.WriteAllText(steamvrSettingsPath, vrSettings.ToString());
                }
            }
        }

        /// <summary>
        /// Steam counts as installed when the registry's SteamPath folder exists and its SteamExe
        /// file exists; File.Exists returns false for a null value.
        /// </summary>
        public static bool IsSteamInstalled() {

            var result = false;

            var steamPath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
            if(!String.IsNullOrEmpty(steamPath) && Directory.Exists(steamPath)) {
                var steamExe = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null);
                if(File.Exists(steamExe)) {
                    result = true;
                }
            }

            return result;

        }

        /// <summary>
        /// Reads the SteamvrWatchdog flag from Config/vridgeQuality.cfg, resolved against the
        /// current working directory. A missing, unreadable or unparsable file, or one that
        /// deserializes to null, gives false.
        /// </summary>
        static bool ShouldUseSafeMode() {
            try {
                if(File.Exists("Config/vridgeQuality.cfg")) {
                    return JsonConvert.DeserializeObject<EncoderSettings>(File.ReadAllText("Config/vridgeQuality.cfg")).SteamvrWatchdog;
                } 
            } catch (Exception) {
                return false;
            }
            return false;
        }

    }
}
