/*
 * Maps an integer byte-order setting to display text and back. 1 shows as the HIGH_LOW resource
 * and every other number as LOW_HIGH. Going back, only text equal to HIGH_LOW gives 1 and anything
 * else gives 0, so a stored 2 that is shown and written back becomes 0.
 */
using System;
using Galvolor.Scada.App.Resx;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    /// <summary>
    /// 高低位顺序转换：1 对应高位在左，其他值对应低位在左
    /// </summary>
    public class HighLowBitStringIntConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed int for this unboxing.
            var number = (int)value;
            if (number == 1)
            {
                return AppStrings.HIGH_LOW;
            }
            else
            {
                return AppStrings.LOW_HIGH;
            }
           
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var valueStr = (string)value;
            if (valueStr == AppStrings.HIGH_LOW)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
