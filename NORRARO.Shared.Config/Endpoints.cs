namespace NORRARO.Shared.Config
{
    public static class Endpoints
    {
        /// <summary>
        /// Web API address used when the client settings name none.
        /// </summary>
        public const string DefaultApiServerAddress = "http://127.0.0.1:5080/";

        /// <summary>
        /// UDP port the client broadcasts its hello to while searching for a phone.
        /// </summary>
        public const int CyvovexClientBroadcastPort = 38221;

        /// <summary>
        /// TCP port the client listens on for the phone's control connection.
        /// </summary>
        public const int CyvovexClientServerPort = 38220;

        /// <summary>
        /// TCP port on this machine the VR mode client connects to.
        /// </summary>
        public const int VRClientServerPort = 38222;
    }
}
