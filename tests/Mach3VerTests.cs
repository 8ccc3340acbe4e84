/*
 * Checks that getMach3Version returns the VersionNo value under the 32-bit-view key. It returns a
 * fixed "61.165" when the key exists without that value, and text starting "Exception Message"
 * once the key is gone.
 */
using Microsoft.Win32;
using Xunit;

namespace ZennoRix.Tools.Tests {
    public class Mach3VerTests {
        private const string KeyPath = @"SOFTWARE\Wow6432Node\ArtSoft\Mach3";

        [Fact]
        public void VersionComesFromTheRegistryKey() {
            try {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath)) {
                    key.SetValue("VersionNo", "R3.043.066");
                    Assert.Equal("R3.043.066", Mach3Ver.getMach3Version());
                    key.DeleteValue("VersionNo");
                    Assert.Equal("61.165", Mach3Ver.getMach3Version());
                }
            } finally {
                // Passing false means no throw if the tree is missing, so cleanup runs even when
                // CreateSubKey failed; the final assertion needs the key removed.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\ArtSoft", false);
            }
            Assert.StartsWith("Exception Message", Mach3Ver.getMach3Version());
        }
    }
}
