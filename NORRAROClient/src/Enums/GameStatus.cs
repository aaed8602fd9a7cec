/*
 * Game states; UNPLAYABLE is the first member, so it is the default.
 */
namespace NORRAROClient.Enums
{
    public enum GameStatus
    {
        UNPLAYABLE,
        PLAYABLE,
        DOWNLOADING,
        PAUSED,
        IN_QUEUE
    }
}
