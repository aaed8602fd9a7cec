namespace NORRARO.Shared.Config
{
    /// <summary>
    /// Server side service type ids; 0 is no service.
    /// </summary>
    public enum PremiumServiceType
    {
        VRidge = 1
    }
}
