/*
 * Blank input passes; otherwise the trimmed value must be an optional bracketed or plus-prefixed
 * digit group, followed only by digits, spaces, hyphens, underscores or brackets, or a
 * ValidationException is thrown.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace NORRAROClient.Validation
{
    public static class PhoneValidator
    {
        public static void Validate(string phone)
        {
            if (!string.IsNullOrWhiteSpace(phone))
            {
                Regex regex = new Regex(@"^(\(?\+?[0-9]*\)?)?[0-9_\- \(\)]*$");
                
                phone = phone.Trim();
                if (!regex.IsMatch(phone))
                {
                    throw new ValidationException(Properties.Resources.ValidationPhoneSyntaxError);
                }
            }
        }
    }
}
