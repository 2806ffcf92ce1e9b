/*
 * Static logger that writes each record as a timestamped line to the console, with ANSI colour for
 * errors and warnings, and appends the uncoloured line to a log file in code page 936. All methods
 * share the static path and backupDir, which Rebase changes together. Before each append the file
 * is created if absent and moved into a dated backup when the day changes. Read returns the
 * trailing lines of the current file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace FileServer.Common
{
  public class Logger
  {
    public static void Rebase(string dir)
    {
      // backupDir is derived from the new path, so path must be assigned first.
      path = dir + "/FileServer.log";
      backupDir = Path.GetDirectoryName(path) + "/log";
    }
    public static void Error(object sender, string msg)
    {
      PrintLine(Level.Error, sender, msg);
    }
    public static void Error(object sender, Exception ex)
    {
      PrintLine(Level.Error, sender, ex.Message);
    }
    public static void Error(object sender, Exception ex, int limit)
    {
      // The stack trace is cut to at most limit characters: a 2000-character trace with limit 500
      // keeps its first 500. A null trace leaves the message and a newline.
      PrintLine(Level.Error, sender, ex.Message + "\n" + ex.StackTrace?.Substring(0, Math.Min(ex.StackTrace.Length, limit)));
    }
    public static void Warning(object sender, string msg)
    {
      PrintLine(Level.Warning, sender, msg);
    }
    public static void Info(object sender, string msg)
    {
      PrintLine(Level.Info, sender, msg);
    }
    /// <summary>read last log records</summary>
    /// <param name="limit">read how many lines</param>
    public static string Read(int limit = 200)
    {
      using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (var reader = new StreamReader(file, Encoding.GetEncoding(936)))
      {
        var sb = new StringBuilder(8192);
        // Splitting on '\n' and trimming strips the '\r' that Append writes. The trailing line
        // break yields an empty final piece, which counts toward limit.
        reader.ReadToEnd().Split('\n').ToList().TakeLast(limit).ToList().ForEach(s => sb.AppendLine(s.Trim()));
        reader.Close();
        file.Close();
        return sb.ToString();
      }
    }
    // ####################### private #######################
    enum Level { None, Error, Warning, Info }
    // record exe directory
    // 此程序不会移动或重命名,但可能从外部改变当前目录!
    static string path = Path.GetDirectoryName(Environment.ProcessPath) + "/" + Path.GetFileNameWithoutExtension(Environment.ProcessPath) + ".log";
    /// <summary>
    /// Static initializers run in textual order, so path is already set here.
    /// </summary>
    static string backupDir = Path.GetDirectoryName(path) + "/log";
    static void PrintLine(Level level, object? sender, string msg)
    {
      // 211205 12:29:59.020 I Program: Server listen on http://localhost:6000
      var now = DateTime.Now.ToString("yyMMdd HH:mm:ss.fff");
      // Each dotted segment is reduced to its first letter: "FileServer.Common.Logger" becomes
      // "F.C.Logger".
      var shortSender = new Regex(@"\b([_a-zA-Z])\w+\.").Replace(sender?.ToString() ?? "", "$1.");
      // Level.None drops the sender.
      var l = level switch { Level.Error => "E " + shortSender, Level.Warning => "W " + shortSender, Level.Info => "I " + shortSender, _ => " " };
      // Code 37 resets the foreground to white after the red or yellow label. Only the console
      // copy is coloured.
      var color = level switch { Level.Error => $"\x1b[1;31m{l}\x1b[37m", Level.Warning => $"\x1b[1;33m{l}\x1b[37m", _ => l };
      Console.WriteLine($"{now} {color}: {msg}");
      Append($"{now} {l}: {msg}\r\n");
    }
    static void Append(string msg)
    {
      // The file must exist before the rollover check reads its FileInfo.
      if (!File.Exists(path))
        File.Create(path).Close();
      BackupAndRecreateWhileNewDay();
      SafeWrite(msg, 936);
    }
    /// <summary>
    /// 文件存在且被其他程序打开时会发生异常
    /// </summary>
    static void SafeWrite(string msg, int? codepage = null)
    {
      // Append mode with FileShare.ReadWrite lets other handles keep the file open while this line
      // is written.
      using (var f = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
      using (var writer = codepage == null ? new StreamWriter(f) : new StreamWriter(f, Encoding.GetEncoding(codepage ?? 65001)))
      {
        writer.Write(msg);
        writer.Close();
        f.Close();
      }
    }
    static void BackupAndDeleteWhenOversize(int size)
    {
      if (new FileInfo(path).Length > size)
      {
        // The previous .~log file is replaced, and a new empty log is created in its place.
        var backupPath = path.Replace(".log", ".~log");
        File.Delete(backupPath);
        File.Move(path, backupPath);
        File.Create(path).Close();
      }
    }
    static void BackupAndRecreateWhileNewDay()
    {
      var fi = new FileInfo(path);
      // The comparison uses only the day of year. The backup is named after the last write date in
      // yyyyMMdd form, and an existing backup with that name is overwritten.
      if (DateTime.Now.DayOfYear != fi.LastWriteTime.DayOfYear)
      {
        if (!Directory.Exists(backupDir))
          Directory.CreateDirectory(backupDir);
        var backupPath = $"{backupDir}/{Path.GetFileNameWithoutExtension(path)}-{fi.LastWriteTime.ToString("yyyyMMdd")}{Path.GetExtension(path)}";
        File.Move(path, backupPath, true);
        File.Create(path).Close();
      }
    }
  }
}
