/*
 * Buffers log entries in a process-wide queue and appends them to date-named text files from one
 * background thread. The first FileLogger built creates the queue, fixes the root path and
 * rollover period for all later instances, and starts the save thread. Every instance adds entries
 * to that same queue under a lock. The thread takes one entry at a time, picks a folder by level,
 * opens the file for the current period, appends one line and closes the file again. Enqueue also
 * starts a cleanup at most once per day per instance, deleting Information and Warning files older
 * than 30 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Logging
{
    /// <summary>
    /// 值
    /// </summary>
    class val
    {
        public static string empta = "";
        public static string enta = "\r\n";
        public static string _split = ",";
        public static string _yyyy_MM_dd = "yyyy-MM-dd";
        public static string _yyyy_MM = "yyyy-MM";
        public static string _yyyy = "yyyy";
        public static string create_dir_day = "yyyyMMdd\\";
        /// <summary>
        /// 2013-08-26 19:44:16.512
        /// </summary>
        public static string _datetime_ms = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// 20130902052635
        /// </summary>
        public static string _datetime_g = "yyyyMMddHHmmss";
        /// <summary>
        /// Folder names per level: Error entries go under temp, Warning under waterLook, and all
        /// other levels under waterLog.
        /// </summary>
        public static string temp_name = "/temp";
        public static string all_name = "/waterLog";
        public static string look_name = "/waterLook";
        public static string _log_path = "/logs";
        public static string _file_fileter_old = "*";
    }
    /// <summary>
    /// 日志
    /// </summary>
    class LogEntry
    {
        private DateTime _time;
        private string _message;
        private string _typeName;
        private FirstOptions _typeitem;
        /// <summary>
        /// 创建一个默认消息
        /// </summary>
        public LogEntry()
            : this(val.empta, FirstOptions.Information)
        {
        }

        /// <summary>
        /// 创建一个以此消息为内容的项
        /// </summary>
        public LogEntry(string message, FirstOptions type)
            : this(DateTime.Now, message, type)
        {

        }
        /// <summary>
        /// Entries built through this constructor leave the suffix null.
        /// </summary>
        public LogEntry(DateTime time, string message, FirstOptions type)
        {
            _time = time;
            _typeitem = type;
            _message = message;
        }

        public LogEntry(DateTime time, string message, FirstOptions type, string typeName)
        {
            _time = time;
            _typeitem = type;
            _message = message;
            _typeName = typeName;
        }
        public DateTime GetTimestamp()
        {
            return _time;
        }

        public void SetTimestamp(DateTime value)
        {
            _time = value;
        }

        public string GetSuffix()
        {
            return _typeName;
        }

        public void SetSuffix(string value)
        {
            _typeName = value;
        }

        public string GetMessage()
        {
            return _message;
        }

        public void SetMessage(string value)
        {
            _message = value;
        }

        public FirstOptions GetLevel()
        {
            return _typeitem;
        }

        public void SetLevel(FirstOptions value)
        {
            _typeitem = value;
        }

        /// <summary>
        /// 日志项目转换成文件行
        /// </summary>
        public string FormatLine()
        {
            // The line is the millisecond timestamp, a comma, the message and CRLF. BfSaveFile
            // writes its own format and does not call this.
            return GetTimestamp().ToString(val._datetime_ms) + val._split + GetMessage() + val.enta;
        }

    }

    /// <summary>
    /// 日志
    /// </summary>
    class FileLogger : IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private static Queue<LogEntry> _logItems;
        // ReSharper disable once InconsistentNaming
        private static string pathLog;
        /// <summary>
        /// Set by the first constructor and cleared by Dispose. While false, the save thread closes
        /// the file and stops once the queue is empty.
        /// </summary>
        private static bool isAlive;
        private static SecondOptions saveType = SecondOptions.PerDay;
        // ReSharper disable once NotAccessedField.Local
        // ReSharper disable once InconsistentNaming
        private static DateTime validTime;
        /// <summary>
        /// Per instance and starts at DateTime.MinValue, so the first Enqueue on each instance
        /// starts a cleanup.
        /// </summary>
        private DateTime _time;
        private static StreamWriter writer;
        private static bool hasDisposed;

        /// <summary>
        /// 创建一个日志实例
        /// </summary>
        public FileLogger()
            : this(val._log_path, SecondOptions.PerDay)
        {
            hasDisposed = false;
        }

        /// <summary>
        /// 创建一个日志实例
        /// </summary>
        /// <param name="savetype">保存类型</param>
        public FileLogger(SecondOptions savetype)
            : this(val._log_path, savetype)
        {
        }


        /// <summary>
        /// 创建一个日志实例
        /// </summary>
        /// <param name="path">保存路径</param>
        /// <param name="savetype">保存类型</param>
        public FileLogger(string path, SecondOptions savetype)
        {
            // Only the first construction in the process sets these. Later instances reuse the
            // existing queue, path and save type and ignore their own arguments.
            if (_logItems == null)
            {
                isAlive = true;
                pathLog = path;
                saveType = savetype;
                _logItems = new Queue<LogEntry>();
                //启动文件保存线程（后台线程，不阻止进程退出）
                Thread th = new Thread(RunSaveFile) { IsBackground = true };
                th.Start();
            }

        }
        /// <summary>
        /// Polls the shared queue, sleeping one millisecond when it is empty, and writes entries in
        /// the order they were added.
        /// </summary>
        private void RunSaveFile()
        {
            while (!hasDisposed)
            {
                if (_logItems.Count > 0)
                {
                    //取出文件
                    LogEntry item = null;
                    lock (_logItems)
                    {
                        // The dequeue is locked because Enqueue adds to the same queue from other
                        // threads.
                        item = _logItems.Dequeue();
                    }
                    if (item != null)
                    {
                        BfSaveFile(item);
                    }
                }
                else
                {
                    if (isAlive)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // After Dispose, once the queue is drained, the writer is closed and the
                        // loop ends.
                        CloseFile();
                        hasDisposed = true;
                    }

                }

            }
        }

        /// <summary>
        /// 有效时间
        /// </summary>
        /// <param name="savetype"></param>
        private string GetSaveTime(SecondOptions savetype)
        {
            // Builds the file name for the current period. For PerDay the name is the date in the
            // yyyy-MM-dd pattern, for PerMonth yyyy-MM, and for PerYear yyyy.
            DateTime time = DateTime.Now;
            string strtime = val.empta;
            string temp = val.empta;
            switch (savetype)
            {
                case SecondOptions.PerDay:
                    validTime = new DateTime(time.Year, time.Month, time.Day);
                    validTime = validTime.AddDays(1);
                    strtime = val._yyyy_MM_dd;
                    break;
                // Trace: DayOfWeek numbers Sunday as 0, so (0+6)%7 = 6 steps back six days to
                // Monday. Wednesday (3) gives (3+6)%7 = 2 days back.
                case SecondOptions.PerWeek:
                    // A weekly file is named by the Monday its week starts on, so every day of the
                    // week writes to the same file.
                    time = time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));
                    validTime = new DateTime(time.Year, time.Month, time.Day);
                    validTime = validTime.AddDays(7);
                    strtime = val._yyyy_MM_dd;
                    break;
                case SecondOptions.PerMonth:
                    validTime = new DateTime(time.Year, time.Month, 1);
                    validTime = validTime.AddMonths(1);
                    strtime = val._yyyy_MM;
                    break;
                case SecondOptions.PerYear:
                    validTime = new DateTime(time.Year, 1, 1);
                    validTime = validTime.AddYears(1);
                    strtime = val._yyyy;
                    break;
                // With no pattern set, ToString receives an empty format and falls back to the
                // general date and time pattern.
                default:
                    break;
            }
            // temp stays empty, so the result is just the formatted date.
            return temp + time.ToString(strtime);
        }

        private void BfSaveFile(LogEntry item)
        {
            string file = val.all_name;
            if (item.GetLevel() == FirstOptions.Warning)
            {
                file = val.look_name;
            }
            else if (item.GetLevel() == FirstOptions.Error)
            {
                file = val.temp_name;
            }
            // The parts are joined as plain strings. With the defaults, the folder path is
            // "/logs/waterLogyyyyMMdd\" and the period name is appended to it by SaveFile.
            string fileFullPath = pathLog + file + val.create_dir_day;
            try
            {
                //判断文件夹是否存在
                DirectoryInfo fileInfo = new DirectoryInfo(fileFullPath);
                if (!fileInfo.Exists)
                {
                    Directory.CreateDirectory(fileFullPath);

                }
                // ReSharper disable once PossibleNullReferenceException
                SaveFile(fileFullPath, item);

                // The saved line is a 14-digit yyyyMMddHHmmss timestamp, a bar and the message.
                writer.Write(item.GetTimestamp().ToString(val._datetime_g));
                writer.Write("|");
                writer.WriteLine(item.GetMessage());
                writer.Flush();
                // The file is closed after each entry, so nothing is held open between entries and
                // a new period's name takes effect on the next entry.
                CloseFile();
            }
            catch (Exception e)
            {
                Console.Out.Write(e);
                // The file is released even so: Dispose closes it when the flush fails.
                try
                {
                    writer?.Dispose();
                }
                catch (Exception)
                {
                }
                // Clearing the static writer makes the next entry open a fresh file instead of
                // touching the failed one.
                writer = null;
            }
        }

        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="item"></param>
        private void SaveFile(string path, LogEntry item)
        {
            // Opens the file in append mode with UTF-8 encoding. The name is the period string
            // with no extension.
            writer = new StreamWriter(path + GetSaveTime(saveType), true, Encoding.UTF8);
        }

        /// <summary>
        /// 删除日志
        /// </summary>
        /// <param name="type">Warning,Information,Error</param>
        /// <param name="days">保存日志天数</param>
        public void DeleteOldFiles(FirstOptions type, int days)
        {
            // Any failure, for example a level folder that does not exist yet, ends this pass
            // silently.
            try
            {
                string file = val.all_name;
                if (type == FirstOptions.Warning)
                {
                    file = val.look_name;
                }
                else if (type == FirstOptions.Error)
                {
                    file = val.temp_name;
                }
                DirectoryInfo fileInfo = new DirectoryInfo(pathLog + file + val.create_dir_day);
                // Every file in the folder is matched, since SaveFile creates names without an
                // extension.
                foreach (var delFile in fileInfo.GetFiles(val._file_fileter_old))
                {
                    // With days = 30, a file last written 31 days ago plus 30 is yesterday, so it
                    // is deleted. One written 30 days ago at 10:00 gives today 10:00, which is not
                    // before midnight today, so it stays.
                    if (delFile.LastWriteTime.AddDays(days) < DateTime.Today)
                    {
                        delFile.Delete();
                    }

                }
            }
            catch (Exception)
            {
            }

        }

        private void CloseFile()
        {
            if (writer != null)
            {
                writer.Flush();
                writer.Close();
                writer.Dispose();
                writer = null;
            }
        }

        /// <summary>
        /// 写一条日志
        /// </summary>
        /// <param name="item">日志</param>
        public void Enqueue(LogEntry item)
        {
            if (item != null)
            {
                lock (_logItems)
                {
                    _logItems.Enqueue(item);
                }
                // Cleanup runs on its own thread so Enqueue does not wait for file deletion.
                if (_time < DateTime.Today)
                {
                    Thread th = new Thread(OptimizeFileSave);
                    th.Start();
                    _time = DateTime.Today;
                }

            }
        }

        /// <summary>
        /// 写一条日志
        /// </summary>
        /// <param name="message">信息</param>
        /// <param name="type">日志类型</param>
        public void LogMessage(string message, FirstOptions type = FirstOptions.Information)
        {
            Enqueue(new LogEntry(message, type));
        }

        /// <summary>
        /// 写一条带类型名的日志
        /// </summary>
        /// <param name="typeName">类型名</param>
        /// <param name="message">信息</param>
        public void LogTagged(string typeName, string message)
        {
            Enqueue(new LogEntry(DateTime.Now, message, FirstOptions.Information, typeName));
        }


        /// <summary>
        /// 写一条自定义时间日志
        /// </summary>
        /// <param name="time">时间</param>
        /// <param name="message">信息</param>
        /// <param name="type">日志类型</param>
        public void LogAt(DateTime time, string message, FirstOptions type)
        {
            Enqueue(new LogEntry(time, message, type));
        }

        /// <summary>
        /// 写一条错误日志
        /// </summary>
        /// <param name="message">信息</param>
        public void LogError(string message)
        {
            // Error entries land in the temp folder.
            Enqueue(new LogEntry(message, FirstOptions.Error));
        }

        /// <summary>
        /// 写一条信息日志
        /// </summary>
        /// <param name="message">信息</param> 
        public void LogInfo(string message)
        {
            Enqueue(new LogEntry(message, FirstOptions.Information));
        }

        /// <summary>
        /// 直接保存错误
        /// </summary>
        /// <param name="ex">信息</param> 
        /// <param name="type">日志类型</param>
        public void LogException(Exception ex, FirstOptions type)
        {
            // Only the exception message is stored, not its type or stack trace.
            Enqueue(new LogEntry(ex.Message, type));
        }
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Only clears isAlive; the save thread drains what remains, closes the file and ends.
            // It is a background thread, so it does not keep the process alive.
            isAlive = false;
        }
        private void OptimizeFileSave()
        {
            // Only the Information and Warning folders are pruned here, each with a 30-day limit.
            DeleteOldFiles(FirstOptions.Information, 30);
            DeleteOldFiles(FirstOptions.Warning, 30);
        }
    }
}
