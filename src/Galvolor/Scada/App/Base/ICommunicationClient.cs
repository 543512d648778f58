using System;
using System.Collections.Generic;

namespace Galvolor.Scada.App.Base
{
    /// <summary>
    /// 通信端接口
    /// </summary>
    public interface ICommunicationClient : IDisposable
    {
        /// <summary>
        /// 开始连接
        /// </summary>
        void Connect();

        /// <summary>
        /// 通信端口开启状态
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Settable at runtime, so any reconnect loop should re-read it rather than cache it.
        /// Connected reports state only and does not connect by itself.
        /// </summary>
        int ReconnectTime { get; set; }

        /// <summary>
        /// 手动读取
        /// </summary>
        void ReadValue(Node node);

        /// <summary>
        ///订阅被动通知
        /// </summary>
        /// <param name="nodes"></param>
        void ReceiveNotifications(List<Node> nodes);

        /// <summary>
        /// 同步写值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node"></param>
        /// <param name="value"></param>
        void Write<T>(Node node, T value);
    }
}
