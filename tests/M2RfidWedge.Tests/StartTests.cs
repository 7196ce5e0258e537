/*
 * Checks that InitializeRfid fails under the test host and reports the StringOnlyJs resource text
 * as its message.
 */
using M2RfidWedge.Properties;
using Xunit;

namespace M2RfidWedge.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitializeRfid_WithoutPlatformDll_FailsWithOnlyJsMessage()
        {
            string message;

            Assert.False(new RfidViewModel().InitializeRfid(out message));
            Assert.Equal(Resources.StringOnlyJs, message);
        }
    }
}
