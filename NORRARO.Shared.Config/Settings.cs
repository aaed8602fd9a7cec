namespace NORRARO.Shared.Config
{
    public static class Settings
    {
        /// <summary>
        /// Sent as ASCII in every UDP hello broadcast.
        /// </summary>
        public const string CyvovexClientBroadcasstHelloMessage = "CYVOVEX_CLIENT_HELLO";
    }
}
