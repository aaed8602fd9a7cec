/*
 * Throws a ValidationException with the missing-fields message when the text is null or empty;
 * whitespace-only text passes.
 */
using System.ComponentModel.DataAnnotations;

namespace NORRAROClient.Validation
{
    public static class NullOrEmptyValidator
    {
        public static void Validate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ValidationException(Properties.Resources.ValidationFieldsMissing);
            }
        }
    }
}
