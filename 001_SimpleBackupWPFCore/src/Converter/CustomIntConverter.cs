using System.Globalization;
using MudBlazor;

namespace SimpleBackupWPF.Core.Converter;

/// <summary>
/// Converts the text of a numeric field to an int and back; text that is no whole number is
/// reported as a conversion error.
/// </summary>
public class CustomIntConverter : Converter<int>
{
    public CustomIntConverter()
    {
        SetFunc = value => value.ToString(Culture);
        GetFunc = text =>
        {
            if (int.TryParse(text, NumberStyles.Integer, Culture, out var value))
            {
                return value;
            }

            UpdateGetError("Not a valid number");
            return 0;
        };
    }
}
