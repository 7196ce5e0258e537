/*
 * Drives the model's private railcar decoder through reflection with hand-built tag bytes, and
 * checks its text for a known group, an unknown group and a tag too short to decode.
 */
using Xunit;

namespace M2RfidWedge.Tests
{
    public class RailcarTests
    {
        private static string Decode(byte[] tagBytes)
        {
            return (string)TestSupport.CallPrivate("GetDecodedRailcarData", new object[] { "TAGID", tagBytes });
        }

        [Fact]
        public void Locomotive_DecodesItsFields()
        {
            // Group 5 and tag type 2 in byte 0, mark 1293, car number 16515, 150 dm, axles 0x20/0x80.
            string text = Decode(new byte[] { 0x2A, 0x01, 0x43, 0x41, 0x02, 0x0C, 150, 0x20, 0x80 });

            Assert.Contains("Group Code : 5 = Locomotive\n", text);
            Assert.Contains("Tag Type : 2\n", text);
            Assert.Contains("Equip Mark : AATX\n", text);
            Assert.Contains("Car Number : 16515\n", text);
            Assert.Contains("Length (Feet) : 49\n", text);
            Assert.Contains("Number of Axles : 5\n", text);
        }

        [Fact]
        public void UnknownGroup_IsReportedAsNotSupported()
        {
            // 0x08 is 1 × 8, a group with no decoder, yet the car number bytes are the same as in
            // the locomotive case and still give 16515.
            string text = Decode(new byte[] { 0x08, 0x01, 0x43, 0x41, 0x02, 0x0C });

            Assert.Contains("Group Code : 1 = Unknown\n", text);
            Assert.Contains("TAG DATA FOR THIS TYPE OF DEVICE IS NOT SUPPORTED\n(Car Number : 16515)\n", text);
        }

        [Fact]
        public void TooShortTag_GivesTheIncompatibleFormatText()
        {
            Assert.Equal("INCOMPATIBLE RAILCAR TAG FORMAT - UNABLE TO READ DETAILS", Decode(new byte[] { 0x9A, 0x01 }));
        }
    }
}
