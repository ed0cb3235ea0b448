/*
 * Finds files, folders and registry keys whose names contain a search term, and deletes nothing.
 * Search walks a fixed list of existing folder roots depth-first through WalkDirectory, then scans
 * the registry Software and Uninstall keys, and sorts the results by kind and then by size,
 * largest first. One results list, a case-insensitive seen set and a stopwatch are passed through
 * every walk call. ShouldStop checks them, so cancellation, the result cap or the time budget ends
 * the folder walk. The registry pass that follows checks only the cancellation token.
 */
using Microsoft.Win32;

namespace AldaLor.Services;

/// <summary>
/// Deep search for "Advanced Erase": scans the typical install areas for anything whose
/// name matches the search term. It only FINDS; deleting goes through <see cref="ShredderService"/>
/// and the <see cref="ProtectedPaths"/> guards, exactly like the Shredder.
/// </summary>
internal static class EraseSearchService
{
    // Most traces live in a handful of well-known areas — no need to crawl the whole drive.
    private const int MaxResults = 800;
    /// <summary>
    /// Depth is 0 at each root, and a call at depth 9 returns at once, so directories up to eight
    /// levels below a root are listed.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// Elapsed time is checked only between items, so one slow DirectorySize or GetFiles call can
    /// run past the budget.
    /// </summary>
    private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(25);

    internal static IReadOnlyList<EraseTarget> Search(string rawTerm, CancellationToken token)
    {
        // A term that is empty after trimming matches every name, because Contains with an empty
        // string returns true.
        string term = rawTerm.Trim();
        var results = new List<EraseTarget>();
        // The set ignores case, so a path reached twice with different casing is recorded once;
        // registry results never go through it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        foreach (string root in SearchRoots())
        {
            // Checking before each root lets a spent budget skip all the remaining roots.
            if (ShouldStop(results, stopwatch, token)) break;
            WalkDirectory(root, term, 0, results, seen, stopwatch, token);
        }

        // This pass runs even when the walk stopped on the cap or the clock, and it adds entries
        // without checking MaxResults.
        SearchRegistry(term, results, token);

        return results
            .OrderBy(r => r.Kind)
            .ThenByDescending(r => r.SizeBytes)
            .ToList();
    }

