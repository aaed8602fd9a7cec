/*
 * Backs the update-channel settings view. It loads the saved updater config, marks the stable,
 * beta or custom option, and shows that channel's version and patch notes from the public API.
 * Selecting an option starts an asynchronous lookup that first shows a loading placeholder.
 * Answers come from a static cache keyed on channel plus custom name, and a request counter drops
 * stale answers. Every option or name change sets a dirty flag, and Save writes the config and
 * starts an update only when that flag is set and the client isn't offline. Instances meant to
 * reflect the config come from LoadVM; the public constructor leaves every option unselected.
 */
using System.Windows;
using NORRAROClient.Helpers;
using NORRARO.Shared.Config.Updater;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;
using GalaSoft.MvvmLight;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NORRAROClient.ViewModels.ViewVM
{
    public class UpdaterSettingsVM : ViewModelBase
    {
        /// <summary>
        /// Static, so cached answers are shared by all instances for the life of the process.
        /// Because a null custom name concatenates as empty, the stable and beta keys are just the
        /// channel names.
        /// </summary>
        private static readonly Dictionary<string, UpdateInfoDTO> updateInfoCache = new Dictionary<string, UpdateInfoDTO>();

        /// <summary>
        /// Set by each option setter and by CustomName. The loading constructor clears it at the
        /// end, so the initial selection doesn't count as a change.
        /// </summary>
        bool isDirty = false;
        bool isStableSelected = false;
        bool isBetaSelected = false;
        bool isCustomSelected = false;
        string customName;
        int infoRequest = 0;

        /// <summary>
        /// Parameterless ctor for the XMAL validation
        /// </summary>
        public UpdaterSettingsVM() :base()
        {
        }

        /// <summary>
        /// Private because one should load this object from a config
        /// </summary>
        /// <param name="config">Config to load</param>
        private UpdaterSettingsVM(UpdaterConfig config)
        {
            // A null Channel would throw here; LoadVM prevents that by replacing a blank channel
            // with the stable default.
            string channel = config.Channel.ToUpper();

            // Assigning through the property also starts the info lookup for that channel.
            if (channel == UpdaterConfig.StableChannelName)
                IsStableSelected = true;
            else if (channel == UpdaterConfig.BetaChannelName)
                IsBetaSelected = true;
            else if (channel == UpdaterConfig.CustomChannelName && !string.IsNullOrWhiteSpace(config.CustomUpdate))
            {
                CustomName = config.CustomUpdate;
                IsCustomSelected = true;
            }
            else
            {
                Logger.Info("No update channel selected, defaulting to stable.");
                IsStableSelected = true;
                CustomName = null;
            }

            isDirty = false;
        }

        public bool IsStableSelected
        {
            get { return isStableSelected; }
            set
            {
                isStableSelected = value;
                isDirty = true;
                // The returned task is not awaited, so the setter returns at once and the panel
                // fills in later through PropagateInfoToUI.
                if (value) ShowUpdateInfo(UpdaterConfig.StableChannelName, null);
            }
        }

        public bool IsBetaSelected
        {
            get { return isBetaSelected; }
            set
            {
                isBetaSelected = value;
                isDirty = true;
                if (value) ShowUpdateInfo(UpdaterConfig.BetaChannelName, null);
            }
        }

        public bool IsCustomSelected
        {
            get { return isCustomSelected; }
            set
            {
                isCustomSelected = value;
                isDirty = true;
                // With no custom name set yet this shows "Invalid codename" until UpdateCustom is
                // called.
                if (value) ShowUpdateInfo(UpdaterConfig.CustomChannelName, CustomName);
            }
        }

        public bool IsInfoLoading { get; set; }

        public string SelectedVersion { get; set; }
        public string SelectedPatchNotes { get; set; }

        /// <summary>
        /// Changing the name doesn't refresh the info panel; UpdateCustom does that.
        /// </summary>
        public string CustomName
        {
            get { return customName; }
            set
            {
                customName = value;
                isDirty = true;
            }
        }

        /// <summary>
        /// Notifies the UI about the right panel's properties, which don't raise change notifications themselves
        /// </summary>
        public void RefreshRightPanel()
        {
            RaisePropertyChanged(() => SelectedVersion);
            RaisePropertyChanged(() => SelectedPatchNotes);
            RaisePropertyChanged(() => IsInfoLoading);
        }

        /// <summary>
        /// Any failure while loading the config, or a blank channel, falls back to stable with no
        /// custom name and is logged as a warning.
        /// </summary>
        public static UpdaterSettingsVM LoadVM()
        {
            UpdaterConfig cfg;
            try
            {
                cfg = ClientUpdateHepler.Instance.LoadConfig();
                if (string.IsNullOrWhiteSpace(cfg.Channel)) throw new System.Exception("Update channel is null.");
            }
            catch (System.Exception e)
            {
                Logger.Warning("Missing updater config. Creating stable default. Cause: " + e.Message);
                cfg = new UpdaterConfig { Channel = UpdaterConfig.StableChannelName, CustomUpdate = null };
            }

            return new UpdaterSettingsVM(cfg);
        }

        /// <summary>
        /// Shows details about updates in UI while they're loading from the server
        /// </summary>
        /// <param name="channel">Update channel "stable/beta/custom".</param>
        /// <param name="customName"></param>
        /// <param name="forceRefreshFromServer"></param>
        async Task ShowUpdateInfo(string channel, string customName, bool forceRefreshFromServer = false)
        {
            // Only the latest request may fill the panel, so a late answer for an earlier channel
            // is dropped.
            int request = ++infoRequest;
            // The counter has already been bumped, so an earlier lookup still in flight is
            // discarded and can't overwrite this message.
            if (channel == UpdaterConfig.CustomChannelName && string.IsNullOrWhiteSpace(customName))
            {
                PropagateInfoToUI(new UpdateInfoDTO { VersionString = "Invalid codename", PatchNotes = "Invalid codename" });
                return;
            }

            // A null argument makes the panel show "<loading>" until the answer arrives.
            PropagateInfoToUI(null);

            UpdateInfoDTO info;
            try
            {
                info = await GetUpdateInfo(channel, customName, forceRefreshFromServer);
            }
            catch (System.Exception e)
            {
                // A failed request shows its error instead of leaving the panel loading.
                info = new UpdateInfoDTO { VersionString = "Unavailable", PatchNotes = e.Message };
            }
            if (request != infoRequest) return;

            PropagateInfoToUI(info);
        }

        /// <summary>
        /// A cache hit returns without contacting the server unless a refresh is forced. If the API
        /// call throws, the cache is left untouched, so the next lookup tries the server again.
        /// </summary>
        public static async Task<UpdateInfoDTO> GetUpdateInfo(string channel, string customName, bool forceRefreshFromServer = false)
        {
            if (updateInfoCache.ContainsKey(channel + customName) && !forceRefreshFromServer)
                return updateInfoCache[channel + customName];
            var info = await APIClientHelper.Instance.Client.Public.GetUpdaterInfo(channel, customName, "1.3.3");
            string key = channel + customName;
            // Remove-then-Add replaces an entry that is already present, for example after a
            // forced refresh or a parallel lookup for the same key, where Add alone would throw.
            if (updateInfoCache.ContainsKey(key)) updateInfoCache.Remove(key);
            updateInfoCache.Add(key, info);
            return info;
        }

        /// <summary>
        /// Propagates the information to the UI. Takes care of switching to the Dispatcher thread.
        /// </summary>
        /// <param name="info">The information to propagate - if null, the UI will just show "loading..."</param>
        void PropagateInfoToUI(UpdateInfoDTO info)
        {
            // Invoke blocks until the UI thread has run the update. The panel properties raise no
            // change events of their own, so RefreshRightPanel notifies the view at the end.
            Application.Current.Dispatcher.Invoke(() => {
                IsInfoLoading = info == null;

                if (IsInfoLoading)
                {
                    SelectedPatchNotes = "<loading>";
                    SelectedVersion = "<loading>";
                }
                else
                {
                    SelectedPatchNotes = info.PatchNotes;
                    SelectedVersion = info.VersionString;
                }

                RefreshRightPanel();
            });
        }

        /// <summary>
        /// Call this after editing CustomName. It does nothing unless the custom option is
        /// selected, and it never forces a refresh, so a name already cached is not fetched again.
        /// </summary>
        public void UpdateCustom()
        {
            if (IsCustomSelected)
                ShowUpdateInfo(UpdaterConfig.CustomChannelName, CustomName, false);
        }

        public void Save()
        {
            // Does nothing if no setter has run since loading or since the last successful save.
            if (isDirty)
            {
                // Offline mode returns before writing anything, and isDirty stays set, so a later
                // Save can try again.
                if (SettingsHelper.IsInOfflineMode)
                {
                    System.Windows.Forms.MessageBox.Show("Can't change update preferences.", "You're in offline mode", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }

                Logger.Info("Saving updated updater config.");

                try
                {
                    // The config is written before the update attempt. If either call throws,
                    // isDirty stays true and the error is shown in a message box.
                    ClientUpdateHepler.Instance.SaveVmToConfig(this);
                    ClientUpdateHepler.Instance.TryToUpdate(true);
                    isDirty = false;
                }
                catch (System.Exception e)
                {
                    Logger.Error("Can't save updater connfig.", e);
                    System.Windows.Forms.MessageBox.Show("Couldn't save update settings:" + System.Environment.NewLine + e.Message, "Saving error.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }
    }
}
