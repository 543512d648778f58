namespace Galvolor.Scada.App.Resx
{
    /// <summary>
    /// 界面文字资源
    /// </summary>
    public static class AppStrings
    {
        /// <summary>
        /// 空字符串
        /// </summary>
        public static string BytesEmpty => "";

        /// <summary>
        /// 数组元素分隔符
        /// </summary>
        public static string COMMA => ",";

        /// <summary>
        /// 数组开始
        /// </summary>
        public static string ARRARY_TIP => "[";

        /// <summary>
        /// 数组结束
        /// </summary>
        public static string ARRARY_END_TIP => "]";

        /// <summary>
        /// 高位在前（与 EquipmentViewModel.HighLowBitItems 一致）
        /// </summary>
        public static string HIGH_LOW => "大端序";

        /// <summary>
        /// 低位在前（与 EquipmentViewModel.HighLowBitItems 一致）
        /// </summary>
        public static string LOW_HIGH => "小端序";
    }
}
