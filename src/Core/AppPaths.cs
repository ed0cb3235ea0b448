using System;
using System.IO;

namespace AldaLor.Core;

/// <summary>Where the app keeps its own files: the settings, the log and what the screens save.</summary>
internal static class AppPaths
{
    internal static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldaLor");

    internal static string SettingsFile => Path.Combine(DataFolder, "settings.json");

    internal static string LogFile => Path.Combine(DataFolder, "aldalor.log");

    internal static void EnsureCreated() => Directory.CreateDirectory(DataFolder);
}
