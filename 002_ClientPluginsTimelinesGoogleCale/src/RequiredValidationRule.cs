/*
 * A WPF validation rule that rejects a value whose text form is empty and accepts anything else; a
 * null value counts as empty.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        var result = new ValidationResult(true, null);

        value ??= string.Empty;

        if (value.ToString()!.Length <= 0)
        {
            result = new ValidationResult(false, "Field is required");
        }

        return result;
    }
}
