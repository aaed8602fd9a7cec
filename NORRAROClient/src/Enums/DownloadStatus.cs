/*
 * Download states; READY is the first member, so it is the default of an unset field.
 */
namespace NORRAROClient.Enums
{
    public enum DownloadStatus
    {
        READY,
        UNDEFINED,
        IN_PROGRESS,
        PAUSED,
        CANCELED,
        DONE,
        ERROR,
        SERVER_ERROR,
        CORRUPT_KEY,
        VALIDATING,
        MOVING_FILES,
        ALLOCATING_SPACE
    }
}
