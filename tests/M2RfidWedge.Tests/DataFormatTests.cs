/*
 * Checks how prefix and suffix indexes become text: the view model clamps the indexes to 0 to 8.
 * The model's private GetPrefixSuffix maps each index to characters, uses visible placeholders on
 * a test scan, and reports whether the result can be sent by copy-paste or Unicode.
 */
using System;
using M2RfidWedge.Properties;
using Xunit;

namespace M2RfidWedge.Tests
{
    public class DataFormatTests
    {
        private static string PrefixSuffix(bool testScan, int index, bool prefix, out bool canUseCopyPasteOrUnicode)
        {
            // The out parameter is passed as a null slot, and reflection writes its value back
            // into args[3] after the call, which is why it is read from the array.
            object[] args = { testScan, index, prefix, null };
            string result = (string)TestSupport.CallPrivate("GetPrefixSuffix", args);
            canUseCopyPasteOrUnicode = (bool)args[3];
            return result;
        }

        [Fact]
        public void PrefixAndSuffixIndexes_AreClampedToZeroToEight()
        {
            RfidViewModel vm = new RfidViewModel();

            // 9 and 100 lie above the top and become 8, and -1 becomes 0.
            vm.prefixIndex = 9;
            vm.suffix1Index = -1;
            vm.suffix2Index = 100;

            Assert.Equal(8, vm.prefixIndex);
            Assert.Equal(0, vm.suffix1Index);
            Assert.Equal(8, vm.suffix2Index);
        }

        [Fact]
        public void NulAndTab_ArePlaceholdersOnATestScan_AndRealCharactersOtherwise()
        {
            bool canUse;

            Assert.Equal("<" + Resources.StringComboNull + ">", PrefixSuffix(true, 1, true, out canUse));
            Assert.Equal("\0", PrefixSuffix(false, 1, true, out canUse));
            Assert.False(canUse);
            Assert.Equal("<" + Resources.StringComboTab + ">", PrefixSuffix(true, 6, false, out canUse));
            Assert.Equal("\t", PrefixSuffix(false, 6, false, out canUse));
            Assert.False(canUse);
        }

        [Fact]
        public void NoneLineEndsAndHash_GiveTheirCharacters()
        {
            bool canUse;

            // In these cases only the empty text and '#' allow copy-paste or Unicode; the line
            // ends report false, like NUL and tab.
            Assert.Equal("", PrefixSuffix(false, 0, true, out canUse));
            Assert.True(canUse);
            Assert.Equal("\n", PrefixSuffix(false, 2, false, out canUse));
            Assert.False(canUse);
            Assert.Equal("\r", PrefixSuffix(false, 3, false, out canUse));
            Assert.False(canUse);
            Assert.Equal("#", PrefixSuffix(false, 4, false, out canUse));
            Assert.True(canUse);
        }

        [Fact]
        public void Date_IsSeparatedFromTheTagByASpace()
        {
            bool canUse;
            string date = DateTime.Now.ToShortDateString();

            // As a prefix the date comes first with its space after it, and as a suffix the space
            // comes first, so the tag is separated from the date either way.
            Assert.Equal(date + " ", PrefixSuffix(false, 7, true, out canUse));
            Assert.Equal(" " + date, PrefixSuffix(false, 7, false, out canUse));
        }
    }
}
