/*
 * Polls every 3 seconds once monitoring starts, or once on demand, for an Oculus headset and for
 * VRidge being online, and raises StatusChanged when either state flips. Each check searches the
 * WMI device list for the vendor id, asks the registered VridgeControlServer whether VRidge is
 * online, and reads the version of the installed runtime DLL. A runtime older than
 * ClientRuntimeVersion raises OldVersionDetected at most once for the instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NORRAROClient.Vridge;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// Watches for an Oculus headset and for VRidge being connected, and tells when either changes.
	/// Events are raised on a thread-pool thread.
	/// </summary>
	internal class OculusHelper
	{
		private static OculusHelper instance;

		/// <summary>
		/// USB vendor id of Oculus VR devices.
		/// </summary>
		private const string OculusVendorId = "VID_2833";

		private static readonly TimeSpan checkInterval = TimeSpan.FromSeconds(3);

		private readonly object checkLock = new object();

		private readonly Timer checkTimer;

		private VridgeControlServer vridgeControl;

		private bool oldVersionReported;

		public static OculusHelper Instance => instance ?? (instance = new OculusHelper());

		public event EventHandler StatusChanged;

		public event EventHandler OldVersionDetected;

		public bool IsOculusConnected { get; private set; }

		public bool IsVridgeOnline { get; private set; }

		/// <summary>
		/// The runtime version the client's VR parts are built for (LibOVRRT 0.8).
		/// </summary>
		public Version ClientRuntimeVersion { get; } = new Version(0, 8, 0);

		/// <summary>
		/// Version of the installed Oculus runtime library; null when none is installed.
		/// </summary>
		public Version InstalledRuntimeVersion { get; private set; }

		private OculusHelper()
		{
			// The timer is created stopped, with infinite due time and period, so no check runs
			// until StartMonitoring or TriggerCheckNow.
			checkTimer = new Timer(state => CheckNow(), null, Timeout.Infinite, Timeout.Infinite);
		}

		public void StartMonitoring()
		{
			// A due time of zero runs the first check at once, then every 3 seconds after that.
			checkTimer.Change(TimeSpan.Zero, checkInterval);
		}

		public void StopMonitoring()
		{
			checkTimer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		public void TriggerCheckNow()
		{
			Task.Run(() => CheckNow());
		}

		public void RegisterVridgeControl(VridgeControlServer server)
		{
			vridgeControl = server;
		}

		private void CheckNow()
		{
			bool changed;
			bool oldVersion = false;
			// The lock keeps a timer check and a triggered check from interleaving their reads and
			// writes of the state.
			lock (checkLock)
			{
				bool oculusConnected = HardwareReporter.QueryWmi("Win32_PnPEntity", "DeviceID", "DeviceID LIKE '%" + OculusVendorId + "%'").Count > 0;
				// Until a server is registered, VRidge counts as offline.
				bool vridgeOnline = vridgeControl != null && vridgeControl.IsVridgeOnline;
				// The first check compares against the initial false values, so a headset that is
				// already connected raises StatusChanged.
				changed = oculusConnected != IsOculusConnected || vridgeOnline != IsVridgeOnline;
				IsOculusConnected = oculusConnected;
				IsVridgeOnline = vridgeOnline;

				InstalledRuntimeVersion = GetInstalledRuntimeVersion();
				if (!oldVersionReported && InstalledRuntimeVersion != null && InstalledRuntimeVersion < ClientRuntimeVersion)
				{
					oldVersionReported = true;
					oldVersion = true;
				}
			}
			if (changed)
			{
				StatusChanged?.Invoke(this, EventArgs.Empty);
			}
			if (oldVersion)
			{
				Logger.Warning($"Oculus runtime {InstalledRuntimeVersion} is older than {ClientRuntimeVersion}");
				OldVersionDetected?.Invoke(this, EventArgs.Empty);
			}
		}

		private static Version GetInstalledRuntimeVersion()
		{
			// Only the 0.8 DLL matching the process bitness is looked for. If another runtime
			// version is installed, the result is null and no old version is reported.
			string path = Path.Combine(Environment.SystemDirectory, Environment.Is64BitProcess ? "LibOVRRT64_0_8.dll" : "LibOVRRT32_0_8.dll");
			if (!File.Exists(path))
			{
				return null;
			}
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
			// Only the major, minor and build parts are kept. For example, a file of 0.7.2 gives
			// 0.7.2 < 0.8.0 and is reported, while 0.8.0 compares equal and is not.
			return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
		}
	}
}
