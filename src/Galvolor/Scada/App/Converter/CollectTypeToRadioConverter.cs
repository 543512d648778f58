using System;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    /// <summary> 采集方式转换
    /// 
    /// </summary>
    [ValueConversion(typeof(Galvolor.Scada.App.Base.CollectDataType), typeof(bool))]
    public class CollectTypeToRadioConverter : IValueConverter
    {
        /// <summary>
        /// Checked when the bound collection mode equals the enum name given as the converter
        /// parameter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var c = (Galvolor.Scada.App.Base.CollectDataType)value;
            var v = (Galvolor.Scada.App.Base.CollectDataType)Enum.Parse(typeof(Galvolor.Scada.App.Base.CollectDataType), parameter.ToString());

            return c == v;
        }

        /// <summary>
        /// Unchecking any radio button yields Polling, so a button for another mode being unchecked
        /// can overwrite the value with Polling.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var ischeck = (bool)value;
            var v = (Galvolor.Scada.App.Base.CollectDataType)Enum.Parse(typeof(Galvolor.Scada.App.Base.CollectDataType), parameter.ToString());
            if (ischeck)
            {
                return v;
            }
            // 默认返回值
            return Galvolor.Scada.App.Base.CollectDataType.Polling;
        }
    }
}
