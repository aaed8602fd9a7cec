/*
 * Download error kinds; NONE is first, so it is the default value.
 */
namespace NORRAROClient.Enums
{
    public enum DownloadError
    {
        NONE,
        IN_QUEUE,
        SERVER_ERROR,
        CLIENT_ERROR,
        ALLOCATION_ERROR,
        CHECKSUM_ERROR
    }
}
