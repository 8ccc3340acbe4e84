/*
 * Reads the Mach3 version string from the local machine registry, using the Wow6432Node path on
 * 64-bit Windows, and returns that string or a text description of any exception instead.
 */
using Microsoft.Win32;  // Registry key and key value data types

namespace ZennoRix.Tools
{
    public class Mach3Ver
    {
        private static string _mach3_ver;
        private static bool is64Bits;

        public static string getMach3Version()
        {
            is64Bits = System.Environment.Is64BitOperatingSystem;

            try
            {
                using (RegistryKey localKey = (is64Bits ?
                                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ArtSoft\Mach3") :
                                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ArtSoft\Mach3")))
                {
                    // If the key exists but has no VersionNo value, the default given here is
                    // returned; if the key is missing, localKey is null and the exception this
                    // raises is caught below.
                    _mach3_ver = (string)localKey.GetValue("VersionNo", "61.165");
                }
                return _mach3_ver;
            }
            catch (System.Exception e)
            {
                return (string.Format("Exception Message : {0}\nException Source: {1}\nExceptionTargetSite: {2}\nException Stack: {3}",
                    e.Message, e.Source, e.TargetSite, e.StackTrace
                    ));
            }

        }
    }
}
