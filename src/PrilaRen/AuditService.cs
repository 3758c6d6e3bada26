/*
 * Appends one tab-separated line per call (local timestamp, action, details) to a log under the
 * user's local application data folder, silently dropping any failure.
 */
using System;
using System.IO;

namespace PrilaRen;

internal static class AuditService
{
    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FennoRio.com Network Optimizer",
        "audit.log");

    public static void Record(string action, string details)
    {
        try
        {
            // The folder is recreated on every call, so a deleted folder never stops logging.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
            File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{action}\t{details}{Environment.NewLine}");
        }
        catch { /* Ignore log errors */ }
    }
}
