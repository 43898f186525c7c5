using CANopentool;
using Xunit;

namespace CANopentool.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds()
        {
            Assert.NotNull(typeof(StdCanMessage));
        }
    }
}
