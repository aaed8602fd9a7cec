namespace NORRAROClient.VRModeCommunication
{
    /// <summary>
    /// The kinds of messages exchanged with the VR-mode app over the VR channel.
    /// </summary>
    public enum MessageType
    {
        Empty,
        RunGame,
        OwnedGames,
        Initialized,
        DownloadGame,
        PauseDownload,
        CancelDownload,
        ResumeDownload,
        RemoveGame,
        AddFreeGame,
        StoreDTO,
        TagsDTO,
        TopListsDTO,
        FeaturedGames,
        UpdateGameStatus,
        PauseVRMode,
        UnpauseVRMode
    }
}
