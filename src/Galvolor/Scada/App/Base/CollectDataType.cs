namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 采集数据类型
    /// </summary>
    public enum CollectDataType
    {
        /// <summary>
        /// 轮询采集
        /// </summary>
        Polling = 0,

        /// <summary>
        /// 订阅采集
        /// </summary>
        Subscribe = 1,

        /// <summary>
        /// 无
        /// </summary>
        None = 2,
    }
}
