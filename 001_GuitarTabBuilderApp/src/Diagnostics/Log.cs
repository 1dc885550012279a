/*
 * Appends timestamped lines to a log file in local app data. Init creates the folder, deletes the
 * file once it passes the size limit, and writes a start banner. Write serialises appends under
 * one lock and swallows any I/O failure, and Error writes an exception as two Write calls.
 */
using System;
using System.IO;

namespace GuitarTabBuilder.App.Diagnostics;

/// <summary>
/// Minimal thread-safe file logger. The file lives in the user's local app-data folder and
/// is cleared at startup once it grows beyond 5 MB.
/// </summary>
public static class Log
{
    private static readonly object Lock = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DiagnosticsConstants.LogFolderName,
        DiagnosticsConstants.LogFileName);

    public static bool Enabled { get; set; } = true;

    public static void Init()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Deleting rather than truncating is enough, because the next AppendAllText recreates
            // the file.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > DiagnosticsConstants.LogMaxBytesBeforeTrim)
            {
                File.Delete(FilePath);
            }
            Write($"=== App started at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
        }
        catch
        {
        }
    }

    public static void Write(string message)
    {
        // Disabling logging also silences Error and the start banner written by Init.
        if (!Enabled)
        {
            return;
        }
        try
        {
            // The lock covers the whole append, so each line from concurrent callers is written in
            // one piece.
            lock (Lock)
            {
                File.AppendAllText(FilePath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    public static void Error(string context, Exception ex)
    {
        Write($"ERROR [{context}] {ex.GetType().Name}: {ex.Message}");
        Write($"  StackTrace: {ex.StackTrace}");
    }
}
