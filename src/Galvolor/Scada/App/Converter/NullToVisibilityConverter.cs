using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    /// <summary>
    /// A converter to convert a null object into a <see cref="Visibility"/>. If the object is null, it will return <see cref="Visibility.Collapsed"/> else returns <see cref="Visibility.Visible"/>
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null collapses; empty strings, zero and false stay Visible. ConvertBack throws,
            // so use this only in one-way bindings.
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
