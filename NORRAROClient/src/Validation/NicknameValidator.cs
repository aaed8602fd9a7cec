namespace NORRAROClient.Validation
{
    public static class NicknameValidator
    {
        /// <summary>
        /// Returns true when the text is NOT empty, the opposite of what the name says.
        /// </summary>
        public static bool IsFieldEmpty(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return true;
        }

        public static bool IsAlphaNumeric(string text)
        {
            // Blank or null text counts as alphanumeric; letters from any script pass.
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
