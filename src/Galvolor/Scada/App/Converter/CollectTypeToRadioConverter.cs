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
        /// A checked button writes its mode; a button being unchecked writes nothing, so it never
        /// overwrites the mode another button just set.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var ischeck = (bool)value;
            var v = (Galvolor.Scada.App.Base.CollectDataType)Enum.Parse(typeof(Galvolor.Scada.App.Base.CollectDataType), parameter.ToString());
            if (ischeck)
            {
                return v;
            }
            // 取消选中时不改变绑定值
            return Binding.DoNothing;
        }
    }
}
