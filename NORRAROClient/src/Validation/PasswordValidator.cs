/*
 * Boolean password checks for presence, length bounds and equality of two entries; both length
 * bounds are inclusive.
 */
using System.Linq;

namespace NORRAROClient.Validation
{
    public class PasswordValidator
    {
        /// <summary>
        /// Returns true when non-empty.
        /// </summary>
        public static bool IsFieldFilled(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Count() is the LINQ character count, so a null password throws instead of returning
        /// false; with a limit of 8, an 8-character password passes.
        /// </summary>
        public static bool IsNotShorterThan(string password, int numOfCharacters)
        {
            if (password.Count() < numOfCharacters)
            {
                return false;
            }

            return true;
        }

        public static bool IsNotLongerThan(string password, int numOfCharacters)
        {
            if (password.Count() > numOfCharacters)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Case-sensitive ordinal comparison; two nulls match, but null and empty don't.
        /// </summary>
        public static bool ValidatePasswordMatch(string password1, string password2)
        {
            if (password1 != password2)
            {
                return false;
            }

            return true;
        }
    }
}
