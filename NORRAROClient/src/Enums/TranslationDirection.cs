/*
 * Two directions, LEFT and RIGHT; LEFT is the default value.
 */
namespace NORRAROClient.Enums
{
    public enum TranslationDirection
    {
        LEFT,
        RIGHT
    }
}
