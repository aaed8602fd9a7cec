namespace NORRARO.WebAPI.Contracts
{
    /// <summary>
    /// Error codes the web API answers with.
    /// </summary>
    public enum APIErrors
    {
        Unknown = 0,
        NoConnection,
        InvalidCredentials,
        InvalidProtocolVersion,
        InvalidAPIVersion,
        InvalidClientVersion,
        UserBanned,
        EmailNotConfirmed,
        LibraryGameNotFound,
        VersionSetNotEditable
    }
}
