/*
 * Appends timestamped lines to a fixed log file under ProgramData, serialising writers with a
 * static lock and swallowing any I/O error.
 */
using System;
using System.IO;

namespace AppGuard.SessionHelper;

internal static class SessionHelperLog
{
    private static readonly object Lock = new();
    private static readonly string LogPath = Path.Combine(@"C:\ProgramData\AppGuard", "session-helper.log");

    public static void Write(string message)
    {
        // The zzz specifier appends the UTC offset, such as +02:00.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}";
        lock (Lock)
        {
            try
            {
                // The folder is created on every write, so logging still works if it was deleted.
                Directory.CreateDirectory(@"C:\ProgramData\AppGuard");
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Logging must never break the UI thread.
            }
        }
    }
}
