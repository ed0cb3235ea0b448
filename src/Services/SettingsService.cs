using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>The app's two languages.</summary>
internal enum Language { English, PortugueseBrazil }

/// <summary>Loads and saves AppSettings as JSON under AppPaths; a missing or broken file gives the defaults.</summary>
internal static class SettingsService
{
    private static readonly object Gate = new();
    /// <summary>
    /// Enums are written by name, so reordering Language doesn't change what saved files mean.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static AppSettings Current { get; private set; } = new();

    /// <summary>True when Load found no settings file: the app runs here for the first time.</summary>
    internal static bool FreshInstall { get; private set; }

    internal static void Load()
    {
        lock (Gate)
        {
            // This is checked before the read. A file that exists but is broken counts as not
            // fresh, and it still yields the defaults.
            FreshInstall = !File.Exists(AppPaths.SettingsFile);
            try
            {
                // A file holding just null deserializes to null, hence the fallback to the
                // defaults.
                Current = File.Exists(AppPaths.SettingsFile)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Options) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                Logger.Warn("Settings could not be read; starting from the defaults: " + ex.Message);
                Current = new();
            }
        }
    }

    internal static void Save()
    {
        lock (Gate)
        {
            try
            {
                AppPaths.EnsureCreated();
                File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(Current, Options));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed save is only logged. Current keeps the values in memory for the rest of
                // the run.
                Logger.Error("SettingsService.Save", ex);
            }
        }
    }
}
