using System.Diagnostics;
using Microsoft.Win32;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Apps that start with Windows. Disabling follows the convention the rest of the world uses:
/// Task Manager keeps every disabled entry in a StartupApproved value instead of deleting it,
/// so the exact same setting is visible there and can be re-enabled from either place.
/// We take ownership of those values rather than removing the autorun entries themselves.
/// </summary>
internal static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    // Things people assume are optional that in fact protect or sustain the machine.
    private static readonly string[] BetterKeptHints =
    {
        "securityhealth", "windows defender", "rtkaud", "realtek", "waves", "nahimic",
    };

    internal static IReadOnlyList<StartupEntry> List()
    {
        var entries = new List<StartupEntry>();
        ReadRegistry(entries, Registry.CurrentUser, RunKey, StartupSource.UserRegistry);
        ReadRegistry(entries, Registry.LocalMachine, RunKey, StartupSource.MachineRegistry);
        ReadRegistry(entries, Registry.LocalMachine, RunKey32, StartupSource.MachineRegistry32);
        ReadFolder(entries, StartupFolder(Environment.SpecialFolder.Startup, Environment.SpecialFolder.ApplicationData), StartupSource.UserFolder);
        ReadFolder(entries, StartupFolder(Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.CommonApplicationData), StartupSource.CommonFolder);

        // Enabled entries first, then alphabetically by name.
        return entries.OrderByDescending(e => e.Enabled)
                      .ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Mono names no Startup folders; they are then looked for where Windows keeps them.</summary>
    private static string StartupFolder(Environment.SpecialFolder folder, Environment.SpecialFolder appData)
        => Environment.GetFolderPath(folder) is { Length: > 0 } path ? path
            : Path.Combine(Environment.GetFolderPath(appData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");

    private static void ReadRegistry(List<StartupEntry> entries, RegistryKey hive, string path, StartupSource source)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            if (key is null)
                return;
            foreach (var name in key.GetValueNames())
            {
                if (name.Length == 0)
                    continue; // the default value is not an entry
                var command = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue(name)) ?? string.Empty).Trim();
                if (command.Length == 0)
                    continue;
                entries.Add(Describe(name, command, ExeOf(command), source));
            }
        }
        catch (Exception e) { Logger.Error($"StartupService.ReadRegistry({source})", e); }
    }

    private static void ReadFolder(List<StartupEntry> entries, string folder, StartupSource source)
    {
        try
        {
            if (folder.Length == 0 || !Directory.Exists(folder))
                return;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                if (!FolderExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    continue;
                var target = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShortcutTarget(file) : file;
                // A shortcut whose target cannot be resolved, or no longer exists, still shows as
                // a row, but without version information.
                entries.Add(Describe(Path.GetFileName(file), file, target is not null && File.Exists(target) ? target : null, source));
            }
        }
        catch (Exception e) { Logger.Error($"StartupService.ReadFolder({source})", e); }
    }

    private static readonly string[] FolderExtensions = { ".lnk", ".exe", ".bat", ".cmd", ".url", ".vbs" };

    private static StartupEntry Describe(string name, string command, string? exe, StartupSource source)
    {
        // Folder entries drop the file extension from their display name, while registry entries
        // keep the value name as it is.
        var display = source is StartupSource.UserFolder or StartupSource.CommonFolder ? Path.GetFileNameWithoutExtension(name) : name;
        var publisher = string.Empty;
        if (exe is not null)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                var description = info.FileDescription?.Trim();
                if (!string.IsNullOrEmpty(description))
                    display = description;
                publisher = info.CompanyName?.Trim() ?? string.Empty;
            }
            catch { /* the row still works with what we have */ }
        }
        // Matching runs on the lowercased registry name, display name and exe path, so a hint
        // found in any one of them marks the row as worth keeping.
        var probe = $"{name} {display} {exe}".ToLowerInvariant();
        // This is a plain substring test, so "waves" also matches any longer name that contains
        // it.
        var worthKeeping = BetterKeptHints.Any(probe.Contains);
        // The id joins source and name, so a value with the same name under both Run keys still
        // gives two separate rows.
        return new StartupEntry($"{source}|{name}", name, display, publisher, command, exe, source, IsEnabled(source, name), worthKeeping);
    }

    /// <summary>The executable inside a command line - the part that has to exist for the row to mean anything.</summary>
    private static string? ExeOf(string command)
    {
        try
        {
            if (command.StartsWith('"'))
            {
                int close = command.IndexOf('"', 1);
                // When there is no closing quote, or the quotes are empty, the quotes are stripped
                // from the whole command instead.
                var quoted = close > 1 ? command[1..close] : command.Trim('"');
                return File.Exists(quoted) ? quoted : null;
            }
            // Unquoted with spaces in the path is the classic Windows autorun mistake - find where the command really ends.
            int end = 0;
            while (true)
            {
                // Every ".exe" in the command is tried from left to right, so for "C:\Program
                // Files\App\app.exe -min" the shortest prefix that exists as a file wins.
                int hit = command.IndexOf(".exe", end, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                    break;
                var candidate = command[..(hit + 4)];
                if (File.Exists(candidate))
                    return candidate;
                end = hit + 4;
            }
            // With no ".exe" prefix that exists, the fallback is the text up to the first space,
            // so a path that contains spaces gives null here.
            var first = command.Split(' ')[0];
            return File.Exists(first) ? first : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A shortcut's target - needs COM, and where COM is gone the row simply has no publisher.</summary>
    private static string? ShortcutTarget(string shortcut)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(shortcut);
            string target = link.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every source that is not a registry Run key falls through to the machine StartupFolder key,
    /// CommonFolder included.
    /// </summary>
    private static (RegistryKey Hive, string Path) ApprovedLocation(StartupSource source) => source switch
    {
        StartupSource.UserRegistry => (Registry.CurrentUser, ApprovedKey + @"\Run"),
        StartupSource.MachineRegistry => (Registry.LocalMachine, ApprovedKey + @"\Run"),
        StartupSource.MachineRegistry32 => (Registry.LocalMachine, ApprovedKey + @"\Run32"),
        StartupSource.UserFolder => (Registry.CurrentUser, ApprovedKey + @"\StartupFolder"),
        _ => (Registry.LocalMachine, ApprovedKey + @"\StartupFolder"),
    };

    /// <summary>
    /// The first byte of the StartupApproved value is the story - 2 (or 6) means Windows may
    /// start it, 3 (or 7) means it stays off. No value at all is the same as 2: absence never
    /// meant "disabled", so it is never read as one.
    /// </summary>
    private static bool IsEnabled(StartupSource source, string name)
    {
        try
        {
            var (hive, path) = ApprovedLocation(source);
            using var key = hive.OpenSubKey(path);
            // A missing value, an empty array or an even first byte all count as enabled; only an
            // odd first byte turns the entry off, so 2 and 6 read as on while 3 and 7 read as off.
            return key?.GetValue(name) is not byte[] flag || flag.Length == 0 || flag[0] % 2 == 0;
        }
        catch
        {
            // If the value cannot be read, the entry is treated as enabled.
            return true; // cannot tell - the honest default is leaving it alone
        }
    }

    internal static bool SetEnabled(StartupEntry entry, bool enabled)
    {
        if (!Write(entry.Source, entry.Name, enabled))
            return false;
        HistoryService.Record("startup",
            new Text((enabled ? "Starts with Windows again" : "No longer starts with Windows") + ": " + entry.DisplayName, (enabled ? "Voltou a abrir com o Windows" : "Não abre mais com o Windows") + ": " + entry.DisplayName),
            new Text(entry.Command, entry.Command),
            new Dictionary<string, string>
            {
                ["source"] = entry.Source.ToString(),
                ["name"] = entry.Name,
                ["previous"] = enabled ? "off" : "on",
            });
        return true;
    }

    internal static bool UndoFromHistory(Dictionary<string, string> data)
    {
        if (!Enum.TryParse<StartupSource>(data.GetValueOrDefault("source"), out var source))
            return false;
        var name = data.GetValueOrDefault("name");
        if (string.IsNullOrEmpty(name))
            return false;
        // Any value other than "on", including a missing one, restores the entry as off.
        bool previous = data.GetValueOrDefault("previous") == "on";
        // The write alone is not trusted: the undo only succeeds when reading the value back gives
        // the state that was recorded as "previous".
        return Write(source, name, previous) && IsEnabled(source, name) == previous;
    }

    private static bool Write(StartupSource source, string name, bool enabled)
    {
        try
        {
            var (hive, path) = ApprovedLocation(source);
            // CreateSubKey makes the StartupApproved key when it is missing; under LocalMachine
            // this write can fail without elevation, and the failure is logged and reported as
            // false.
            using var key = hive.CreateSubKey(path, true);
            if (key is null)
                return false;

            // 12 bytes: the status flag, three zero bytes, then - when turning it off - the
            // moment it was switched off.
            var value = new byte[12];
            // An odd flag means off and an even one means on, which matches how IsEnabled reads it
            // back.
            value[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled)
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
            key.SetValue(name, value, RegistryValueKind.Binary);
            Logger.Info($"Startup entry {(enabled ? "enabled" : "disabled")}: {source}\\{name}");
            return true;
        }
        catch (Exception e)
        {
            Logger.Error($"StartupService.Write({source}\\{name})", e);
            return false;
        }
    }
}