    /// <summary>
    /// GetFolderPath returns an empty string for folders this system lacks; the filter drops those,
    /// and Distinct drops repeats such as identical Program Files paths.
    /// </summary>
    private static IEnumerable<string> SearchRoots() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),   // %LOCALAPPDATA%
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),        // %APPDATA%
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),  // %ProgramData%
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Path.GetTempPath(),
        }.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Subdirectories are handled before files. A matching directory is recorded whole and not
    /// descended into, so its contents never appear as separate entries.
    /// </summary>
    private static void WalkDirectory(string directory, string term, int depth,
        List<EraseTarget> results, HashSet<string> seen,
        System.Diagnostics.Stopwatch stopwatch, CancellationToken token)
    {
        if (depth > MaxDepth || ShouldStop(results, stopwatch, token)) return;
        // A folder refused here is skipped along with everything beneath it.
        if (!ProtectedPaths.CanScanInto(directory)) return;

        string[] subdirectories;
        // A listing failure such as access denied abandons this directory, including its files.
        try { subdirectories = Directory.GetDirectories(directory); }
        catch { return; } // no access

        foreach (string sub in subdirectories)
        {
            if (ShouldStop(results, stopwatch, token)) return;
            var name = Path.GetFileName(sub);

            // Don't follow JUNCTIONS/symlinks: they can lead back into trees already walked.
            if (IsReparsePoint(sub)) continue;

            if (Matches(name, term))
            {
                // A match rejected by IsPathAllowed is neither recorded nor walked into, because
                // the else branch is skipped.
                if (ProtectedPaths.IsPathAllowed(sub) && seen.Add(sub))
                    results.Add(new EraseTarget { Kind = EraseKind.Directory, Path = sub,
                        Display = sub, SizeBytes = ShredderService.DirectorySize(sub) });
            }
            else
            {
                WalkDirectory(sub, term, depth + 1, results, seen, stopwatch, token);
            }
        }

        try
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                if (ShouldStop(results, stopwatch, token)) return;
                if (!Matches(Path.GetFileName(file), term)) continue;
                if (!ProtectedPaths.IsPathAllowed(file)) continue;
                if (!seen.Add(file)) continue;

                long size = 0;
                // The size stays 0 if the file vanished or cannot be read.
                try { size = new FileInfo(file).Length; } catch { /* gone already */ }
                results.Add(new EraseTarget { Kind = EraseKind.File, Path = file, Display = file, SizeBytes = size });
            }
        }
        catch { /* no access */ }
    }

    /// <summary>Matches registry key names under Software and Uninstall, plus Uninstall display names.</summary>
    private static void SearchRegistry(string term, List<EraseTarget> results, CancellationToken token)
    {
        // The Software keys of both hives (including the 32-bit WOW6432Node subtree) and the Uninstall keys.
        (RegistryKey Hive, string SubKey, string HiveName)[] roots =
        {
            (Registry.CurrentUser, @"Software", "HKCU"),
            (Registry.LocalMachine, @"Software", "HKLM"),
            (Registry.LocalMachine, @"Software\WOW6432Node", "HKLM"),
            (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", "HKCU"),
            (Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", "HKLM"),
            (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "HKLM"),
        };

        foreach ((RegistryKey hive, string subKey, string hiveName) in roots)
        {
            if (token.IsCancellationRequested) break;
            try
            {
                using RegistryKey? parent = hive.OpenSubKey(subKey, writable: false);
                if (parent is null) continue;

                // Only the immediate children of each root are examined; the search does not
                // recurse into deeper keys.
                foreach (string child in parent.GetSubKeyNames())
                {
                    if (token.IsCancellationRequested) break;
                    bool nameMatch = Matches(child, term);
                    bool displayMatch = false;

                    // Uninstall entries often show a friendlier name inside the key.
                    if (!nameMatch && subKey.EndsWith("Uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        // DisplayName is read only under Uninstall roots and only when the key
                        // name did not match; any read error counts as no match.
                        try
                        {
                            using RegistryKey? childKey = parent.OpenSubKey(child);
                            string? display = childKey?.GetValue("DisplayName") as string;
                            displayMatch = display is not null && Matches(display, term);
                        }
                        catch { }
                    }

                    if (nameMatch || displayMatch)
                    {
                        // Path uses the long hive name and Display the short one, e.g.
                        // HKEY_LOCAL_MACHINE\Software\WOW6432Node\Foo versus
                        // HKLM\Software\WOW6432Node\Foo.
                        string full = $"{HiveName(hive)}\\{subKey}\\{child}";
                        results.Add(new EraseTarget
                        {
                            Kind = EraseKind.RegistryKey,
                            Path = full,
                            Display = $"{hiveName}\\{subKey}\\{child}",
                            RegistryHive = hiveName,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable subtree must not abort the whole search — but it must not vanish silently either.
                Core.Logger.Error($"EraseSearchService.SearchRegistry({subKey})", ex);
            }
        }
    }

    /// <summary>
    /// A case-insensitive substring test, so the term "chrome" matches "GoogleChromePortable".
    /// </summary>
    private static bool Matches(string name, string term) =>
        name.Contains(term, StringComparison.OrdinalIgnoreCase);

    private static bool IsReparsePoint(string path)
    {
        // If the attributes cannot be read, the entry counts as a reparse point and is skipped.
        try { return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch { return true; }
    }

    private static bool ShouldStop(List<EraseTarget> results, System.Diagnostics.Stopwatch stopwatch, CancellationToken token)
        => token.IsCancellationRequested || results.Count >= MaxResults || stopwatch.Elapsed > TimeBudget;

    /// <summary>
    /// Any hive other than CurrentUser maps to HKEY_LOCAL_MACHINE, which covers both hives used in
    /// the roots.
    /// </summary>
    private static string HiveName(RegistryKey hive) =>
        ReferenceEquals(hive, Registry.CurrentUser) ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
}
