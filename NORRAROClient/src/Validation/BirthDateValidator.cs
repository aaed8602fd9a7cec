/*
 * Throws a ValidationException when the birth year is less than 12 below the current year; months
 * and days are ignored.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NORRAROClient.Validation
{
    public static class BirthDateValidator
    {
        public static void Validate(DateTime date)
        {
            if (DateTime.Today.Year - date.Year < 12)
            {
                throw new ValidationException(Properties.Resources.ValidationBirthDate);
            }
        }
    }
}
