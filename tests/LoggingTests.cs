using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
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
            string line = "line " + Guid.NewGuid();
            new Logger().Write(line, level);
            Assert.True(LogContains(folder, "|" + line), "not in " + LogFile(folder));
        }

        [Fact]
        public void LicenceStaysInactiveWithoutAValidExpiry()
        {
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\mdo_scadatoapi", false);
            Assert.False(new AboutViewModel().IsActive);

            using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\mdo_scadatoapi"))
            {
                key.SetValue("expire_time", "0123456789abcdef");
            }
            Assert.False(new AboutViewModel().IsActive);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\mdo_scadatoapi", false);
        }
    }
}
