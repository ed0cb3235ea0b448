using System.IO;
using System.Threading;
using AldaLor.Services;

namespace AldaLor.Tests;

public class CleanerTests : TestHost
{
    private static string NewFolder(string name)
    {
        var folder = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void ScanFindsThePilesFilesAndCleanRemovesThem()
    {
        var thumbnails = CleanerService.Targets.First(target => target.Id == "cache.thumbnails");
        var folder = thumbnails.Folders.Single();
        Assert.StartsWith(Home, folder);
        Write(Path.Combine(folder, "thumbcache_32.db"), 1000);
        Write(Path.Combine(folder, "thumbcache_96.db"), 500);
        Write(Path.Combine(folder, "notes.txt"), 70);

        var found = CleanerService.Scan(thumbnails);
        Assert.Equal(1500, found.Bytes);
        Assert.Equal(2, found.FileCount);

        Assert.Equal(1500, CleanerService.Clean(thumbnails));
        Assert.Equal(["notes.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.True(CleanerService.CheckedByDefault(thumbnails));
        Assert.False(CleanerService.CheckedByDefault(CleanerService.Targets.Single(target => target.MayHoldYours)));
    }

    [Fact]
    public void CleanTakesOnlyWhatTheScanSawAndLeavesThePilesFolder()
    {
        var folder = NewFolder("pile");
        var target = new CleanTarget("test.pile", new("Pile", "Pilha"), new("d", "d"), false, [folder]);
        Write(Path.Combine(folder, "sub", "old.tmp"), 300);
        Assert.Equal(0, CleanerService.Clean(target));   // Never scanned: nothing goes.

        CleanerService.Scan(target);
        Write(Path.Combine(folder, "new.tmp"), 40);
        Assert.Equal(300, CleanerService.Clean(target));
        Assert.True(File.Exists(Path.Combine(folder, "new.tmp")));
        Assert.False(Directory.Exists(Path.Combine(folder, "sub")));

        var missing = new CleanTarget("test.missing", new("x", "x"), new("x", "x"), false, [Path.Combine(folder, "nope")]);
        Assert.Equal(new CleanScanResult("test.missing", 0, 0), CleanerService.Scan(missing));
    }

    [Fact]
    public void DiskMeasureAddsUpEachFolderAndTheLooseFiles()
    {
        var root = NewFolder("disk");
        Write(Path.Combine(root, "a", "one.bin"), 1000);
        Write(Path.Combine(root, "a", "deep", "two.bin"), 500);
        Write(Path.Combine(root, "b", "three.bin"), 300);
        Write(Path.Combine(root, "loose.bin"), 50);

        var children = DiskUsageService.ListChildren(root);
        Assert.Equal([Path.Combine(root, "a"), Path.Combine(root, "b")], children);
        var measured = new List<FolderUsage>();
        DiskUsageService.Measure(root, children, usage => { lock (measured) measured.Add(usage); }, CancellationToken.None);

        Assert.Equal(new FolderUsage(root, "", 50, true), measured.Single(usage => usage.IsFilesBucket));
        Assert.Equal(1500, measured.Single(usage => usage.Name == "a").Bytes);
        Assert.Equal(300, measured.Single(usage => usage.Name == "b").Bytes);
    }

    [Fact]
    public void DiskMeasureOfAMissingFolderGivesNothingButTheEmptyBucket()
    {
        var missing = Path.Combine(Home, "no-such-folder");
        Assert.Empty(DiskUsageService.ListChildren(missing));
        var measured = new List<FolderUsage>();
        DiskUsageService.Measure(missing, [], measured.Add, CancellationToken.None);
        Assert.Equal([new FolderUsage(missing, "", 0, true)], measured);
    }
}
