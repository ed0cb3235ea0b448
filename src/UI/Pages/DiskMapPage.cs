/*
 * Shows how much space each folder of the current directory uses, with drill-down navigation
 * across the fixed drives. The constructor builds the controls and the drive tabs; the first
 * activation picks a drive, and SelectDrive resets the back trail and calls Open. Open either
 * redraws from the per-folder cache or starts MeasureAsync, which lists the children, draws
 * placeholder rows and fills them as results arrive. ShowFinished then rebuilds the list sorted,
 * and UpdateBars rescales every bar. Each Open replaces _cts and cancels the old token, so
 * callbacks from an abandoned measurement stop touching _rows and the list.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

// Every folder of the current directory as a proportional bar. Click a folder
// to open it, and use Back to return.
// Sizing runs on a BACKGROUND thread (the real cost is walking the files) and
// posts each folder's result back onto the UI thread as it completes - the
// page never blocks and shows live progress.
internal sealed class DiskMapPage : PageBase
{
    private readonly FlowLayoutPanel _driveBar;
    private readonly Panel _pathBar;
    private readonly Label _pathLabel;
    private readonly SoftButton _backButton;
    private readonly SoftButton _openButton;
    private readonly CardPanel _driveCard;
    private readonly Label _driveText;
    private readonly ActivityBar _driveUsage;
    private readonly RowList _list;
    private readonly Label _status;
    private readonly ActivityBar _activity;
    private readonly SoftButton _rescanButton;
    /// <summary>
    /// Token source for the measurement now running; Open cancels it and creates a new one, and
    /// every background callback checks its own token before touching the page.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Makes OnActivated pick the starting drive only on the first activation, so coming back to
    /// the page keeps the folder the user was in.
    /// </summary>
    private bool _activated;

    /// <summary>
    /// Builds a Text from both strings and returns its Value, so each caption gets one of the two
    /// variants.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    // Folders already measured, keyed by path. Going back to a previous level
    // re-uses them instead of re-walking.
    private readonly Dictionary<string, List<FolderUsage>> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders visited before the current one, newest on top; only a drill-down (remember: true)
    /// pushes, and only GoBack pops.
    /// </summary>
    private readonly Stack<string> _trail = new();
    /// <summary>
    /// Rows shown now, in display order; the measuring callback looks rows up here and UpdateBars
    /// writes into them.
    /// </summary>
    private readonly List<FolderRow> _rows = new();
    /// <summary>
    /// Empty until the first Open, and Open checks its length so this empty start is never pushed
    /// onto the trail.
    /// </summary>
    private string _current = string.Empty;

    internal DiskMapPage()
        : base(L("Disk map", "Mapa do disco"),
               L("See which folders take the space. Click a folder to open it. Nothing is changed or deleted here.",
                   "Veja quais pastas ocupam o espaço. Clique numa pasta pra entrar. Aqui nada é alterado nem apagado."))
    {
        // Docked controls added later sit nearer the edge: the list goes in
        // first and the header last, so the drive tabs, the usage card and the
        // path bar stack between the header and the rows.
        _driveBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Theme.Background,
            Padding = new Padding(0, 4, 0, 10),
            WrapContents = false
        };
        RestFooterLow();
        _driveCard = new CardPanel { Dock = DockStyle.Top, Height = 64 };
        _driveText = new Label
        {
            Font = Theme.FontHeading, ForeColor = Theme.Text, AutoSize = false,
            Location = new Point(16, 12), Height = 22,
            AutoEllipsis = true
        };
        _driveUsage = new ActivityBar
        {
            Location = new Point(16, 42),
            Height = 8,
            BackColor = Theme.Surface
        };
        _driveCard.Controls.Add(_driveText);
        _driveCard.Controls.Add(_driveUsage);
        _driveCard.Resize += (_, _) =>
        {
            // Leaves a 16 px margin on each side to match the x of 16, with a floor of 60; a 500
            // px card gives 468.
            _driveText.Width = Math.Max(_driveCard.Width - 32, 60);
            _driveUsage.Width = Math.Max(_driveCard.Width - 32, 60);
        };

        _pathBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.Background };
        _backButton = Theme.CreateSecondaryButton(L("Back", "Voltar"));
        _backButton.Glyph = "\uE72B";
        _backButton.Width = 100; _backButton.Height = 32;
        _backButton.Location = new Point(0, 10);
        _backButton.Enabled = false;
        _backButton.Click += (_, _) => GoBack();
        _pathLabel = new Label
        {
            Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = false,
            Location = new Point(112, 16), Height = 22,
            AutoEllipsis = true
        };
        _openButton = Theme.CreateSecondaryButton(L("Open in Explorer", "Abrir no Explorer"));
        _openButton.Glyph = "\uE8DA";
        _openButton.Width = 170; _openButton.Height = 32;
        _openButton.Click += (_, _) => OpenInExplorer(_current);
        _pathBar.Controls.Add(_backButton);
        _pathBar.Controls.Add(_pathLabel);
        _pathBar.Controls.Add(_openButton);
        _pathBar.Resize += (_, _) =>
        {
            // Keeps the open button on the right edge, and the path label fills the gap from x 112
            // to 12 px before it; with an 800 px bar the button starts at 630 and the label is 506
            // wide.
            _openButton.Location = new Point(_pathBar.Width - _openButton.Width, 10);
            _pathLabel.Width = Math.Max(_openButton.Left - _pathLabel.Left - 12, 60);
        };

        _list = new RowList();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Background };
        _activity = new ActivityBar { Dock = DockStyle.Top, Height = 3 };
        _status = new Label
        {
            Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = false,
            Location = new Point(2, 22), Height = 20, AutoEllipsis = true
        };
        _rescanButton = Theme.CreateSecondaryButton(L("Measure again", "Medir de novo"));
        _rescanButton.Glyph = "\uE72C";
        _rescanButton.Width = 170;
        _rescanButton.Click += (_, _) =>
        {
            // Removing the cached entry makes Open miss the cache and measure again, and remember:
            // false keeps the same folder from being pushed onto the trail.
            _cache.Remove(_current);
            Open(_current, remember: false);
        };
        footer.Controls.Add(_status);
        footer.Controls.Add(_rescanButton);
        footer.Controls.Add(_activity);
        footer.Resize += (_, _) =>
        {
            _rescanButton.Location = new Point(footer.Width - _rescanButton.Width, 13);
            // The status text takes the width left of the rescan button, minus a 12 px gap and
            // never below 80.
            _status.Width = Math.Max(_rescanButton.Left - 12, 80);
        };

        Controls.Add(_list);
        Controls.Add(_pathBar);
        Controls.Add(_driveCard);
        Controls.Add(_driveBar);
        Controls.Add(footer);
        Controls.Add(Header);
        BuildDriveBar();
    }

    internal override void OnActivated()
    {
        if (_activated) return;
        _activated = true;
        // Starts on the drive that holds the system directory, or C:\ when the root cannot be
        // read; Mono has no system directory, and there it is the root, /.
        var root = Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } system ? system : "/") ?? @"C:\";
        SelectDrive(root);
    }

    /// <summary>
    /// Only fixed drives that are ready are listed, so the size properties read in SelectDrive have
    /// media behind them.
    /// </summary>
    private static IEnumerable<DriveInfo> FixedDrives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);

    private void BuildDriveBar()
    {
        _driveBar.Controls.Clear();
        foreach (var drive in FixedDrives())
        {
            // The tab shows the name without its trailing backslash ("C:\" shows "C:"), while Tag
            // keeps the full name that SelectDrive compares with root.
            var tab = new TabButton(drive.Name.TrimEnd('\\'), false) { Tag = drive.Name };
            tab.Click += (_, _) => SelectDrive(drive.Name);
            _driveBar.Controls.Add(tab);
        }
    }

    private void SelectDrive(string root)
    {
        foreach (var tab in _driveBar.Controls.OfType<TabButton>())
        {
            // Highlights the tab whose full name matches root, ignoring case; a root with no
            // matching tab leaves all of them inactive.
            tab.Active = string.Equals((string)tab.Tag, root, StringComparison.OrdinalIgnoreCase);
        }
        try
        {
            var info = new DriveInfo(root);
            // A 500 GB drive with 125 GB free gives 375 GB used and a bar value of 0.75; a zero
            // total gives 0 instead of dividing by zero.
            var used = info.TotalSize - info.TotalFreeSpace;
            _driveText.Text = L(
                $"{info.Name.TrimEnd('\\')}  ·  {SystemInfo.FormatBytes(info.TotalFreeSpace)} free of {SystemInfo.FormatBytes(info.TotalSize)}",
                $"{info.Name.TrimEnd('\\')}  ·  {SystemInfo.FormatBytes(info.TotalFreeSpace)} livres de {SystemInfo.FormatBytes(info.TotalSize)}");
            _driveUsage.Value = 0;
            _driveUsage.Value = info.TotalSize > 0 ? (double)used / info.TotalSize : 0;
        }
        catch (Exception ex)
        {
            // On failure the card keeps its earlier text, and the folder listing below still
            // opens.
            Logger.Warn("DiskMapPage.SelectDrive(" + root + "): " + ex.Message);
        }
        // A new drive is a fresh tree: nothing to go back to.
        _trail.Clear();
        Open(root, remember: false);
    }

    private void Open(string folder, bool remember)
    {
        // Only a drill-down with a folder already shown records where to come back to.
        if (remember && _current.Length > 0) _trail.Push(_current);
        _current = folder;
        _backButton.Enabled = _trail.Count > 0;
        _pathLabel.Text = folder;
        // The older measurement is cancelled before the cache check, so even a cached hit cannot
        // be overwritten by late results from the folder left behind.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        if (_cache.TryGetValue(folder, out var cached))
        {
            ShowFinished(cached, animate: true);
            return;
        }
        // Not awaited here; MeasureAsync checks the token itself after each await.
        _ = MeasureAsync(folder, _cts.Token);
    }

    private void GoBack()
    {
        if (_trail.Count == 0) return;
        Open(_trail.Pop(), remember: false);
    }

    private static void OpenInExplorer(string path)
    {
        if (path.Length == 0 || !Directory.Exists(path)) return;
        // The path is quoted so a folder name with spaces reaches Explorer as one argument.
        CommandRunner.Run("explorer.exe", "\"" + path + "\"", timeoutMilliseconds: 60_000);
    }

    private async Task MeasureAsync(string folder, CancellationToken token)
    {
        // The token only stops Task.Run from starting; a listing already running finishes, and the
        // check below discards it.
        var children = await Task.Run(() => DiskUsageService.ListChildren(folder), token);
        if (token.IsCancellationRequested || IsDisposed) return;

        // Placeholder rows replace the old listing, and each shows "measuring…" until its result
        // arrives.
        _rows.Clear();
        _list.Controls.Clear();
        var cards = new List<Control>();
        foreach (var child in children)
        {
            var row = CreateRow(child, Path.GetFileName(child), isFiles: false);
            _rows.Add(row);
            cards.Add(row.Card);
        }
        // The loose files of the folder itself, shown as their own row so the
        // parent's own byte count is never hidden.
        var filesRow = CreateRow(folder, L("Files directly in this folder", "Arquivos soltos nesta pasta"),
            isFiles: true);
        _rows.Add(filesRow);
        cards.Add(filesRow.Card);
        _list.AddCascade(cards, perRowMs: 25);
        foreach (var row in _rows) row.Bar.Start();

        _activity.Value = 0;
        MascotAnimator.SetExcited(true);

        // One more than the child count for the loose-files row; 9 subfolders give a total of 10
        // and a status like "Measuring… 3 of 10".
        var total = children.Count + 1;
        var done = 0;
        var results = new List<FolderUsage>();
        try
        {
            await Task.Run(() => DiskUsageService.Measure(folder, children, usage =>
            {
                // Checked on the worker thread so that nothing is posted to a disposed page or for
                // a cancelled folder.
                if (IsDisposed || token.IsCancellationRequested) return;
                _ = BeginInvoke(() =>
                {
                    // Checked again on the UI thread, since the folder may change between posting
                    // and running.
                    if (token.IsCancellationRequested) return;
                    // results and done are only changed inside BeginInvoke, on the UI thread, so
                    // they need no lock.
                    results.Add(usage);
                    done++;
                    _activity.Value = (double)done / total;
                    _status.Text = L($"Measuring… {done} of {total}", $"Medindo… {done} de {total}");
                    // A result goes to the row with the same path that has no usage yet, and the
                    // files-bucket flag must match whether the row is the loose-files row; a
                    // repeated result cannot fill a row twice.
                    var row = _rows.FirstOrDefault(r =>
                        string.Equals(r.Path, usage.Path, StringComparison.OrdinalIgnoreCase) &&
                        r.Usage is null && usage.IsFilesBucket == ReferenceEquals(r, filesRow));
                    // A result with no matching row still counts in the progress and in the
                    // results kept for the final list.
                    if (row is null) return;
                    row.Usage = usage;
                    row.Card.Flash(Theme.Accent);
                    // Every arrival can change the largest size, so all filled bars are rescaled
                    // at once, without a stagger.
                    UpdateBars();
                });
            }, token), token);
        }
        catch (OperationCanceledException) { return; }
        finally { MascotAnimator.SetExcited(false); }

        if (token.IsCancellationRequested || IsDisposed) return;
        // Small pause so the last bar reaches its value before the cascade.
        await Task.Delay(120);
        if (token.IsCancellationRequested || IsDisposed) return;
        // The cache gets its own copy of the list, and later visits to this folder redraw from it.
        _cache[folder] = results.ToList();
        ShowFinished(results, animate: true);
    }

    /// <summary>Final ordering: largest first; an empty loose-files row is dropped.</summary>
    private void ShowFinished(IReadOnlyList<FolderUsage> results, bool animate)
    {
        _activity.Stop();
        // A loose-files row with zero bytes is dropped, while empty subfolders stay; rows are then
        // sorted by size, largest first.
        var ordered = results.Where(r => r.Bytes > 0 || !r.IsFilesBucket).OrderByDescending(r => r.Bytes).ToList();
        _rows.Clear();
        _list.Controls.Clear();
        var cards = new List<Control>();
        foreach (var usage in ordered)
        {
            var row = CreateRow(usage.Path,
                usage.IsFilesBucket ? L("Files directly in this folder", "Arquivos soltos nesta pasta") : usage.Name,
                usage.IsFilesBucket);
            row.Usage = usage;
            _rows.Add(row);
            cards.Add(row.Card);
        }
        if (animate) _list.AddCascade(cards, perRowMs: 35);
        else
        {
            foreach (var card in cards) _list.Controls.Add(card);
        }
        UpdateBars(animate);
        // The total includes the loose files, but the folder count leaves that row out.
        var totalBytes = ordered.Sum(r => r.Bytes);
        var folderCount = ordered.Count(r => !r.IsFilesBucket);
        _status.Text = L($"{_current} — {SystemInfo.FormatBytes(totalBytes)} in {folderCount} folder(s)",
                           $"{_current} — {SystemInfo.FormatBytes(totalBytes)} em {folderCount} pasta(s)");
    }

    /// <summary>Recomputes every bar against the current biggest folder and,
    /// when asked, with a per-row stagger instead of a hard snap.</summary>
    private void UpdateBars(bool delayed = false)
    {
        // Both values are floored at 1 so the divisions below never divide by zero; rows of 40 GB,
        // 10 GB and 2 GB give bars of 1, 0.25 and 0.05 and shares of 76.9%, 19.2% and 3.8%.
        var max = Math.Max(_rows.Where(r => r.Usage is not null).Select(r => r.Usage!.Bytes)
            .DefaultIfEmpty(0).Max(), 1);
        var totalBytes = Math.Max(
            _rows.Where(r => r.Usage is not null).Sum(r => r.Usage!.Bytes), 1);
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // Rows still waiting for a result keep their "measuring…" text and are not rescaled.
            if (row.Usage is null) continue;
            row.Size.Text = SystemInfo.FormatBytes(row.Usage.Bytes);
            row.Share.Text = $"{row.Usage.Bytes * 100d / totalBytes:0.#}%";
            var value = (double)row.Usage.Bytes / max;
            if (delayed && Animator.Enabled)
            {
                // The stagger is 80 ms plus 35 ms per row, capped at the twelfth row: row 0 waits
                // 80 ms, row 3 waits 185 ms, and row 12 and later wait 500 ms.
                Animator.Delay((row.Bar, "grow"), 80 + Math.Min(i, 12) * 35, () => row.Bar.Value = value, row.Bar);
            }
            else
            {
                row.Bar.Value = value;
            }
        }
    }

    private FolderRow CreateRow(string path, string name, bool isFiles)
    {
        // The loose-files row has no hover, hand cursor or click, since it is not a folder to
        // open.
        var card = new CardPanel { Height = 58, ListRow = true, Hoverable = !isFiles };
        if (!isFiles) card.Cursor = Cursors.Hand;
        var icon = new Label
        {
            Text = isFiles ? "\uE8A5" : "\uE8B7",
            Font = Theme.FontIcon,
            ForeColor = isFiles ? Theme.TextMuted : Theme.Accent,
            AutoSize = true,
            Location = new Point(14, 16)
        };
        var title = new Label
        {
            Text = name, Font = Theme.FontHeading, ForeColor = Theme.Text, AutoSize = false,
            Location = new Point(48, 9), Height = 22, AutoEllipsis = true
        };
        var size = new Label
        {
            Text = L("measuring…", "medindo…"), Font = Theme.FontHeading, ForeColor = Theme.Text,
            AutoSize = false, Width = 110, Height = 22,
            TextAlign = ContentAlignment.MiddleRight
        };
        var share = new Label
        {
            Text = string.Empty, Font = Theme.FontSmall, ForeColor = Theme.TextMuted,
            AutoSize = false, Width = 56, Height = 20,
            TextAlign = ContentAlignment.MiddleRight
        };
        var bar = new ActivityBar
        {
            Location = new Point(48, 38), Height = 6,
            BackColor = Theme.Surface
        };
        card.Controls.Add(icon);
        card.Controls.Add(title);
        card.Controls.Add(size);
        card.Controls.Add(share);
        card.Controls.Add(bar);
        // Lays out from the right: on a 600 px card share starts at 530, size at 414, the title is
        // 358 wide and the bar 536.
        card.Resize += (_, _) =>
        {
            share.Location = new Point(card.Width - share.Width - 14, 10);
            size.Location = new Point(share.Left - size.Width - 6, 9);
            title.Width = Math.Max(size.Left - title.Left - 8, 60);
            bar.Width = Math.Max(card.Width - bar.Left - 16, 40);
        };
        if (!isFiles)
        {
            // The row is a drill-down: clicking anywhere inside it opens the
            // folder. Every child has to forward, otherwise only the card's
            // own padding area would respond.
            card.Click += (_, _) => Open(path, remember: true);
            // Covers the icon, title, size, share and bar, the children added above.
            foreach (Control child in card.Controls)
            {
                child.Cursor = Cursors.Hand;
                child.Click += (_, _) => Open(path, remember: true);
            }
        }
        // Usage stays null here; the measuring callback or ShowFinished fills it in.
        return new FolderRow { Card = card, Size = size, Share = share, Bar = bar, Path = path };
    }

    /// <summary>
    /// Holds the controls of one row that UpdateBars writes to, the path used for matching results
    /// and for opening the folder, and the usage once known.
    /// </summary>
    private sealed class FolderRow
    {
        internal required CardPanel Card { get; init; }
        internal required Label Size { get; init; }
        internal required Label Share { get; init; }
        internal required ActivityBar Bar { get; init; }
        internal required string Path { get; init; }
        internal FolderUsage? Usage { get; set; }
    }

}
