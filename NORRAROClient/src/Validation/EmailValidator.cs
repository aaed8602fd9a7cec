/*
 * Checks e-mail text in three ways. The syntax check trims the text and matches it against a
 * case-insensitive pattern. The fill check rejects null or empty text. The server check asks the
 * public API whether the address is free. The bool methods only report a result.
 * ValidateForPasswordRetrieval and ValidateForEmailExistence throw ValidationException carrying a
 * resource message instead.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NORRAROClient.Helpers;

namespace NORRAROClient.Validation
{
    public static class EmailValidator
    {
        public static bool IsEmailValid(string email)
        {
            Regex regex = new Regex(@"^[_a-z0-9-+]+(\.[_a-z0-9-+]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,})$", RegexOptions.IgnoreCase);

            // Throws on null input.
            email = email.Trim();
            if (!regex.IsMatch(email))
            {
                return false;
            }

            return true;
        }

        public static bool IsFieldFilled(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }

            return true;
        }

        public static void ValidateForPasswordRetrieval(string email)
        {
            // Whitespace-only text gets past this check, trims to "" and then fails the pattern,
            // so it raises the syntax message rather than the empty one.
            if (string.IsNullOrEmpty(email))
            {
                throw new ValidationException(Properties.Resources.ValidationEmptyEmail);
            }

            Regex regex = new Regex(@"^[_a-z0-9-+]+(\.[_a-z0-9-+]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,})$", RegexOptions.IgnoreCase);

            email = email.Trim();
            if (!regex.IsMatch(email))
            {
                throw new ValidationException(Properties.Resources.ValidationEmailSyntaxError);
            }
        }

        /// <summary>
        /// The returned task fails with the exception thrown below, so the caller can await it.
        /// </summary>
        public static async Task ValidateForEmailExistence(string email)
        {
            // The address is sent as given, without the trimming the syntax checks apply.
            bool isEmailFree = await APIClientHelper.Instance.Client.Public.CheckIfEmailFree(email);

            if (!isEmailFree)
            {
                // An address that is already taken reports the syntax-error message.
                throw new ValidationException(Properties.Resources.ValidationEmailSyntaxError);
            }
        }
    }
}
