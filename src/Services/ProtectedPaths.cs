using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// What the shredder must never touch: Windows and the system's folders, whole; the roots the
/// user's things live in (the drive, the profile, Program Files, AppData...), themselves but
/// not what is in them; and this app's own files.
/// </summary>
internal static class ProtectedPaths
{
    private static string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    /// <summary>Trees that are never entered nor erased, anything inside them included.</summary>
    private static readonly string[] Trees = Clean(
    [
        Folder(Environment.SpecialFolder.Windows),
        Folder(Environment.SpecialFolder.System),
        Folder(Environment.SpecialFolder.SystemX86),
        Join(Folder(Environment.SpecialFolder.CommonApplicationData), "Microsoft"),
        Join(Folder(Environment.SpecialFolder.ProgramFiles), "WindowsApps"),
        Join(Folder(Environment.SpecialFolder.ProgramFiles), "Windows Defender"),
        Join(Folder(Environment.SpecialFolder.CommonProgramFiles), "Microsoft Shared"),
        AppPaths.DataFolder,
        AppContext.BaseDirectory,
    ]);

    /// <summary>Folders that may not go themselves; what is inside them may.</summary>
    private static readonly string[] Roots = Clean(
    [
        Folder(Environment.SpecialFolder.UserProfile),
        Folder(Environment.SpecialFolder.LocalApplicationData),
        Folder(Environment.SpecialFolder.ApplicationData),
        Folder(Environment.SpecialFolder.CommonApplicationData),
        Folder(Environment.SpecialFolder.Desktop),
        Folder(Environment.SpecialFolder.MyDocuments),
        Folder(Environment.SpecialFolder.StartMenu),
        Folder(Environment.SpecialFolder.CommonStartMenu),
        Folder(Environment.SpecialFolder.ProgramFiles),
        Folder(Environment.SpecialFolder.ProgramFilesX86),
        Folder(Environment.SpecialFolder.CommonProgramFiles),
        Join(Folder(Environment.SpecialFolder.UserProfile), "Downloads"),
        Path.GetTempPath(),
    ]);

    /// <summary>Names that sit inside every drive or system folder: a search for part of one would reach them.</summary>
    private static readonly string[] CriticalNames =
    [
        "windows", "microsoft", "system32", "syswow64", "program files", "programdata", "appdata",
        "users", "drivers", "boot", "recovery", "system volume information", "$recycle.bin", "config",
    ];

    /// <summary>True when the path may be erased: not a drive, not a protected folder or inside one.</summary>
    internal static bool IsPathAllowed(string path)
    {
        var full = Normal(path);
        if (full is null || IsDriveRoot(full)) return false;
        if (Roots.Contains(full, StringComparer.OrdinalIgnoreCase)) return false;
        return !Trees.Any(tree => IsUnder(full, tree));
    }

    /// <summary>True when a search may walk into the folder; the protected trees stay closed.</summary>
    internal static bool CanScanInto(string directory)
    {
        var full = Normal(directory);
        if (full is null) return false;
        var name = Path.GetFileName(full);
        if (name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return false;
        return !Trees.Any(tree => IsUnder(full, tree));
    }

    /// <summary>
    /// A search term is safe when it is not part of a name every system holds and is a name,
    /// not a pattern or a path.
    /// </summary>
    internal static bool IsTermSafe(string term)
    {
        var word = term.Trim();
        if (word.IndexOfAny(['*', '?', '\\', '/', ':']) >= 0 || word.Trim('.').Length == 0) return false;
        return !CriticalNames.Any(name => name.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    private static string Join(string root, string name) => string.IsNullOrEmpty(root) ? string.Empty : Path.Combine(root, name);

    private static string[] Clean(string[] paths) =>
        paths.Select(Normal).Where(path => path is not null).Select(path => path!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The full path without a trailing separator; null for what is no path.</summary>
    private static string? Normal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            return IsDriveRoot(full) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return null; }
    }

    private static bool IsDriveRoot(string full) =>
        string.Equals(Path.GetPathRoot(full)?.TrimEnd('\\', '/'), full.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static bool IsUnder(string full, string tree) =>
        full.Equals(tree, StringComparison.OrdinalIgnoreCase)
        || full.StartsWith(tree.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
