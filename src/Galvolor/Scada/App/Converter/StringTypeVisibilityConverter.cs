/*
 * Shows a string editor only when the bound text equals the StringTable name for that type; null
 * or any other value collapses it. ConvertBack throws, so bind this converter one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using App.Strings;


namespace Galvolor.Scada.App.Converter
{
    public class StringTypeVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Returns Visibility.Visible if the value is a string naming the string data type.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string && (string)value == StringTable.GetString97())
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
