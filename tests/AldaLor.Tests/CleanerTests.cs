/*
 * Drives the cleaner, the disk-usage measure, the shredder and the leftover search against files
 * made under the test home, and drives the shredder and cleaner pages through reflection on their
 * private members. Clean removes only what an earlier Scan of the same target listed, so each
 * clean test scans first. The shred tests compare a ShredOutcome, which holds the count done, the
 * count failed and the bytes destroyed. The UI tests run inside a ThisThread and pump
 * Application.DoEvents, so timers, modal dialogs and animations get to run on the test thread.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;
using AldaLor.UI.Dialogs;
using AldaLor.UI.Pages;
using Microsoft.Win32;

namespace AldaLor.Tests;

[Collection("settings")]
public class CleanerTests : TestHost
{
    private static string NewFolder(string name)
    {
        // The GUID in "N" format is 32 hex digits with no dashes, so each call gets a new folder
        // and tests never see each other's files.
        var folder = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void Write(string path, int bytes)
    {
        // Creates any missing parent folders first, so nested paths such as sub/old.tmp or
        // a/deep/two.bin can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void ScanFindsThePilesFilesAndCleanRemovesThem()
    {
        var thumbnails = CleanerService.Targets.First(target => target.Id == "cache.thumbnails");
        // Single fails if the thumbnail target covers more than one folder.
        var folder = thumbnails.Folders.Single();
        // The target's folder must lie under the test home, or the files written next would land
        // in the real profile.
        Assert.StartsWith(Home, folder);
        Write(Path.Combine(folder, "thumbcache_32.db"), 1000);
        Write(Path.Combine(folder, "thumbcache_96.db"), 500);
        // The notes.txt file is written to check that the scan skips files that are not thumbnail
        // caches: the scan counts 1000 + 500 = 1500 bytes in 2 files.
        Write(Path.Combine(folder, "notes.txt"), 70);

        var found = CleanerService.Scan(thumbnails);
        Assert.Equal(1500, found.Bytes);
        Assert.Equal(2, found.FileCount);

        // Clean returns the bytes it removed, here the same 1500 bytes that the scan found.
        Assert.Equal(1500, CleanerService.Clean(thumbnails));
        Assert.Equal("clean", HistoryService.Snapshot().Last().Kind);
        // Only the file that the scan skipped is left behind.
        Assert.Equal(["notes.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.True(CleanerService.CheckedByDefault(thumbnails));
        // The one target flagged MayHoldYours is expected to start unchecked.
        Assert.False(CleanerService.CheckedByDefault(CleanerService.Targets.Single(target => target.MayHoldYours)));
    }

    [Fact]
    public void CleanTakesOnlyWhatTheScanSawAndLeavesThePilesFolder()
    {
        var folder = NewFolder("pile");
        var target = new CleanTarget("test.pile", new("Pile", "Pilha"), new("d", "d"), false, [folder]);
        Write(Path.Combine(folder, "sub", "old.tmp"), 300);
        // No scan has listed anything for this target yet, so the clean removes 0 bytes.
        Assert.Equal(0, CleanerService.Clean(target));   // Never scanned: nothing goes.

        CleanerService.Scan(target);
        // This file is written after the scan, so it is not in the scan's list: the clean removes
        // only the 300 bytes of old.tmp, then the emptied sub folder goes, and the pile folder
        // itself stays.
        Write(Path.Combine(folder, "new.tmp"), 40);
        Assert.Equal(300, CleanerService.Clean(target));
        Assert.True(File.Exists(Path.Combine(folder, "new.tmp")));
        Assert.False(Directory.Exists(Path.Combine(folder, "sub")));

        var missing = new CleanTarget("test.missing", new("x", "x"), new("x", "x"), false, [Path.Combine(folder, "nope")]);
        // A folder that does not exist scans as 0 bytes and 0 files instead of throwing.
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
        // Only the two subfolders are listed, a and then b; the loose file at the root is not
        // among them.
        Assert.Equal([Path.Combine(root, "a"), Path.Combine(root, "b")], children);
        var measured = new List<FolderUsage>();
        // The list is locked in the callback so that adding to it holds even if Measure reports
        // from more than one thread.
        DiskUsageService.Measure(root, children, usage => { lock (measured) measured.Add(usage); }, CancellationToken.None);

        // The files bucket has the root path, an empty name and only the loose 50 bytes.
        Assert.Equal(new FolderUsage(root, "", 50, true), measured.Single(usage => usage.IsFilesBucket));
        // Folder a includes its nested folder: 1000 + 500 = 1500 bytes.
        Assert.Equal(1500, measured.Single(usage => usage.Name == "a").Bytes);
        Assert.Equal(300, measured.Single(usage => usage.Name == "b").Bytes);
    }

    [Fact]
    public void DiskMeasureOfAMissingFolderGivesNothingButTheEmptyBucket()
    {
        var missing = Path.Combine(Home, "no-such-folder");
        Assert.Empty(DiskUsageService.ListChildren(missing));
        var measured = new List<FolderUsage>();
        // With no children to measure, the only report is a files bucket of 0 bytes.
        DiskUsageService.Measure(missing, [], measured.Add, CancellationToken.None);
        Assert.Equal([new FolderUsage(missing, "", 0, true)], measured);
    }

    [Fact]
    public void ShredOverwritesAndDeletesAndRefusesAProtectedPath()
    {
        var folder = NewFolder("shred");
        var file = Path.Combine(folder, "secret.txt");
        File.WriteAllBytes(file, Enumerable.Repeat((byte)'A', 100_000).ToArray());
        // A second name for the same bytes, outside what is shredded, shows what was written over them.
        var link = Path.Combine(Home, "link-" + Guid.NewGuid().ToString("N"));
        // ln without -s makes a hard link, so the data stays readable through the link after the
        // shredded name is gone.
        Process.Start("ln", $"\"{file}\" \"{link}\"")!.WaitForExit();
        Write(Path.Combine(folder, "inner", "more.bin"), 2000);
        // EnsureCreated makes the app's data folder, so a file can be put in it to check that it
        // is refused.
        AppPaths.EnsureCreated();
        var own = Path.Combine(AppPaths.DataFolder, "keep.bin");
        Write(own, 10);

        var seen = new List<ShredProgress>();
        var outcome = ShredderService.Destroy(
        [
            new EraseTarget { Kind = EraseKind.File, Path = file, Display = file },
            new EraseTarget { Kind = EraseKind.Directory, Path = Path.Combine(folder, "inner"), Display = "inner" },
            new EraseTarget { Kind = EraseKind.File, Path = own, Display = own },
        ], 2, seen.Add);

        // The file and the folder are destroyed and the app's own file fails: 100000 + 2000 =
        // 102000 bytes.
        Assert.Equal(new ShredOutcome(2, 1, 102_000), outcome);
        Assert.Equal("shred", HistoryService.Snapshot().Last().Kind);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(Path.Combine(folder, "inner")));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        var left = File.ReadAllBytes(link);
        Assert.Equal(100_000, left.Length);
        // Fewer than 1000 of the 100000 bytes are still 'A', which shows the data was overwritten
        // before the name was deleted.
        Assert.True(left.Count(b => b == (byte)'A') < 1000);
        Assert.True(File.Exists(own));
        // Three progress reports come back, with Done at 0, 1 and 2.
        Assert.Equal([0, 1, 2], seen.Select(progress => progress.Done));
    }

    [Fact]
    public void ShredOfAMissingPathFailsAndOfNothingDoesNothing()
    {
        var missing = Path.Combine(Home, "gone.txt");
        // A file that is missing counts as one failure and 0 bytes, and an empty list gives all
        // zeros.
        Assert.Equal(new ShredOutcome(0, 1, 0),
            ShredderService.Destroy([new EraseTarget { Kind = EraseKind.File, Path = missing, Display = missing }], 1));
        Assert.Equal(new ShredOutcome(0, 0, 0), ShredderService.Destroy([], 3));
    }

    [Fact]
    public void TheShredderPageTakesOffTheRowsOfWhatWentAndKeepsTheRowOfAFileInUse()
    {
        var folder = NewFolder("shred-page");
        var gone = Path.Combine(folder, "gone.txt");
        var held = Path.Combine(folder, "held.txt");
        Write(gone, 10);
        Write(held, 10);
        using var thread = new ThisThread();
        using var page = new ShredderPage();
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // AddPath is private, so it is called through reflection once for each file.
        foreach (var path in new[] { gone, held }) typeof(ShredderPage).GetMethod("AddPath", flags)!.Invoke(page, [path]);
        // The confirmation is modal: the word is typed into it from its own message loop.
        using var typist = new System.Windows.Forms.Timer { Interval = 50 };
        typist.Tick += (_, _) =>
        {
            // ToList copies the open forms first, because confirming can close the dialog and
            // change Application.OpenForms while it is being walked.
            foreach (var dialog in Application.OpenForms.OfType<ConfirmDestroyDialog>().ToList())
            {
                var word = (InputBox)typeof(ConfirmDestroyDialog).GetField("_word", flags)!.GetValue(dialog)!;
                // The expected word is copied from the dialog's own field, so the test does not
                // depend on what that word is.
                word.Value = (string)typeof(ConfirmDestroyDialog).GetField("_expected", flags)!.GetValue(dialog)!;
                typeof(ConfirmDestroyDialog).GetMethod("Confirm", flags)!.Invoke(dialog, null);
            }
        };
        typist.Start();

        // This is the page's own list, so its Count shows when the page takes rows off.
        var rows = (List<EraseRow>)typeof(ShredderPage).GetField("_rows", flags)!.GetValue(page)!;
        // FileShare.None keeps held.txt open, so its deletion fails and its row is expected to
        // stay.
        using (File.Open(held, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // The rows are taken off once the shred is done, before its summary is shown.
            typeof(ShredderPage).GetMethod("DestroySelectedAsync", flags)!.Invoke(page, null);
            // Pumps messages for up to 500 rounds of 10 ms, about five seconds, and stops early
            // once a row has gone.
            for (var i = 0; i < 500 && rows.Count == 2; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        Assert.False(File.Exists(gone));
        Assert.Equal([held], rows.Select(row => row.Target.Path));
    }

    [Fact]
    public void SearchFindsWhatANameLeftBehindAndRefusesBroadNames()
    {
        // A random term with a fixed prefix, so the search can only match what this test creates.
        var term = "zqx" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Write(Path.Combine(local, term + "-app", "data.bin"), 700);
        Write(Path.Combine(local, "Other", term + ".log"), 30);
        // The empty using block creates the key and closes its handle at once.
        using (Registry.CurrentUser.CreateSubKey(@"Software\" + term)) { }

        var found = EraseSearchService.Search(term, CancellationToken.None);

        // Mono keeps the registry in folders under the home, which a search also walks; only what the test made is checked.
        Assert.Equal(700, found.Single(target => target.Path == Path.Combine(local, term + "-app")).SizeBytes);
        Assert.Equal(EraseKind.File, found.Single(target => target.Path == Path.Combine(local, "Other", term + ".log")).Kind);
        // The registry key is expected to be the last result, after the file hits.
        var key = found.Last();
        Assert.Equal((EraseKind.RegistryKey, @"HKEY_CURRENT_USER\Software\" + term), (key.Kind, key.Path));
        // Destroying a registry key counts one done and adds no bytes.
        Assert.Equal(new ShredOutcome(1, 0, 0), ShredderService.Destroy([key], 1));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\" + term));
        // Broad words and wildcard patterns are refused as search terms.
        Assert.False(ProtectedPaths.IsTermSafe("system"));
        Assert.False(ProtectedPaths.IsTermSafe("*.dll"));
    }

    [Fact]
    public void TheBoardShowsTheAmbientOutsideItsCardsOnlyWhileTheSettingIsOnAndOnShow()
    {
        using var thread = new ThisThread();
        using var form = new Form { ClientSize = new Size(1000, 800) };
        var page = new CleanerPage { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        form.Show();
        Application.DoEvents();
        // A Control, as Ambient keys its loop: a (CleanerBoard, string) key would be another tuple type.
        Control board = page.Controls.OfType<RowList>().Single().Controls.OfType<CleanerBoard>().Single();
        Bitmap Shot(bool on)
        {
            // The setting is changed before each drawing, so each bitmap shows the board with the
            // setting in that state.
            SettingsService.Current.AmbientBackground = on;
            var shot = new Bitmap(board.Width, board.Height);
            board.DrawToBitmap(shot, new Rectangle(Point.Empty, board.Size));
            return shot;
        }
        using var off = Shot(false);
        using var on = Shot(true);
        // The setting is left on, so the ambient animation is running for the check further down.
        SettingsService.Current.AmbientBackground = true;

        // The solid areas are the two cards and the bubble; left of the bubble sits the mascot's face.
        var solid = ((IAmbientCanvas)board).SolidAreas().ToList();
        // The third solid area is the bubble, after the two cards.
        var bubble = solid[2];
        // The face is taken as the strip from the board's left edge to the bubble, at the bubble's
        // height.
        var face = new Rectangle(0, bubble.Top, bubble.Left, bubble.Height);
        // A sample point every 3 pixels in each direction keeps the pixel reads few.
        var points = (from x in Enumerable.Range(0, board.Width / 3) from y in Enumerable.Range(0, board.Height / 3)
                      select new Point(x * 3, y * 3)).ToList();
        var open = points.Where(p => !face.Contains(p) && !solid.Any(s => s.Contains(p))).ToList();
        // At least one open point has to change when the setting is on.
        Assert.Contains(open, p => on.GetPixel(p.X, p.Y) != off.GetPixel(p.X, p.Y));
        // With the setting off, every open point shows only the parent's background colour.
        Assert.All(open, p => Assert.Equal(board.Parent!.BackColor.ToArgb(), off.GetPixel(p.X, p.Y).ToArgb()));
        // The solid areas look the same with the setting on and off.
        Assert.All(points.Where(p => solid.Any(s => s.Contains(p))), p => Assert.Equal(off.GetPixel(p.X, p.Y), on.GetPixel(p.X, p.Y)));

        // Taken out of the window, as a section left behind is, the page keeps its own Visible flag; the drift stops.
        Assert.True(Animator.IsRunning((board, "ambient")));
        form.Controls.Remove(page);
        // Animate is given a condition to wait for: that the loop keyed by the board and "ambient"
        // has stopped.
        Animate(() => !Animator.IsRunning((board, "ambient")));
        Assert.False(Animator.IsRunning((board, "ambient")));
    }
}
