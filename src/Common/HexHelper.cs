/*
 * Static helpers for hexadecimal text and a 16-bit checksum. Hex2Bytes and Bytes2Hex convert
 * between byte arrays and uppercase digit pairs looked up in CHAR16. Validate checks for an
 * even-length run of hex digits, and CRC16 computes a reflected CRC over a byte range.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FileServer.Common {
  public class HexHelper {
    public static string CHAR16 = "0123456789ABCDEF";
    public static byte[] Hex2Bytes(string hex) {
      int N = hex.Length >> 1; // /2
      var bytes = new byte[N];
      for (int i = 0; i < N; i++) {
        int N2 = i << 1; // *2
        // Two characters make one byte and case is ignored: "3f" gives (3 << 4) + 15 = 63; N
        // rounds down, so a trailing odd character is ignored.
        int v = (CHAR16.IndexOf(char.ToUpper(hex[N2])) << 4) + CHAR16.IndexOf(char.ToUpper(hex[N2 + 1]));
        bytes[i] = (byte)v;
      }
      return bytes;
    }
    public static string Bytes2Hex(byte[] bytes, int start, int end) {
      var sb = new StringBuilder(bytes.Length);
      // start is inclusive, end is exclusive, and end is clipped to the array length.
      for (int i = start; i < end && i < bytes.Length; i++) {
        int v1 = bytes[i] >> 4;
        int v2 = bytes[i] & 0x0F;
        sb.Append(new char[] { CHAR16[v1], CHAR16[v2] });
      }
      return sb.ToString();
    }
    public static bool Validate(string hex) {
      return (hex.Length & 0x01) == 0 && new Regex("^[0-9A-F]+$").IsMatch(hex.ToUpper());
    }
    public static ushort CRC16(byte[] bytes, int start, int end) {
      int w = 0xFFFF;
      for (int i = start; i < end && i < bytes.Length; i++) {
        w ^= bytes[i] & 0xFF;
        for (int j = 0; j < 8; j++) {
          w = ((w & 0x01) == 0x01) ? (w >> 1) ^ 0xA001 : (w >> 1);
        }
      }
      // Swaps the two bytes, so a register of 0x1234 is returned as 0x3412; the bits shifted above
      // 16 are masked off on the next line.
      w = (w >> 8) | (w << 8);
      return Convert.ToUInt16(w & 0xFFFF);
    }
    public static string ToHex(long num) => string.Format("{0:X2}", num);
    public static string ToHex(int num) => string.Format("{0:X2}", num);
    public static string ToHex(short num) => string.Format("{0:X2}", num);
  }
}
