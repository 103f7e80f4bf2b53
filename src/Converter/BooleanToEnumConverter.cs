/*
 * Maps a bound value to true when its text equals the parameter's text, and maps true back to the
 * parameter.
 */
using System;
using System.Windows.Data;

namespace SlabImporter.Converter
{
    public class BooleanToEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both sides pass through System.Convert.ToString, so an enum value Red and a string
            // parameter "Red" compare equal.
            if (System.Convert.ToString(value).Equals(System.Convert.ToString(parameter)))
            {
                return true;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (System.Convert.ToBoolean(value))
            {
                return parameter;
            }
            // False maps back to null, not to any enum value.
            return null;
        }
    }
}
