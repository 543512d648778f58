using Galvolor.Scada.App.Common;
using Xunit;

namespace Galvolor.Scada.App.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void ConfigName()
        {
            Assert.Equal("str00184", Constant.config);
        }
    }
}
