using System;
using System.Globalization;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    /// <summary>
    /// A converter to convert a null object into a boolean
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-null value, including false, 0 or an empty string, gives true. Use only in
            // one-way bindings.
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
