using App.Strings;

namespace Galvolor.Scada.App.Common
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// 设备配置文件（与 Application.LoadConfig(null) 读取的是同一个文件）
        /// </summary>
        public static readonly string config = StringTable.GetString184();
    }
}
