using NORRAROClient.Enums;

namespace NORRAROClient.VRModeCommunication
{
    /// <summary>
    /// A game's state as the VR-mode app sees it.
    /// </summary>
    public class VRGameInfo
    {
        public int Id { get; set; }
        public GameStatus State { get; set; }
        public int DownloadProgress { get; set; }
    }
}
