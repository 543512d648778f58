/*
 * Maps Microsoft.Extensions.Logging levels onto FirstOptions and passes each message to one
 * FileLogger shared by every Logger instance.
 */
using Logging;
using Microsoft.Extensions.Logging;

namespace Galvolor.Scada.App.Common
{
    /// <summary>
    /// 运行日志：把每一行交给文件日志保存
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// 文件日志（保存线程只启动一次）
        /// </summary>
        private static readonly FileLogger fileLogger = new FileLogger();

        /// <summary>
        /// 写一条日志
        /// </summary>
        /// <param name="message">信息</param>
        /// <param name="level">日志级别</param>
        public void Write(string message, LogLevel level)
        {
            // Trace, Debug, Information and None stay Information, and Critical is logged as
            // Error.
            FirstOptions type = FirstOptions.Information;
            if (level == LogLevel.Warning)
            {
                type = FirstOptions.Warning;
            }
            else if (level == LogLevel.Error || level == LogLevel.Critical)
            {
                type = FirstOptions.Error;
            }
            fileLogger.LogMessage(message, type);
        }
    }
}
