/*
 * Checks that on a machine without the expansion driver, opening fails and the expansion ID falls
 * back to INVALID_EXPANSION_ID.
 */
using Xunit;

namespace M2RfidWedge.Tests
{
    public class DriverAccessTests
    {
        [Fact]
        public void WithoutTheExpansionDriver_OpenFails_AndTheIdIsInvalid()
        {
            DriverAccess driver = new DriverAccess();

            Assert.False(driver.OpenDriver());
            Assert.Equal(DriverAccess.INVALID_EXPANSION_ID, driver.GetExpansionID());
        }
    }
}
