/*
 * Provides string helpers: an MD5 hex digest of the UTF-8 bytes, and a Base64 round trip through
 * Encoding.Default.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FileServer.Common
{
  public class Security
  {
    public static string MD5Hash(string str)
    {
      var md5 = MD5.Create();
      var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
      // The whole 16-byte digest is converted to hex.
      return HexHelper.Bytes2Hex(bytes, 0, bytes.Length);
    }
    public static string Base64Encode(string str)
    {
      // Decoding uses the same Encoding.Default, so the round trip keeps the text.
      var bytes = Encoding.Default.GetBytes(str);
      return Convert.ToBase64String(bytes);
    }
    public static string Base64Decode(string str)
    {
      var bytes = Convert.FromBase64String(str);
      return Encoding.Default.GetString(bytes);
    }
  }
}
