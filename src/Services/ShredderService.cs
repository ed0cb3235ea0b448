using System.Security.Cryptography;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>Where a shred stands: how many of the targets are done, and which one is on now.</summary>
internal sealed record ShredProgress(int Done, int Total, string CurrentDisplay);

/// <summary>What a shred did: targets gone, targets that stayed, and the disk space it gave back.</summary>
internal sealed record ShredOutcome(int Destroyed, int Failed, long BytesFreed);

/// <summary>
/// Destroys files for good: every byte of a file is written over with random data, as many
/// times as asked, before the file is renamed and deleted, so no recovery program can read it
/// back. Folders go file by file; registry keys are deleted whole. Protected paths are refused.
/// What went is written in the History, with no undo.
/// </summary>
internal static class ShredderService
{
    private const int Chunk = 1 << 16;

    internal static ShredOutcome Destroy(IReadOnlyList<EraseTarget> targets, int passes, Action<ShredProgress>? progress = null)
    {
        int destroyed = 0, failed = 0;
        long freed = 0;
        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            progress?.Invoke(new ShredProgress(i, targets.Count, target.Display));
            bool gone;
            try
            {
                gone = target.Kind switch
                {
                    EraseKind.RegistryKey => DeleteKey(target.Path),
                    _ when !ProtectedPaths.IsPathAllowed(target.Path) => false,
                    EraseKind.Directory => ShredDirectory(target.Path, passes, ref freed),
                    _ => File.Exists(target.Path) && Shred(target.Path, passes, ref freed),
                };
            }
            catch (Exception ex)
            {
                Logger.Warn($"ShredderService.Destroy({target.Path}): {ex.Message}");
                gone = false;
            }
            if (gone) destroyed++;
            else failed++;
        }
        if (destroyed > 0)
            HistoryService.Record("shred", new Text($"Destroyed {destroyed} item(s)", $"{destroyed} item(ns) destruído(s)"),
                new Text(SystemInfo.FormatBytes(freed) + " freed", SystemInfo.FormatBytes(freed) + " liberados"));
        return new ShredOutcome(destroyed, failed, freed);
    }

    /// <summary>Everything under a folder, junctions and symlinks not followed.</summary>
    internal static long DirectorySize(string path)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return new DirectoryInfo(path).EnumerateFiles("*", options).Sum(file => { try { return file.Length; } catch { return 0L; } });
        }
        catch
        {
            return 0;
        }
    }

    private static bool ShredDirectory(string path, int passes, ref long freed)
    {
        var ok = true;
        var root = new DirectoryInfo(path);
        foreach (var entry in root.EnumerateFileSystemInfos())
        {
            // A link is removed as a link: what it points to is not this folder's to destroy.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) { try { Delete(entry); } catch { ok = false; } }
            else if (entry is DirectoryInfo sub) ok &= ShredDirectory(sub.FullName, passes, ref freed);
            else ok &= Shred(entry.FullName, passes, ref freed);
        }
        if (!ok) return false;
        root.Attributes = FileAttributes.Normal;
        root.Delete();
        return true;
    }

    /// <summary>One file, logged and left when it is in use or locked.</summary>
    private static bool Shred(string path, int passes, ref long freed)
    {
        try
        {
            freed += ShredFile(path, passes);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"ShredderService.Shred({path}): {ex.Message}");
            return false;
        }
    }

    /// <summary>Writes over the file, then renames and deletes it; returns its length.</summary>
    private static long ShredFile(string path, int passes)
    {
        var info = new FileInfo(path);
        info.Attributes = FileAttributes.Normal;
        var length = info.Length;
        var buffer = new byte[Chunk];
        using (var rng = RandomNumberGenerator.Create())
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, Chunk, FileOptions.WriteThrough))
        {
            for (var pass = 0; pass < Math.Max(passes, 1); pass++)
            {
                stream.Position = 0;
                for (long written = 0; written < length; written += Chunk)
                {
                    rng.GetBytes(buffer);
                    stream.Write(buffer, 0, (int)Math.Min(Chunk, length - written));
                }
                stream.Flush(true);
            }
        }
        // A random name, so the old one is not left behind in the folder table either.
        var renamed = Path.Combine(info.DirectoryName!, Guid.NewGuid().ToString("N"));
        File.Move(path, renamed);
        File.Delete(renamed);
        return length;
    }

    private static bool DeleteKey(string path)
    {
        RegistryHelper.DeleteSubKeyTree(path);
        return !RegistryHelper.SubKeyExists(path);
    }

    private static void Delete(FileSystemInfo entry)
    {
        entry.Attributes = FileAttributes.Normal;
        entry.Delete();
    }
}
