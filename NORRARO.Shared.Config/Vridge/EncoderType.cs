namespace NORRARO.Shared.Config.Vridge
{
    /// <summary>
    /// Stored as a number in vridgeQuality.cfg: keep the values.
    /// </summary>
    public enum EncoderType
    {
        NVENC = 0,
        QS = 1,
        AnyGpu = 2,
        Software = 3
    }
}
