using System;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace AldaLor.Core;

/// <summary>
/// Registry reads and writes by full path with the hive prefix ("HKEY_LOCAL_MACHINE\..."), always in
/// the 64-bit view. Reads give null and writes give false when the key can't be reached.
/// </summary>
internal static class RegistryHelper
{
    internal static object? GetValue(string path, string name)
    {
        try
        {
            using var key = Open(path, writable: false);
            return key?.GetValue(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    /// <summary>Writes a value, creating the key if needed. Unknown lets the value's type pick the kind.</summary>
    internal static bool SetValue(string path, string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
    {
        try
        {
            var (hive, sub) = Split(path);
            // CreateSubKey opens the key when it already exists, so a later write to the same key
            // updates it.
            using var key = hive.CreateSubKey(sub, true);
            if (kind == RegistryValueKind.Unknown) key.SetValue(name, value);
            else key.SetValue(name, value, kind);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
        {
            // ArgumentException covers an unknown hive from Split and a value the requested kind
            // can't hold.
            Logger.Warn($"Registry write {path}\\{name} failed: {ex.Message}");
            return false;
        }
    }

    internal static void DeleteValue(string path, string name)
    {
        try
        {
            using var key = Open(path, writable: true);
            // A missing value is not an error. A missing key gives null, and nothing is deleted.
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Logger.Warn($"Registry delete {path}\\{name} failed: {ex.Message}");
        }
    }

    internal static void DeleteSubKeyTree(string path)
    {
        try
        {
            var (hive, sub) = Split(path);
            hive.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Logger.Warn($"Registry delete {path} failed: {ex.Message}");
        }
    }

    internal static bool SubKeyExists(string path)
    {
        try
        {
            using var key = Open(path, writable: false);
            // A key that can't be read counts as missing.
            return key is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return false; }
    }

    /// <summary>Whether a value read back is the one expected: DWORD 0 matches 0 and "0", strings ignore case.</summary>
    internal static bool ValueEquals(object? actual, object? expected) =>
        actual is not null && expected is not null
        && string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture),
                         Convert.ToString(expected, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

    private static RegistryKey? Open(string path, bool writable)
    {
        var (hive, sub) = Split(path);
        return hive.OpenSubKey(sub, writable);
    }

    private static (RegistryKey Hive, string SubKey) Split(string path)
    {
        var slash = path.IndexOf('\\');
        // A bare hive such as "HKCU" gives an empty subkey, which opens the hive itself.
        var root = slash < 0 ? path : path.Substring(0, slash);
        var hive = root.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" or "HKCU" => RegistryHive.CurrentUser,
            "HKEY_CLASSES_ROOT" or "HKCR" => RegistryHive.ClassesRoot,
            "HKEY_USERS" or "HKU" => RegistryHive.Users,
            _ => throw new ArgumentException("Unknown registry hive: " + root),
        };
        // The 64-bit view reaches the same keys whether the process is 32- or 64-bit. On 32-bit
        // Windows it falls back to the only view there is.
        return (RegistryKey.OpenBaseKey(hive, RegistryView.Registry64), slash < 0 ? string.Empty : path.Substring(slash + 1));
    }
}
