using System;
using System.Windows.Data;

namespace Galvolor.Scada.App.Converter
{
    /// <summary> 节点标识类型转换
    /// 
    /// </summary>
    [ValueConversion(typeof(Galvolor.Scada.App.Base.NodeIdentifierType), typeof(bool))]
    public class NodeIdentifierTypeToRadioConverter : IValueConverter
    {
        /// <summary>
        /// Checked when the bound identifier type equals the enum name passed as the converter
        /// parameter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var c = (Galvolor.Scada.App.Base.NodeIdentifierType)value;
            var v = (Galvolor.Scada.App.Base.NodeIdentifierType)Enum.Parse(typeof(Galvolor.Scada.App.Base.NodeIdentifierType), parameter.ToString());

            return c == v;
        }

        /// <summary>
        /// A checked button writes its identifier type; a button being unchecked writes nothing,
        /// so it never overwrites the type another button just set.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var ischeck = (bool)value;
            var v = (Galvolor.Scada.App.Base.NodeIdentifierType)Enum.Parse(typeof(Galvolor.Scada.App.Base.NodeIdentifierType), parameter.ToString());
            if (ischeck)
            {
                return v;
            }
            // 取消选中时不改变绑定值
            return Binding.DoNothing;
        }
    }
}
