using System;
using System.IO;
using Newtonsoft.Json;

namespace NORRAROClient.Helpers
{
	/// <summary>
	/// The client's settings, kept as JSON in Config/settings.conf of the client's folder. Only the
	/// properties marked JsonProperty are saved.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	internal class SettingsHelper
	{
		private static SettingsHelper instance;

		private static readonly object instanceLock = new object();

		private readonly object fileLock = new object();

		/// <summary>
		/// Version of the Terms of Service the client shows; a user who accepted an older one is
		/// asked again.
		/// </summary>
		private const int CurrentTosVersion = 1;

		private const string SettingsFileName = "settings.conf";

		public static SettingsHelper Instance
		{
			get
			{
				lock (instanceLock)
				{
					return instance ?? (instance = new SettingsHelper());
				}
			}
		}

		/// <summary>
		/// Set when the user goes on without the server after a connection error; never saved.
		/// </summary>
		public static bool IsInOfflineMode { get; set; }

		public string ApplicationDirectory { get; }

		public string ApplicationExeName { get; }

		/// <summary>
		/// Config folder of the client; it exists as soon as the settings are first used.
		/// </summary>
		public string ConfigDirectory { get; }

		/// <summary>
		/// Download staging folder: files land here before they are moved into ContentPath.
		/// </summary>
		public string TemporaryFilesDirectory { get; }

		/// <summary>
		/// Root of the installed games.
		/// </summary>
		[JsonProperty]
		public string ContentPath { get; set; }

		[JsonProperty]
		public string LoginToken { get; set; }

		[JsonProperty]
		public DateTime LoginTokenExpirationDate { get; set; }

		[JsonProperty]
		public string LoginEmail { get; set; }

		[JsonProperty]
		public string LoginPassword { get; set; }

		[JsonProperty]
		public int AcceptedTosVersion { get; set; }

		public bool IsTosAccepted => AcceptedTosVersion >= CurrentTosVersion;

		[JsonProperty]
		public int LastNewsPieceNumber { get; set; }

		/// <summary>
		/// Win32 virtual-key code of the recenter shortcut; 0 means no shortcut.
		/// </summary>
		[JsonProperty]
		public int RecenterShortcutKey { get; set; }

		/// <summary>
		/// MOD_ALT (1), MOD_CONTROL (2), MOD_SHIFT (4) and MOD_WIN (8) bits of the recenter shortcut.
		/// </summary>
		[JsonProperty]
		public int RecenterShortcutModifiers { get; set; }

		private string SettingsFilePath => Path.Combine(ConfigDirectory, SettingsFileName);

		private SettingsHelper()
		{
			ApplicationDirectory = AppDomain.CurrentDomain.BaseDirectory;
			ApplicationExeName = AppDomain.CurrentDomain.FriendlyName;
			ConfigDirectory = Path.Combine(ApplicationDirectory, "Config");
			TemporaryFilesDirectory = Path.Combine(ApplicationDirectory, "Cache");
			Directory.CreateDirectory(ConfigDirectory);
			LoadSettings();
		}

		public void AcceptCurrentTos()
		{
			AcceptedTosVersion = CurrentTosVersion;
			SaveSettings();
		}

		/// <summary>
		/// Reads the settings file over the current values. A missing or broken file leaves them as
		/// they are.
		/// </summary>
		public void LoadSettings()
		{
			try
			{
				lock (fileLock)
				{
					if (File.Exists(SettingsFilePath))
					{
						JsonConvert.PopulateObject(File.ReadAllText(SettingsFilePath), this);
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't load settings", exception);
			}
			if (string.IsNullOrWhiteSpace(ContentPath))
			{
				ContentPath = Path.Combine(ApplicationDirectory, "Content");
			}
		}

		public void SaveSettings()
		{
			try
			{
				lock (fileLock)
				{
					Directory.CreateDirectory(ConfigDirectory);
					File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't save settings", exception);
			}
		}
	}
}
