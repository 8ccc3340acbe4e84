using System;
using System.Net;
using SecureResources;

namespace ZennoRix.Tools {

    ///<summary>Class providing bytes conversion and other automatic tasks</summary>
    public class Convertor {
        /// <summary>
        /// Converts 4 bytes to uint
        /// </summary>
        /// <param name="bytes">bytes array to be converted</param>
        /// <param name="index">index to read from</param>
        /// <returns>the uint</returns>
        public static uint ToUInt32(byte[] bytes, int index) {
            // Little-endian: bytes {0x78, 0x56, 0x34, 0x12} give 0x12345678. index through index +
            // 3 must lie inside the array, or IndexOutOfRangeException is thrown.
            return bytes[index] |
                   (uint)bytes[index + 1] << 8 |
                   (uint)bytes[index + 2] << 16 |
                   (uint)bytes[index + 3] << 24;
        }

        /// <summary>
        /// Converts 2 bytes to uint16
        /// </summary>
        /// <param name="bytes">bytes array to be converted</param>
        /// <param name="index">index to read from</param>
        /// <returns>the uint16 value</returns>
        public static ushort ToUInt16(byte[] bytes, int index) {
            // Little-endian, as in ToUInt32; needs index + 1 inside the array.
            return (ushort)(bytes[index] | (bytes[index + 1] << 8));
        }

        /// <summary>
        /// Write value to uint8 byte array
        /// </summary>
        /// <param name="aVal">value to write</param>
        /// <param name="bytes">array to write to</param>
        /// <param name="index">position in array to write to</param>
        public static void UInt32ToArray(uint aVal, byte[] bytes, int index) {
            // Writes low byte first, the inverse of ToUInt32. Needs four bytes from index.
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }

        /// <summary>
        /// Write value to int8 byte array
        /// </summary>
        /// <param name="aVal">value to write</param>
        /// <param name="bytes">array to write to</param>
        /// <param name="index">position in array to write to</param>
        public static void Int32ToArray(int aVal, byte[] bytes, int index) {
            // Same layout as UInt32ToArray; negative values are written in two's complement.
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }

        /// <summary>
        /// Write value to uint16 byte array
        /// </summary>
        /// <param name="aVal">value to write</param>
        /// <param name="bytes">array to write to</param>
        /// <param name="index">position in array to write to</param>
        public static void UInt16ToArray(ushort aVal, byte[] bytes, int index) {
            bytes[index] = (byte)aVal;
            bytes[index + 1] = (byte)(aVal >> 8);
        }

        /// <summary>
        /// Write value to float byte array
        /// </summary>
        /// <param name="aVal">value to write</param>
        /// <param name="bytes">array to write to</param>
        /// <param name="index">position in array to write to</param>
        public static void FloatToArray(float aVal, byte[] bytes, int index) {
            // BitConverter uses the machine's byte order, unlike the shift-based writers, which
            // are always little-endian.
            byte[] buff = BitConverter.GetBytes(aVal);
            // Throws if fewer than four bytes remain after index.
            Array.Copy(buff, 0, bytes, index, 4);
        }

        /// <summary>
        /// Converts uint to IP presentation
        /// </summary>
        /// <param name="ip">the ip 32 bit address</param>
        /// <returns>ip presentation as string</returns>
        public static string UIntIPToString(uint ip) {
            // The low byte becomes the first octet, matching the layout IPAddress.Address uses.
            // Octets are joined by the embedded string 106.
            return string.Concat(new[] { (ip & 255).ToString(),
                GetStringById(106), (ip >> 8 & 255).ToString(),
                GetStringById(106), (ip >> 16 & 255).ToString(),
                GetStringById(106), (ip >> 24 & 255).ToString() });
        }

        /// <summary>
        /// Converts ip string representation to numeric representation
        /// </summary>
        /// <param name="ip">ip string, e.g. "127.0.0.1"</param>
        /// <returns>uint presentation</returns>
        public static uint StringToUIntIp(string ip) {
            try {
                // A null or unparsable string, or an IPv6 address where Address throws, all yield
                // 0. Callers cannot tell those cases from 0.0.0.0.
                return (uint)IPAddress.Parse(ip).Address;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Converts IPAddress to numeric representation
        /// </summary>
        /// <param name="ip">ip</param>
        /// <returns>uint presentation</returns>
        public static uint IPAddressToUIntIp(IPAddress ip) {
            try {
                // A null ip or an IPv6 address lands in the catch and returns 0.
                return (uint)ip.Address;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Converts long address to IPAddress
        /// </summary>
        /// <param name="addr">the replacement IP long address</param>
        /// <param name="needReverse">selects the reversed address format</param>
        public static IPAddress LongToIPAddr(long addr, bool needReverse) {
            IPAddress ip;
            string ipStr;
            try {
                if (needReverse) {
                    // Both branches pass the high byte first. Only the embedded format string
                    // decides the octet order.
                    ipStr = string.Format(GetStringById(112), addr >> 24 & 255, addr >> 16 & 255,
                                                                    addr >> 8 & 255, addr & 255);
                } else {
                    ipStr = string.Format(GetStringById(146), addr >> 24 & 255, addr >> 16 & 255,
                                                                    addr >> 8 & 255, addr & 255);
                }

                // When parsing fails, the result falls back to the all-zero address rather than
                // null.
                if (!IPAddress.TryParse(ipStr, out ip)) {
                    ip = new IPAddress(0);
                }
            } catch {
                // A bad or missing format string also yields the all-zero address, so this method
                // never returns null.
                ip = new IPAddress(0);
            }
            return ip;
        }

        private static string GetStringById(int id) {
            return (string)ResourceVault.LoadEmbeddedString(id);
        }
    }
}
