using System.Collections.Concurrent;

namespace AldaLor.Services;

/// <summary>
/// One pile of junk the cleaner knows: the folders it lives in and which files there are junk.
/// A pile that may hold the user's own things is never ticked for them.
/// </summary>
internal sealed record CleanTarget(string Id, Text Title, Text Description, bool MayHoldYours,
    IReadOnlyList<string> Folders, string Pattern = "*");

/// <summary>What a scan found in one pile.</summary>
internal sealed record CleanScanResult(string Id, long Bytes, int FileCount);

/// <summary>
/// Finds and removes the piles. Scan reads what a pile holds and keeps the list; Clean
/// deletes exactly that list, so nothing that appeared after the user looked is touched.
/// </summary>
internal static class CleanerService
{
    private static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>What each pile's last scan found, by id.</summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> Found = new();

    internal static IReadOnlyList<CleanTarget> Targets { get; } =
    [
        new("temp.user", new("Temporary files", "Arquivos temporários"),
            new("What programs left behind while they worked.", "O que os programas deixaram pra trás enquanto trabalhavam."),
            false, In(Path.GetTempPath())),
        new("temp.windows", new("Windows temporary files", "Temporários do Windows"),
            new("Leftovers from installs and Windows' own work.", "Sobras de instalações e do trabalho do próprio Windows."),
            false, In(Windows, "Temp")),
        new("cache.windows-update", new("Windows Update downloads", "Downloads do Windows Update"),
            new("Updates already installed. Windows fetches them again if it needs them.", "Atualizações já instaladas. O Windows baixa de novo se precisar."),
            false, In(Windows, "SoftwareDistribution", "Download")),
        new("cache.thumbnails", new("Thumbnail cache", "Cache de miniaturas"),
            new("The small pictures of your files. Windows draws them again.", "As imagens pequenas dos seus arquivos. O Windows desenha de novo."),
            false, In(Local, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db"),
        new("recycle", new("Recycle Bin", "Lixeira"),
            new("What you deleted. It may hold something you want back.", "O que você apagou. Pode ter algo que você queira de volta."),
            true, DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin")).ToList()),
    ];

    /// <summary>A folder under a known base; none when the host has no such base.</summary>
    private static IReadOnlyList<string> In(string root, params string[] parts) =>
        string.IsNullOrEmpty(root) ? [] : [Path.Combine([root, .. parts])];

    /// <summary>Piles that may hold the user's own things start unticked.</summary>
    internal static bool CheckedByDefault(CleanTarget target) => !target.MayHoldYours;

    internal static CleanScanResult Scan(CleanTarget target)
    {
        var files = new List<string>();
        long bytes = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var folder in target.Folders.Where(Directory.Exists))
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles(target.Pattern, options))
            {
                try { bytes += file.Length; files.Add(file.FullName); }
                catch { }  // Gone between listing and reading.
            }
        }
        Found[target.Id] = files;
        return new CleanScanResult(target.Id, bytes, files.Count);
    }

    /// <summary>
    /// Deletes what the last scan of this pile found, then the folders it left empty.
    /// Returns the bytes actually removed: a file in use stays and does not count. What went is
    /// written in the History.
    /// </summary>
    internal static long Clean(CleanTarget target)
    {
        if (!Found.TryRemove(target.Id, out var files)) return 0;
        long freed = 0;
        foreach (var file in files)
        {
            try
            {
                var info = new FileInfo(file);
                var length = info.Length;
                info.Attributes = FileAttributes.Normal;
                info.Delete();
                freed += length;
            }
            catch { }  // In use or already gone.
        }
        if (freed > 0) HistoryService.RecordCleaning(target.Title.Value, freed);
        // Folders go only from piles that are whole folders, not a few files picked by name.
        if (target.Pattern == "*")
            foreach (var folder in target.Folders.Where(Directory.Exists)) RemoveEmpty(folder);
        return freed;
    }

    /// <summary>Empty folders below the pile's own go; the pile's folder stays.</summary>
    private static void RemoveEmpty(string folder)
    {
        try
        {
            foreach (var sub in Directory.GetDirectories(folder))
            {
                if (new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                RemoveEmpty(sub);
                if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
            }
        }
        catch { }  // No access or in use.
    }
}
