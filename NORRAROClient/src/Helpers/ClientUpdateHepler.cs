/*
 * Keeps the update channel choice in updater.cfg, a JSON file in the config directory, and points
 * the update manager at the manifest URL stored there. The singleton constructor loads or creates
 * the config and falls back to a built-in manifest address when the URL is missing or too short.
 * It then sets the source and rolls back a restarted update if one is required. SaveVmToConfig and
 * RefreshSource each ask the server for the channel's manifest URL with a 3-second limit, write
 * the file under cfgFileLock and replace the cached config. TryToUpdate refreshes the source
 * unless it was set manually and shows the update dialog when updates exist.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Transitionals.Controls;
using NORRARO.Shared.Config.Updater;
using NORRAROClient.ViewModels.ViewVM;
using NORRAROClient.Views;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Sources;
using Newtonsoft.Json;

namespace NORRAROClient.Helpers
{
	internal class ClientUpdateHepler
	{
		/// <summary>
		/// Holds the config last loaded or saved; a failed save sets it to null.
		/// </summary>
		private UpdaterConfig config;

		private static ClientUpdateHepler instance;

		private object cfgFileLock = new object();

		private readonly UpdateManager updateManager;

		private DispatcherTimer updateCheckTimer;

		public string UpdatesSource => (updateManager.UpdateSource as SimpleWebSource)?.FeedUrl;

		/// <summary>
		/// Set by SetSourceManually; while true, TryToUpdate skips refreshing and automatic checks
		/// are not started.
		/// </summary>
		public bool HasCustomUpdatesSource { get; private set; }

		public UpdaterConfig LoadConfig()
		{
			try
			{
				string path = Path.Combine(SettingsHelper.Instance.ConfigDirectory, "updater.cfg");
				if (!File.Exists(path))
				{
					// CreateDefaultConfig also sets config, so config holds a value on this path.
					CreateDefaultConfig();
				}
				else
				{
					string json;
					lock (cfgFileLock)
					{
						json = File.ReadAllText(path);
					}
					config = JsonConvert.DeserializeObject<UpdaterConfig>(json);
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't load update config", exception);
				// Any read or parse failure falls back to the stable defaults.
				CreateDefaultConfig();
			}
			return config;
		}

		private void CreateDefaultConfig()
		{
			UpdaterSettingsVM stableSettings = new UpdaterSettingsVM
			{
				IsStableSelected = true,
				CustomName = null
			};
			try
			{
				SaveVmToConfig(stableSettings);
			}
			catch (Exception exception)
			{
				Logger.Error("Error creating default updater config file.", exception);
			}
			finally
			{
				// If the save failed or left no manifest URL, a stable config with the built-in
				// address is used in memory only and is not written to disk.
				if (config == null || string.IsNullOrWhiteSpace(config.LastManifestURL))
				{
					config = new UpdaterConfig
					{
						Channel = UpdaterConfig.StableChannelName,
						CustomUpdate = null,
						LastManifestURL = "https://updates.example/updates/updatesFeedv2.xml"
					};
				}
			}
		}

		public void SaveVmToConfig(UpdaterSettingsVM vm)
		{
			string path = Path.Combine(SettingsHelper.Instance.ConfigDirectory, "updater.cfg");
			// This changes the caller's view model as well as the saved config.
			if (!vm.IsBetaSelected && !vm.IsCustomSelected && !vm.IsStableSelected)
			{
				Logger.Info("No update channel selected, defaulting to stable.");
				vm.IsStableSelected = true;
				vm.CustomName = null;
			}
			try
			{
				UpdaterConfig config = new UpdaterConfig();
				// When several flags are set, stable wins over beta, and beta wins over custom.
				if (vm.IsStableSelected)
				{
					config.Channel = UpdaterConfig.StableChannelName;
				}
				else if (vm.IsBetaSelected)
				{
					config.Channel = UpdaterConfig.BetaChannelName;
				}
				else
				{
					if (!vm.IsCustomSelected)
					{
						throw new InvalidOperationException("Invalid object state.");
					}
					config.Channel = UpdaterConfig.CustomChannelName;
					config.CustomUpdate = vm.CustomName;
				}
				Task<NORRARO.WebAPI.Contracts.DTO.Responses.Updater.UpdateInfoDTO> task = Task.Run(() =>
				{
					return UpdaterSettingsVM.GetUpdateInfo(config.Channel, config.CustomUpdate, true);
				});
				// A slower server call keeps running, but its result is discarded.
				if (task.Wait(TimeSpan.FromSeconds(3.0)))
				{
					NORRARO.WebAPI.Contracts.DTO.Responses.Updater.UpdateInfoDTO result = task.Result;
					// A null result throws here and goes to the general catch, which clears
					// config.
					config.LastManifestURL = result.ManifestURL;
					string contents = JsonConvert.SerializeObject(config, Formatting.Indented);
					lock (cfgFileLock)
					{
						File.WriteAllText(path, contents);
					}
					// The cache is replaced only after the file has been written.
					this.config = config;
				}
				else
				{
					Logger.Error("Couldn't contact update server to get manifests.");
					throw new TimeoutException("Update server couldn't be reached.");
				}
			}
			catch (TimeoutException)
			{
			}
			catch (Exception exception)
			{
				Logger.Error("Error creating updater config file", exception);
				config = null;
			}
		}

		public static ClientUpdateHepler Instance => instance ?? (instance = new ClientUpdateHepler());

		private ClientUpdateHepler()
		{
			updateManager = UpdateManager.Instance;
			HasCustomUpdatesSource = false;
			string manifestUrl;
			try
			{
				LoadConfig();
				manifestUrl = config.LastManifestURL;
				// A null URL or one shorter than 5 characters is treated as invalid.
				if (manifestUrl == null || manifestUrl.Length < 5)
				{
					throw new InvalidOperationException("Manifest too short: " + manifestUrl);
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Default update config creation error.", exception);
				manifestUrl = "https://updates.example/updates/updatesFeedv2.xml";
			}
			Logger.Info("Using update server @ " + manifestUrl);
			updateManager.UpdateSource = new SimpleWebSource(manifestUrl);
			// This runs after the source is set and before the state is read, so that the rollback
			// check sees the restored state.
			updateManager.ReinstateIfRestarted();
			if (updateManager.State == UpdateManager.UpdateProcessState.RollbackRequired)
			{
				updateManager.RollbackUpdates();
			}
		}

		public void TryToUpdate(bool forceUpdate = true)
		{
			if (!HasCustomUpdatesSource)
			{
				// The refresh result is ignored; on failure the previous source stays in use.
				RefreshSource();
			}
			if (!updateManager.IsWorking)
			{
				// Checks are skipped while the manager is working, and leftovers are cleared
				// before a new check.
				updateManager.CleanUp();
				try
				{
					updateManager.CheckForUpdates();
					if (updateManager.UpdatesAvailable > 0)
					{
						// Timer ticks pass false; direct calls default to true.
						ClientUpdate clientUpdate = new ClientUpdate(forceUpdate);
						clientUpdate.ShowDialog();
					}
				}
				catch (Exception exception)
				{
					Logger.Error("Couldn't check for updates.", exception);
				}
			}
		}

		public void SetSourceManually(string sourceAddress)
		{
			updateManager.UpdateSource = new SimpleWebSource(sourceAddress);
			// A timer that is already running is not stopped here.
			HasCustomUpdatesSource = true;
		}

		public void StartCheckingForUpdates()
		{
			if (HasCustomUpdatesSource)
			{
				Logger.Info("Custom update source - skipping autocheck");
				return;
			}
			// The constructor arguments are days, hours, minutes and seconds, so the interval is
			// one hour.
			TimeSpan interval = new TimeSpan(0, 1, 0, 0);
			updateCheckTimer = new DispatcherTimer
			{
				Interval = interval
			};
			updateCheckTimer.Tick += delegate
			{
				TryToUpdate(forceUpdate: false);
			};
			updateCheckTimer.Start();
		}

		public void StopCheckingForUpdates()
		{
			// Safe to call when checking was never started.
			if (updateCheckTimer != null && updateCheckTimer.IsEnabled)
			{
				updateCheckTimer.Stop();
			}
		}

		private bool RefreshSource()
		{
			try
			{
				string path = Path.Combine(SettingsHelper.Instance.ConfigDirectory, "updater.cfg");
				UpdaterConfig cfg = LoadConfig();
				Task<NORRARO.WebAPI.Contracts.DTO.Responses.Updater.UpdateInfoDTO> task = Task.Run(() =>
				{
					return UpdaterSettingsVM.GetUpdateInfo(cfg.Channel, cfg.CustomUpdate, true);
				});
				// On timeout the method returns false without logging, and the source is not
				// changed.
				if (task.Wait(TimeSpan.FromSeconds(3.0)))
				{
					NORRARO.WebAPI.Contracts.DTO.Responses.Updater.UpdateInfoDTO result = task.Result;
					cfg.LastManifestURL = result.ManifestURL;
					string contents = JsonConvert.SerializeObject(cfg, Formatting.Indented);
					lock (cfgFileLock)
					{
						File.WriteAllText(path, contents);
					}
					config = cfg;
					updateManager.UpdateSource = new SimpleWebSource(cfg.LastManifestURL);
					Logger.Debug("Refreshed update source to: " + cfg.LastManifestURL);
					return true;
				}
			}
			catch (Exception exception)
			{
				Logger.Error("Couldn't refresh update source, client restart will be required.", exception);
			}
			return false;
		}
	}
}
