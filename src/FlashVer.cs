/*
 * Packs a three-part dotted version into one uint and converts it back to text; Find takes the
 * first digits-dot-digits-dot-digits run in a string, Str2Int packs it, and Int2Str unpacks it,
 * showing 0 as "none".
 */
using System;

namespace ZennoRix.Tools
{
	public class FlashVer
	{
		/// <summary>
		/// Packed layout: first part in the top 8 bits, second in the next 8, third in the low 16.
		/// </summary>
		private uint myVer;
		
		public uint VerInt	{get { return myVer; }}
		public string VerStr	{get { return Int2Str(myVer); }}
		
		public FlashVer(uint aVer)
		{
			myVer = aVer;
		}

		public FlashVer(string aVer)
		{
			myVer =  Str2Int(aVer);
		}

        public static FlashVer Find(string StrWithVersion)
        {
            System.Text.RegularExpressions.Regex FlashReg = new System.Text.RegularExpressions.Regex(@"\d+\.\d+\.\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            // Only the first match is used, so "a 1.2.3 b 4.5.6" yields 1.2.3.
            var VerMatch = FlashReg.Match(StrWithVersion);
            if (VerMatch != null)
                return new FlashVer(VerMatch.Value);
            else
                return new FlashVer(0);
        }
        
		public static uint Str2Int(string aVersion)
		{
			// 10.2.159 => 0x0A.0x02.0x009F => 0x0A02009F
			try {
				uint a, b, c;
				int p1 = aVersion.IndexOf('.');
				if (!uint.TryParse(aVersion.Substring(0,p1), out a)) {
                    return 0;
                }
				int p2 = aVersion.IndexOf('.', p1+1);
	 			if(!uint.TryParse(aVersion.Substring(p1+1, p2-p1-1), out b)) {
                    return 0;
                }
	 			if(!uint.TryParse(aVersion.Substring(p2+1), out c)) {
                    return 0;
                }
				return (a<<24) + (b<<16) + c;
			}
			catch {
				// A string without two dots makes IndexOf return -1, so Substring throws and the
				// result is 0 here.
				return 0;
			}
		}

		public static string Int2Str(uint aVersion)
		{
			if (aVersion == 0)
					return "none";
			return String.Format("{0}.{1}.{2}", (aVersion>>24)&0xFF, (aVersion>>16)&0xFF, aVersion & 0xFFFF );
		}
	}
	
}
