/*
 * Convert gives true only for the exact StringTable text. ConvertBack writes that text for true
 * and a second StringTable text for false, null or a non-bool value, so true round-trips.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using App.Strings;

namespace Galvolor.Scada.App.Converter
{
    /// <summary>
    /// Converter to return a boolean from a string
    /// </summary>
    public class StringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is string) ? (string)value == StringTable.GetString95() : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((value is bool) && (bool)value) ? StringTable.GetString95() : StringTable.GetString96();
        }
    }
}
