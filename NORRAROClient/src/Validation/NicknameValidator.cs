/*
 * Two boolean checks for nickname text: one that the text is present, one that every character is
 * a letter or digit.
 */
namespace NORRAROClient.Validation
{
    public static class NicknameValidator
    {
        /// <summary>
        /// Returns true when the text is not empty.
        /// </summary>
        public static bool IsFieldFilled(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return true;
        }

        public static bool IsAlphaNumeric(string text)
        {
            // Null, empty or whitespace-only text counts as alphanumeric here, so pair this with
            // IsFieldFilled; text such as "a b" fails because of the space.
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (char character in text)
                {
                    if (!char.IsLetterOrDigit(character))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
