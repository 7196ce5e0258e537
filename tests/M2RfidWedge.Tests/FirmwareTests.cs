/*
 * Checks that an update is needed when the installed version is lower than the embedded
 * 01.0B.01.25 or cannot be read as a version, and not needed when the installed version is equal
 * or higher.
 */
using Xunit;

namespace M2RfidWedge.Tests
{
    public class FirmwareTests
    {
        [Theory]
        [InlineData("01.0B.01.20", true)]
        [InlineData("01.0B.01.25", false)]
        [InlineData("01.0C.00.00", false)]
        [InlineData("no version", true)]
        public void IsFirmwareUpdateNeeded_ComparesTheInstalledVersionWithTheEmbeddedOne(string installed, bool needed)
        {
            RfidModel model = new RfidModel();
            model.moduleFirmwareVersion = installed;

            Assert.Equal(needed, model.IsFirmwareUpdateNeeded());
        }

        [Fact]
        public void NewFirmwareVersion_IsDottedTwoDigitHex()
        {
            Assert.Equal("01.0B.01.25", new RfidViewModel().newFirmwareVersion);
        }
    }
}
