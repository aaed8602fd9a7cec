namespace NORRARO.Shared.Config.Vridge
{
    /// <summary>
    /// Stream quality settings, saved as JSON in Config/vridgeQuality.cfg.
    /// </summary>
    public class EncoderSettings
    {
        /// <summary>
        /// Json.NET binds the saved values to these parameters by name.
        /// </summary>
        public EncoderSettings(int width, int height, int bitrateMbps, bool isHalfFPS)
        {
            Width = width;
            Height = height;
            BitrateMbps = bitrateMbps;
            IsHalfFPS = isHalfFPS;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public int BitrateMbps { get; set; }
        public bool IsHalfFPS { get; set; }

        /// <summary>
        /// Follows IsHalfFPS; written to the file but never read back.
        /// </summary>
        public int Framerate => IsHalfFPS ? 30 : 60;

        public EncoderCodec Codec { get; set; }

        /// <summary>
        /// Structure version of the file; 0 when the file predates it.
        /// </summary>
        public int VersionStamp { get; set; }

        public EncoderType PrefEncoder { get; set; }
        public string PresetName { get; set; }
        public bool IsAdvancedExpanded { get; set; }
        public TrackingSource TrackingSource { get; set; }
        public int Renderscale { get; set; }
        public bool IgnoreAutoAdjustments { get; set; }
        public bool SteamvrWatchdog { get; set; }
        public bool SteamvrFakeSensor { get; set; }
        public int SteamvrDisplayMode { get; set; }
        public bool UseLegacyProfile { get; set; }

        /// <summary>
        /// Encoder flags of files older than version 3.
        /// </summary>
        public bool? AllowNVENC { get; set; }
        public bool? ForceIntelQS { get; set; }

        public override string ToString()
        {
            return $"{Width}x{Height}@{Framerate}, {BitrateMbps} Mbps, {Codec}, {PrefEncoder}, preset {PresetName}";
        }
    }
}
