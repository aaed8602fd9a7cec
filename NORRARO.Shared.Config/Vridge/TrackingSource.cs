namespace NORRARO.Shared.Config.Vridge
{
    /// <summary>
    /// Stored in vridgeQuality.cfg; 0 is the default of a new config.
    /// </summary>
    public enum TrackingSource
    {
    }
}
