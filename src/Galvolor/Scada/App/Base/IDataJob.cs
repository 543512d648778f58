namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 作业工单
    /// </summary>
    public interface IDataJob
    {
        /// <summary>
        /// 节点数据处理
        /// </summary>
        /// <param name="node"></param>
        void Handle(Node node);
    }
}
