/*
 * Checks that FlashVer takes a dotted triple out of free text and packs 10.2.159 as 0x0A02009F: 10
 * in the top byte, 2 in the next and 159 in the low 16 bits. Text with no triple, or with a
 * non-numeric part, gives 0, which prints as "none".
 */
using Xunit;

namespace ZennoRix.Tools.Tests {
    public class FlashVerTests {
        [Fact]
        public void FindTakesTheDottedTripleFromText() {
            FlashVer version = FlashVer.Find("FW v10.2.159 build");
            Assert.Equal(0x0A02009Fu, version.VerInt);
            Assert.Equal("10.2.159", version.VerStr);
        }

        [Fact]
        public void MissingOrNonNumericVersionIsZeroPrintedNone() {
            FlashVer missing = FlashVer.Find("FW build");
            Assert.Equal(0u, missing.VerInt);
            Assert.Equal("none", missing.VerStr);
            Assert.Equal(0u, new FlashVer("10.x.159").VerInt);
        }
    }
}
