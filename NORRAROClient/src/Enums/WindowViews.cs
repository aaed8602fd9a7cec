/*
 * Window views; VRIDGE is the first member, so it is the default.
 */
namespace NORRAROClient.Enums
{
    public enum WindowViews
    {
        VRIDGE,
        LIBRARY,
        DOWNLOADS,
        STORE
    }
}
