using System.Collections.Concurrent;
using AldaLor.Core;

namespace AldaLor.Services;

/// Measures how big each top-level folder under a root is, for the "what is
/// taking the space?" sweep the storage findings need.
///
/// The sweep walks the whole tree and skips reparse points, so nothing is
/// counted twice.
///
/// Every method here is synchronous and blocking: it belongs on a worker thread,
/// never on the UI thread.
internal static class DiskUsageService
{
    /// Second-level folders are walked this many at a time. Four readers is enough
    /// to keep one disk busy without shredding its read pattern.
    private const int MeasureParallelism = 4;

    /// <summary>
    /// Used only for walking a whole child folder. Reparse points are skipped here as well, so a
    /// junction deep in the tree is never followed.
    /// </summary>
    private static readonly EnumerationOptions RecursiveOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false,
    };

    private static readonly EnumerationOptions ShallowOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false,
    };

    /// The direct sub-folders of `folder`. Junctions and symlinks are left out:
    /// counting `C:\Program Files\WindowsApps` through `C:\Users\x\AppData\Local\
    /// Microsoft\WindowsApps` would be counted twice at best and would walk the
    /// same megabytes a second time at worst.
    internal static IReadOnlyList<string> ListChildren(string folder)
    {
        // Any failure to list the folder gives an empty list rather than an exception, so the
        // caller only measures the folder's loose files.
        try
        {
            // Sorting case-insensitively keeps the order of children stable and readable, whatever
            // the file system happens to return.
            return new DirectoryInfo(folder)
                .EnumerateDirectories("*", ShallowOptions)
                .Select(d => d.FullName)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn($"DiskUsageService.ListChildren({folder}): {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// Walks `folder`'s own loose files, then measures each `children` with a few
    /// readers working at once, handing every finished folder to `onMeasured` the
    /// moment it is done: a folder showing up in the panel as soon as it is counted
    /// beats making the user stare at an empty list until all of them are.
    internal static void Measure(string folder, IReadOnlyList<string> children,
        Action<FolderUsage> onMeasured, CancellationToken token)
    {
        // This counts only the files directly in `folder`. Files inside the children are counted
        // by `SizeOf`, so no byte is added twice.
        long loose = 0;
        try
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", ShallowOptions))
            {
                loose += SafeLength(file);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"DiskUsageService loose files ({folder}): {ex.Message}");
        }
        // The loose-file row is reported even if listing the files failed, possibly with a size of
        // 0, and always before any child.
        onMeasured(new FolderUsage(folder, string.Empty, loose, true));

        // `onMeasured` is called from up to four threads at once and in no fixed order, so it has
        // to be thread-safe. Cancelling makes `ForEach` throw `OperationCanceledException` to the
        // caller.
        Parallel.ForEach(children,
            new ParallelOptions { MaxDegreeOfParallelism = MeasureParallelism, CancellationToken = token },
            child =>
            {
                long size = SizeOf(child, token);
                // A folder whose walk ended early because of cancellation would carry a partial
                // total, so it is not reported.
                if (!token.IsCancellationRequested)
                {
                    onMeasured(new FolderUsage(child, Path.GetFileName(child), size, false));
                }
            });
    }

    /// Everything under one folder, reparse points skipped. Cancellation is polled
    /// every 2048 files.
    private static long SizeOf(string folder, CancellationToken token)
    {
        long total = 0;
        try
        {
            int visited = 0;
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", RecursiveOptions))
            {
                total += SafeLength(file);
                // Checking every 2048 files keeps the cancellation check cheap. A huge folder can
                // still run up to 2047 more files after cancel is asked.
                if (++visited % 2048 == 0)
                {
                    token.ThrowIfCancellationRequested();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, never logged, so the catch below cannot swallow it and
            // return a partial size as if it were complete.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure keeps whatever was counted up to that point, so the folder reports
            // a partial size rather than none.
            Logger.Warn($"DiskUsageService.SizeOf({folder}): {ex.Message}");
        }
        return total;
    }

    private static long SafeLength(FileInfo file)
    {
        // A file that vanishes or cannot be read between enumeration and this call counts as 0
        // bytes instead of ending the whole walk.
        try { return file.Length; } catch { return 0; }
    }
}
