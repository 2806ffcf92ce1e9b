/*
 * Exercises the shared helpers directly: the Logger's file writing, daily archiving and tail
 * reading against a temporary directory, then the hex, CRC, hash and Base64 helpers against fixed
 * values.
 */
using System.Text;
using FileServer.Common;

namespace FileServer.Tests {
  public class CommonTests {
    [Fact]
    public void Logger_WritesBaseDirFile_ArchivesByDay_ReadsLastLines() {
      // Code page 936 is only available after the code-pages provider is registered, and the log
      // file is read back in that encoding below.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // 936
      string dir = Directory.CreateTempSubdirectory("logger-").FullName;
      string file = Path.Combine(dir, "FileServer.log");
      Logger.Rebase(dir);
      Logger.Info("T", "old");
      var yesterday = DateTime.Now.AddDays(-1);
      // Backdating the file makes the next write treat it as an earlier day's log, so it is moved
      // into log/ under yesterday's date and a fresh file is started.
      File.SetLastWriteTime(file, yesterday);
      Logger.Info("T", "first");
      Logger.Warning("T", "中文");
      Logger.Error("T", "third");
      Assert.Contains(" I T: old\r\n", File.ReadAllText(Path.Combine(dir, "log", $"FileServer-{yesterday:yyyyMMdd}.log")));
      string text = File.ReadAllText(file, Encoding.GetEncoding(936));
      // Each line starts with a six-digit date, a millisecond time, the level letter and the tag.
      Assert.Matches(@"^\d{6} \d\d:\d\d:\d\d\.\d{3} I T: first\r\n", text);
      Assert.DoesNotContain("old", text);
      string last = Logger.Read(3);
      Assert.DoesNotContain("first", last);
      Assert.Contains(" W T: 中文", last);
      Assert.Contains(" E T: third", last);
      string longMsg = new string('长', 5000); // 超过写入缓冲区
      Logger.Error("T", longMsg);
      Assert.Contains(longMsg, File.ReadAllText(file, Encoding.GetEncoding(936)));
      Directory.Delete(dir, true);
    }

    [Fact]
    public void HexHelperAndSecurity() {
      byte[] bytes = Encoding.ASCII.GetBytes("123456789");
      Assert.Equal(0x374B, HexHelper.CRC16(bytes, 0, bytes.Length)); // Modbus 0x4B37，高低字节交换
      Assert.Equal("313233", HexHelper.Bytes2Hex(bytes, 0, 3));
      Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, HexHelper.Hex2Bytes("01ABFF"));
      Assert.Equal(new byte[] { 0xAB }, HexHelper.Hex2Bytes("ab")); // Validate 接受小写
      Assert.True(HexHelper.Validate("01ab"));
      // Odd length and non-hex characters are both rejected.
      Assert.False(HexHelper.Validate("01A"));
      Assert.False(HexHelper.Validate("0G"));
      Assert.Equal("0A", HexHelper.ToHex(10));
      Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Security.MD5Hash("abc"));
      Assert.Equal("5Lit5paH", Security.Base64Encode("中文"));
      Assert.Equal("中文", Security.Base64Decode("5Lit5paH"));
    }
  }
}
