/*
 * Builds a page that gathers files, folders or search hits into one checkable row list and hands
 * the checked ones to ShredderService.Destroy with a chosen pass count. Files mode collects paths
 * from dialogs or drag and drop, and those rows start checked. Search mode runs EraseSearchService
 * on a worker thread and lists its results unchecked. Picked and dropped paths pass
 * ProtectedPaths.IsPathAllowed before they become rows, and search terms must pass
 * ProtectedPaths.IsTermSafe. Shredding waits for ConfirmDestroyDialog, runs off the UI thread with
 * progress marshalled back, then flashes the finished rows and removes them on staggered delays.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;
using AldaLor.UI.Dialogs;

namespace AldaLor.UI.Pages;

/// <summary>
/// Destroys what you point it at, overwriting it before deleting. Two ways to find things:
/// drop files/folders, or type part of a name and let it search the usual places for you.
/// Search results start unchecked, and everything goes through a second confirmation first.
/// </summary>
internal sealed class ShredderPage : PageBase
{
    /// <summary>
    /// Holds the two tab buttons. It is emptied and refilled on every mode switch so each TabButton
    /// is recreated with the selected state that matches _mode.
    /// </summary>
    private readonly FlowLayoutPanel _modeBar;
    private readonly Panel _filesToolbar;
    private readonly Panel _searchToolbar;
    /// <summary>
    /// The visible side of the row model: every add or clear of _rows is paired with the same
    /// change here. Destroying is the exception, since rows leave _rows at once but leave this list
    /// only after their fade delay.
    /// </summary>
    private readonly RowList _list;
    private readonly Label _statusLabel;
    private readonly SoftButton _destroyButton;
    private readonly Button _selectAllButton;
    private readonly DropDown _passes;

    private readonly List<EraseRow> _rows = new();
    /// <summary>
    /// Decides which toolbar is shown and whether drops are accepted. It also decides whether
    /// UpdateStatus rewrites the status label when nothing is checked.
    /// </summary>
    private Mode _mode = Mode.Files;
    /// <summary>
    /// Replaced on every search. The previous source is cancelled first, so an older search still
    /// running ends in an OperationCanceledException that SearchAsync swallows.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// True while a search or a shred runs. UpdateDestroyButton reads it, so checkbox changes
    /// during that time cannot re-enable the destroy button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Assigned inside BuildSearchToolbar, which the constructor calls, so the null-forgiving
    /// _searchBox accessor holds once construction finishes.
    /// </summary>
    private TextBox? _searchBoxRef;

    internal ShredderPage()
        : base(Localization.T("shredder.title"), Localization.T("shredder.subtitle"))
    {
        RestFooterLow();

        // Drop target for the whole page.
        AllowDrop = true;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;

        // Warning band.
        var warnCard = new CardPanel { Dock = DockStyle.Top, Height = 44, Margin = new Padding(0) };
        warnCard.Controls.Add(new Label
        {
            Text = "  " + Localization.T("shredder.warning"),
            Font = Theme.FontSmall,
            ForeColor = Theme.Warning,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0),
        });

        // Mode switch.
        _modeBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = Theme.Background,
            Padding = new Padding(0, 10, 0, 6),
            WrapContents = false,
        };

        // File mode toolbar.
        _filesToolbar = BuildFilesToolbar();

        // Search mode toolbar.
        _searchToolbar = BuildSearchToolbar();

        _passes = new DropDown(120);
        _passes.AddRange(["1 ×", "3 ×", "7 ×"]);
        // Index 1 is "3 ×". DestroySelectedAsync turns the index back into a count with a switch,
        // so these labels and that switch must stay in the same order.
        _passes.SelectedIndex = 1;

        // List.
        _list = new RowList();

        // Footer.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = FooterHeight, BackColor = Theme.Background };

        _selectAllButton = Theme.CreateSecondaryButton(Localization.T("shredder.selectAll"));
        _selectAllButton.Width = 130;
        _selectAllButton.Location = new Point(0, 9);
        _selectAllButton.Click += (_, _) => ToggleSelectAll();

        _statusLabel = new Label
        {
            Text = string.Empty,
            Font = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(142, 18),
        };

        _destroyButton = Theme.CreateDangerButton(Localization.T("shredder.shredNow"));
        _destroyButton.Width = 200;
        _destroyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _destroyButton.Enabled = false;
        _destroyButton.Click += async (_, _) => await DestroySelectedAsync();

        var passesLabel = new Label
        {
            Text = Localization.T("shredder.passes"),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        _passes.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        footer.Controls.Add(_selectAllButton);
        footer.Controls.Add(_statusLabel);
        footer.Controls.Add(_destroyButton);
        footer.Controls.Add(_passes);
        footer.Controls.Add(passesLabel);
        // Lays the right-anchored controls out from the right edge. Example: with a footer 800
        // wide, the 200-wide destroy button sits at x=600, the 120-wide dropdown at x=464, and the
        // label ends 8 px left of that.
        footer.Resize += (_, _) =>
        {
            _destroyButton.Location = new Point(footer.Width - _destroyButton.Width, 9);
            _passes.Location = new Point(_destroyButton.Left - _passes.Width - 16, 12);
            passesLabel.Location = new Point(_passes.Left - passesLabel.Width - 8, 17);
        };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        body.Controls.Add(_list);
        body.Controls.Add(_filesToolbar);
        body.Controls.Add(_searchToolbar);

        // Docked controls later in the collection claim their edge first. Header, added last,
        // therefore takes the top, followed by the warning band and the mode bar, the footer takes
        // the bottom, and the fill body gets what remains.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(_modeBar);
        Controls.Add(warnCard);

        Controls.Add(Header);
        // Runs only after every field is assigned, because ApplyMode touches both toolbars and the
        // select-all button.
        BuildModeBar();
        ApplyMode();
    }

    // ---- Mode plumbing -------------------------------------------------------

    private Panel BuildFilesToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Background };

        var addFiles = Theme.CreateSecondaryButton(Localization.T("shredder.addFiles"));
        addFiles.Glyph = "\uE710";
        addFiles.Width = 150;
        addFiles.Location = new Point(0, 6);
        addFiles.Click += (_, _) => PickFiles();

        var addFolder = Theme.CreateSecondaryButton(Localization.T("shredder.addFolder"));
        addFolder.Glyph = "\uE8F4";
        addFolder.Width = 160;
        addFolder.Location = new Point(158, 6);
        addFolder.Click += (_, _) => PickFolder();

        var clear = Theme.CreateSecondaryButton(Localization.T("shredder.clearList"));
        clear.Width = 110;
        clear.Location = new Point(326, 6);
        // Empties both the model and the list controls, then recounts. With no rows checked, this
        // also disables the destroy button.
        clear.Click += (_, _) =>
        {
            _rows.Clear();
            _list.Controls.Clear();
            UpdateStatus();
        };

        var hint = new Label
        {
            Text = Localization.T("shredder.dropHint"),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(448, 18),
        };

        bar.Controls.Add(addFiles);
        bar.Controls.Add(addFolder);
        bar.Controls.Add(clear);
        bar.Controls.Add(hint);
        return bar;
    }

    private Panel BuildSearchToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Background };

        var box = new InputBox(Localization.T("shredder.searchPlaceholder"), "\uE721", false)
        {
            Width = 300,
            Location = new Point(0, 6),
        };

        TextBox searchField = box.Field;
        _searchBoxRef = searchField;

        var search = Theme.CreateSecondaryButton(Localization.T("shredder.search"));
        search.Glyph = "\uE721";
        search.Width = 160;
        search.Location = new Point(310, 6);
        search.Click += async (_, _) => await SearchAsync();

        // Enter starts the same search as the button. SuppressKeyPress keeps the key from reaching
        // the text box.
        searchField.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            e.SuppressKeyPress = true;
            await SearchAsync();
        };

        var note = new Label
        {
            Text = Localization.T("shredder.protectedNote"),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(482, 18),
        };

        bar.Controls.Add(box);
        bar.Controls.Add(search);
        bar.Controls.Add(note);
        return bar;
    }

    private TextBox _searchBox => _searchBoxRef!;

    private void BuildModeBar()
    {
        _modeBar.Controls.Clear();
        _modeBar.Controls.Add(CreateModeButton(Localization.T("shredder.tabFiles"), Mode.Files));
        _modeBar.Controls.Add(CreateModeButton(Localization.T("shredder.tabSearch"), Mode.Search));
    }

    private TabButton CreateModeButton(string text, Mode mode)
    {
        // The handler captures its own mode. Clicking the tab that is already active returns early
        // so its rows are not wiped. A real switch discards the other mode's rows, then rebuilds
        // the buttons so the highlight follows _mode.
        var button = new TabButton(text, _mode == mode);
        button.Click += (_, _) =>
        {
            if (_mode == mode)
            {
                return;
            }
            _mode = mode;
            _rows.Clear();
            _list.Controls.Clear();
            BuildModeBar();
            ApplyMode();
            UpdateStatus();
        };
        return button;
    }

    private void ApplyMode()
    {
        _filesToolbar.Visible = _mode == Mode.Files;
        _searchToolbar.Visible = _mode == Mode.Search;
        // Select-all stays visible in both modes.
        _selectAllButton.Visible = true;
    }

    // ---- Adding content ------------------------------------------------------

    private void PickFiles()
    {
        using var dialog = new OpenFileDialog { Title = Localization.T("shredder.addFiles"), Multiselect = true };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (string path in dialog.FileNames)
        {
            AddPath(path);
        }
        UpdateStatus();
    }

    private void PickFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = Localization.T("shredder.addFolder") };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        AddPath(dialog.SelectedPath);
        UpdateStatus();
    }

    private void AddPath(string path)
    {
        // The duplicate check compares the whole string ignoring case. So "C:\a" and "c:\A" count
        // as one path, but spellings that differ in other ways, such as a trailing separator, do
        // not.
        if (_rows.Any(r => string.Equals(r.Target.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        EraseTarget? target = BuildTargetFromPath(path);
        if (target is null)
        {
            // Not awaited, so one refused path does not hold up the rest of a multi-file drop or
            // pick. A null target covers both a refused path and one that is neither a directory
            // nor a file, and both get this same warning.
            _ = WarnAsync(
                new Text("That one is protected", "Esse é protegido").Value,
                Localization.T("shredder.protectedNote"));
            return;
        }

        AddRow(target, initiallyChecked: true);
    }

    /// <summary>
    /// The ProtectedPaths check runs before any disk access, and directories are tested before
    /// files. A file whose length cannot be read keeps size zero, so it adds nothing to byte totals
    /// but can still be shredded.
    /// </summary>
    private static EraseTarget? BuildTargetFromPath(string path)
    {
        if (!ProtectedPaths.IsPathAllowed(path))
        {
            return null;
        }

        if (Directory.Exists(path))
        {
            return new EraseTarget
            {
                Kind = EraseKind.Directory,
                Path = path,
                Display = path,
                SizeBytes = ShredderService.DirectorySize(path),
            };
        }
        if (File.Exists(path))
        {
            long size = 0;
            try
            {
                size = new FileInfo(path).Length;
            }
            catch
            {
                // Left at zero.
            }

            return new EraseTarget
            {
                Kind = EraseKind.File,
                Path = path,
                Display = path,
                SizeBytes = size,
            };
        }
        return null;
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Outside Files mode the effect stays at its default, so the drag shows no drop.
        if (_mode == Mode.Files && e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            e.Effect = DragDropEffects.Copy;
        }
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (_mode != Mode.Files)
        {
            return;
        }
        // Returns quietly when the drag carries no file list or the data is not a string array.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        foreach (string path in paths)
        {
            AddPath(path);
        }
        UpdateStatus();
    }

    // ---- Search --------------------------------------------------------------

    private async Task SearchAsync()
    {
        string term = _searchBox.Text.Trim();
        // The length counts after trimming: "ab  " becomes "ab", length 2, and is refused.
        if (term.Length < 3)
        {
            await TellAsync(
                new Text("Type a little more", "Escreva um pouco mais").Value,
                Localization.T("shredder.termTooShort"));
            return;
        }
        if (!ProtectedPaths.IsTermSafe(term))
        {
            await WarnAsync(
                new Text("That name is too broad", "Esse nome pega coisa demais").Value,
                string.Format(Localization.T("shredder.termBlocked"), term));
            return;
        }

        // Cancels any running search before starting a new one, and the token goes to both
        // Task.Run and Search.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        SetBusy(true);
        _statusLabel.Text = Localization.T("shredder.searching");
        _statusLabel.ForeColor = Theme.TextMuted;
        // Old rows are cleared before the search starts, so a cancelled or empty search leaves the
        // list empty rather than stale.
        _rows.Clear();
        _list.Controls.Clear();

        try
        {
            IReadOnlyList<EraseTarget> results = await Task.Run(
                () => EraseSearchService.Search(term, token), token);

            // Suspends layout so many results are added in one layout pass instead of one per row.
            _list.SuspendLayout();
            foreach (EraseTarget target in results)
            {
                AddRow(target, initiallyChecked: false);
            }
            _list.ResumeLayout();

            if (results.Count == 0)
            {
                _statusLabel.Text = string.Format(Localization.T("shredder.noResults"), term);
                _statusLabel.ForeColor = Theme.TextMuted;
                return;
            }

            // Registry-key rows are left out of byte totals here, in UpdateStatus and in the
            // confirm dialog.
            long bytes = results.Where(r => r.Kind != EraseKind.RegistryKey).Sum(r => r.SizeBytes);
            _statusLabel.Text = string.Format(
                Localization.T("shredder.searchResults"),
                results.Count,
                SystemInfo.FormatBytes(bytes));
            _statusLabel.ForeColor = Theme.Text;
        }
        catch (OperationCanceledException)
        {
            // A newer search replaced this one.
        }
        finally
        {
            SetBusy(false);
            UpdateDestroyButton();
        }
    }

    // ---- The list ------------------------------------------------------------

    private void AddRow(EraseTarget target, bool initiallyChecked)
    {
        var row = new EraseRow(target, initiallyChecked);
        // Every checkbox change recounts the selection and refreshes the destroy button.
        row.CheckedChanged += (_, _) => UpdateStatus();
        _rows.Add(row);
        _list.Controls.Add(row);
    }

    private void ToggleSelectAll()
    {
        // If any row is unchecked, every row gets checked; otherwise every row gets unchecked.
        // Example: 3 rows with 2 checked become all checked and the caption turns to "select
        // none". An empty list gives checkAll false and the caption "select all".
        bool checkAll = _rows.Any(r => !r.Checked);
        foreach (EraseRow row in _rows)
        {
            row.Checked = checkAll;
        }
        _selectAllButton.Text = Localization.T(checkAll ? "shredder.selectNone" : "shredder.selectAll");
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        List<EraseRow> checkedRows = _rows.Where(r => r.Checked).ToList();
        long bytes = checkedRows.Where(r => r.Target.Kind != EraseKind.RegistryKey).Sum(r => r.Target.SizeBytes);

        // In Search mode with nothing checked, the label is left alone so the search summary stays
        // readable. Files mode always rewrites it, muted when the count is zero.
        if (_mode == Mode.Files || checkedRows.Count > 0)
        {
            _statusLabel.Text = string.Format(
                Localization.T("shredder.selectedCount"),
                checkedRows.Count,
                SystemInfo.FormatBytes(bytes));
            _statusLabel.ForeColor = checkedRows.Count > 0 ? Theme.Text : Theme.TextMuted;
        }

        UpdateDestroyButton();
    }

    /// <summary>
    /// Used after a shred that reported failures, to tell which rows actually went. Any kind other
    /// than registry key or directory is checked as a file.
    /// </summary>
    private static bool TargetStillExists(EraseTarget target) => target.Kind switch
    {
        EraseKind.RegistryKey => RegistryHelper.SubKeyExists(target.Path),
        EraseKind.Directory => Directory.Exists(target.Path),
        _ => File.Exists(target.Path),
    };

    private void UpdateDestroyButton()
    {
        _destroyButton.Enabled = !_busy && _rows.Any(r => r.Checked);
    }

    // ---- Destroying ----------------------------------------------------------

    private async Task DestroySelectedAsync()
    {
        // Snapshots the checked rows before the dialog so the shredded set cannot change while the
        // confirmation is open.
        var selectedRows = _rows.Where(r => r.Checked).ToList();
        var targets = selectedRows.Select(r => r.Target).ToList();
        if (targets.Count == 0)
        {
            return;
        }

        long bytes = targets
            .Where(t => t.Kind != EraseKind.RegistryKey)
            .Sum(t => t.SizeBytes);
        using var dialog = new ConfirmDestroyDialog(targets.Count, SystemInfo.FormatBytes(bytes));
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        // Any index other than 0 or 2, including -1 when nothing is selected, gives 3 passes.
        int passes = _passes.SelectedIndex switch
        {
            0 => 1,
            2 => 7,
            _ => 3,
        };

        SetBusy(true);
        ShredOutcome outcome;
        try
        {
            // Destroy runs on the thread pool, and its progress callbacks come back through
            // ReportProgress, which marshals them to the UI thread.
            outcome = await Task.Run(
                () => ShredderService.Destroy(targets, passes, ReportProgress));
        }
        finally
        {
            // Clears busy even if Destroy throws.
            SetBusy(false);
        }

        // Pull out the done rows and let them fade away together.
        var destroyedRows = selectedRows.Where(r => outcome.Failed == 0 || !TargetStillExists(r.Target)).ToList();
        foreach (var row in destroyedRows)
        {
            _rows.Remove(row);
        }

        for (int i = 0; i < destroyedRows.Count; i++)
        {
            var row = destroyedRows[i];
            row.Flash(Theme.Danger);
            // Staggers removal: row i goes after 380 + min(i,15)*45 ms. Row 0 goes at 380 ms and
            // row 3 at 515 ms, and every row from index 15 on goes together at 1055 ms.
            Animator.Delay((row, "remove"), 380 + Math.Min(i, 15) * 45, () =>
            {
                _list.Controls.Remove(row);
                row.Dispose();
            }, this);
        }

        string summary = string.Format(
            Localization.T("shredder.doneBody"),
            outcome.Destroyed,
            SystemInfo.FormatBytes(outcome.BytesFreed));
        if (outcome.Failed > 0)
        {
            summary += string.Format(Localization.T("shredder.doneFailed"), outcome.Failed);
        }
        // Newlines become two spaces so the footer label stays on one line. The label uses the
        // success colour even when some targets failed.
        _statusLabel.Text = summary.Replace("\n", "  ");
        _statusLabel.ForeColor = Theme.Success;

        var lines = new List<PopupLine>
        {
            new(PopupLineKind.Text,
                string.Format(Localization.T("shredder.doneBody"), outcome.Destroyed, SystemInfo.FormatBytes(outcome.BytesFreed))),
            new(PopupLineKind.Note,
                new Text("It is written in History. There is no way to bring it back.",
                    "Ficou anotado no Histórico. Não tem como trazer de volta.").Value),
        };
        if (outcome.Failed > 0)
        {
            // Index 1 puts the failure warning between the summary line and the closing note.
            lines.Insert(1, new PopupLine(PopupLineKind.Warning,
                string.Format(Localization.T("shredder.doneFailed"), outcome.Failed).Trim()));
        }

        await TellAsync(Localization.T("shredder.doneTitle"), lines, 460);

        // The page can be disposed while the popup is open, and then nothing more is touched.
        if (IsDisposed)
        {
            return;
        }
        // Recounts from the remaining rows. In Files mode this replaces the summary just shown,
        // and in Search mode it does so only if checked rows remain.
        UpdateStatus();
    }

    private void ReportProgress(ShredProgress progress)
    {
        // Checked before BeginInvoke so no call is posted to a disposed control.
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ReportProgress(progress)));
            return;
        }

        // Names longer than 60 characters show "…" plus their last 57 characters, 58 in all.
        // Example: an 80-character path loses its first 23 characters.
        string shown = progress.CurrentDisplay.Length > 60
            ? "…" + progress.CurrentDisplay[^57..]
            : progress.CurrentDisplay;
        _statusLabel.Text = string.Format(Localization.T("shredder.working"), $"{progress.Done}/{progress.Total}  {shown}");
        _statusLabel.ForeColor = Theme.Warning;
    }

    // ---- Busy state ----------------------------------------------------------

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Same rule as UpdateDestroyButton, applied here because _busy has just changed. The
        // button's Busy state and the AppStarting cursor mark the running work.
        _destroyButton.Enabled = !busy && _rows.Any(r => r.Checked);
        _destroyButton.Busy = busy;
        _selectAllButton.Enabled = !busy;
        Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        MascotAnimator.SetExcited(busy);
    }

    private enum Mode
    {
        Files,
        Search,
    }
}
