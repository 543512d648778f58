/*
 * Checks the file logger behind Logger: which folder each log level goes to, deletion of files
 * past an age limit, and behaviour after disposal. It also checks the licence flag on
 * AboutViewModel. FileLogger, its DeleteOldFiles and LogInfo methods, and the FirstOptions enum
 * are reached by reflection from Logger's assembly. Log files are polled through WaitUntil,
 * because lines are saved by a separate thread.
 */
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// The file FileLogger writes a level's lines to today (it saves per day under /logs).
        /// </summary>
        public static string LogFile(string folder)
        {
            // The "yyyyMMdd\" text is literal, not a date pattern, and matches the folder name the
            // logger uses. Only the file name carries today's date, in yyyy-MM-dd form.
            return "/logs/" + folder + "yyyyMMdd\\" + DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Reads the file letting the logger keep writing (a reader that does not share writing
        /// makes the logger drop the line it is saving).
        /// </summary>
        public static bool LogContains(string folder, string text)
        {
            return TestSupport.WaitUntil(() =>
            {
                using (var stream = new FileStream(LogFile(folder), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd().Contains(text);
                }
            });
        }

        [Theory]
        [InlineData(LogLevel.Information, "waterLog")]
        [InlineData(LogLevel.Warning, "waterLook")]
        [InlineData(LogLevel.Error, "temp")]
        public void ALogLineReachesTheFileOfItsLevel(LogLevel level, string folder)
        {
            // A fresh Guid keeps lines from earlier runs in the same daily file from satisfying
            // the check.
            string line = "line " + Guid.NewGuid();
            new Logger().Write(line, level);
            // The saved line carries a "|" right before the message text.
            Assert.True(LogContains(folder, "|" + line), "not in " + LogFile(folder));
        }

        private static readonly Type FileLogger = typeof(Logger).Assembly.GetType("Logging.FileLogger");

        [Fact]
        public void DailyCleanupDeletesLogFilesOlderThanItsDays()
        {
            // The folder the logger saves Information files in, as DeleteOldFiles names it.
            string folder = "/logs/waterLogyyyyMMdd\\";
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "2000-01-01"), recent = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd"));
            File.WriteAllText(old, "old");
            // Thirty-one days back is one past the 30-day limit passed below, so this file must go
            // while today's file stays.
            File.SetLastWriteTime(old, DateTime.Today.AddDays(-31));
            // Appending empty text creates today's file if it is missing and leaves any existing
            // content intact.
            File.AppendAllText(recent, "");
            var logger = Activator.CreateInstance(FileLogger);
            // The enum value selects the Information folder, and 30 is the age limit in days.
            FileLogger.GetMethod("DeleteOldFiles").Invoke(logger, new[] { Enum.Parse(FileLogger.Assembly.GetType("Logging.FirstOptions"), "Information"), 30 });
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void ADisposedLoggerSavesWhatItHoldsAndThenRests()
        {
            // The logger's state is shared by the whole domain, so it is disposed in a domain of its own.
            var domain = AppDomain.CreateDomain("logger", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                string line = "last " + Guid.NewGuid();
                // Domain data is how the line reaches DisposeALogger, which runs inside the new
                // domain.
                domain.SetData("line", line);
                domain.DoCallBack(DisposeALogger);
                Assert.True(LogContains("waterLog", "|" + line));
                // The measured time covers every thread of the process during one second, and more
                // than 500 ms fails the test.
                Assert.True((double)domain.GetData("busy") < 500, "the save thread used " + domain.GetData("busy") + " ms of a second");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void DisposeALogger()
        {
            // Created inside the separate domain, so disposing it affects only that domain's
            // logger state.
            var logger = (IDisposable)Activator.CreateInstance(FileLogger);
            FileLogger.GetMethod("LogInfo").Invoke(logger, new[] { AppDomain.CurrentDomain.GetData("line") });
            logger.Dispose();
            // The pause lets disposal finish before the measurement window starts.
            Thread.Sleep(500);
            var process = Process.GetCurrentProcess();
            TimeSpan start = process.TotalProcessorTime;
            Thread.Sleep(1000);
            // Process caches its values, so without Refresh the second reading would equal the
            // first.
            process.Refresh();
            // The CPU milliseconds spent in that second go back to the test through domain data.
            AppDomain.CurrentDomain.SetData("busy", (process.TotalProcessorTime - start).TotalMilliseconds);
        }

        [Fact]
        public void LicenceStaysInactiveWithoutAValidExpiry()
        {
            // Passing false makes a missing key no error, so the test starts with no licence entry
            // either way.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\mdo_scadatoapi", false);
            Assert.False(new AboutViewModel().IsActive);

            using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\mdo_scadatoapi"))
            {
                // A value the view model must not accept as a valid expiry.
                key.SetValue("expire_time", "0123456789abcdef");
            }
            Assert.False(new AboutViewModel().IsActive);
            // Removes the entry so later runs start without it.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\mdo_scadatoapi", false);
        }
    }
}
