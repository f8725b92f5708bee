/*
 * Appends timestamped, level-tagged lines to auth.log under the user's local application data
 * folder, with Info and Error both going through one Write that swallows every failure.
 */
using System.Text;

namespace WordDupCheck;

/// <summary>授权日志：写入程序数据目录下的 auth.log，写日志失败不影响程序运行。</summary>
public static class AuthLogger
{
    private static readonly object Sync = new();

    private static readonly string LogPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvirix", "DupCheck", "auth.log");

    public static void Info(string message) => Write("INFO", message);

    /// <summary>
    /// Only the exception's type name and message are kept, not its stack trace or inner
    /// exceptions.
    /// </summary>
    public static void Error(string message, Exception ex) => Write("ERROR", message + "：" + ex.GetType().Name + " " + ex.Message);

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps lines from different threads from interleaving, and creating the
            // directory on each write lets logging resume if the folder is removed.
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
        }
    }
}
