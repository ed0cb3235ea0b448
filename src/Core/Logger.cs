using System;
using System.IO;

namespace AldaLor.Core;

/// <summary>Appends one dated line per event to AppPaths.LogFile; a failed write is dropped.</summary>
internal static class Logger
{
    private static readonly object Gate = new();

    internal static void Info(string message) => Write("INFO", message);

    internal static void Warn(string message) => Write("WARN", message);

    internal static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // The lock stops lines written by two threads of this process from mixing into one
            // another.
            lock (Gate)
            {
                // The folder is created again before each write, so a line still lands if the data
                // folder was removed while the app ran.
                AppPaths.EnsureCreated();
                File.AppendAllText(AppPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
