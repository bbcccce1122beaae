/*
 * A WPF validation rule that fails any value whose text is empty, returning a fixed error message,
 * and passes everything else.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            if (value == null)
            {
                // Mapping null to an empty string lets the length check below run without a null
                // reference and makes null fail.
                value = String.Empty;
            }

            // Only length is checked, so whitespace-only text such as " " passes.
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Login ID is required.");
            }

            return result;
        }
    }
}
