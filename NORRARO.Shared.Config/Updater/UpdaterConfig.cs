namespace NORRARO.Shared.Config.Updater
{
    /// <summary>
    /// Contents of updater.cfg. Channel names are upper-case.
    /// </summary>
    public class UpdaterConfig
    {
        public const string StableChannelName = "STABLE";
        public const string BetaChannelName = "BETA";
        public const string CustomChannelName = "CUSTOM";

        public string Channel { get; set; }

        /// <summary>
        /// Codename of the custom channel.
        /// </summary>
        public string CustomUpdate { get; set; }

        public string LastManifestURL { get; set; }
    }
}
