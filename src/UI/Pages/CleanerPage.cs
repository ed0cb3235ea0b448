using System.Drawing;
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;
using static AldaLor.UI.Theme;

namespace AldaLor.UI.Pages;

/// <summary>
/// The cleaner: every pile of junk is a line on a board. The disk is read off the
/// UI thread, the ticked piles are removed after a confirmation, and the result is
/// reported as the space regained.
/// </summary>
internal sealed class CleanerPage : PageBase
{
    private readonly RowList _list;
    private readonly CleanerBoard _board;

    /// <summary>
    /// The explanation card over the board. Created on first use: it stays a child
    /// after that and is shown and hidden as needed.
    /// </summary>
    private InfoPopup? _popup;

    /// <summary>A disk scan or a clean is running over the board.</summary>
    private bool _looking;
    private bool _cleaning;

    /// <summary>When what the board shows was read off the disk.</summary>
    private DateTime _lookedAt;

    /// <summary>
    /// A reading younger than this is reused when the page is shown again, so switching pages back
    /// and forth does not rescan the disk every time.
    /// </summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(45);

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal CleanerPage()
        : base(Localization.T("cleaner.title"), Localization.T("cleaner.subtitle"))
    {
        // One line per cleaner target, in the order of CleanerService.Targets; each line's Id is
        // how scan results, cleaning and marks find it again later.
        _board = new CleanerBoard(CleanerService.Targets.Select(target => new CleanLine(
            target.Id,
            target.Title.Value,
            target.Description.Value,
            CleanerService.CheckedByDefault(target),
            target.MayHoldYours)));
        _board.CleanClicked += (_, _) => AskClean();
        _board.AgainClicked += (_, _) => _ = LookAsync();

        _list = new RowList { Padding = new Padding(0, 0, 20, 8) };
        _list.Controls.Add(_board);
        Controls.Add(_list);
        Controls.Add(Header);

        Resize += (_, _) => PlacePopup();
    }

    /// <summary>When embedded, the host supplies the heading.</summary>
    protected override void OnEmbedded()
    {
        Header.Visible = false;
        Padding = new Padding(24, 20, 24, 20);
    }

    /// <summary>
    /// Looks at the disk again when shown, but only if nothing is running, no card
    /// is on show and the last reading is older than <see cref="FreshFor"/>.
    /// </summary>
    internal override void OnActivated()
    {
        // A scan or clean in progress, or an open card, takes priority: rescanning now would
        // change the board under the user's confirmation.
        if (_looking || _cleaning || (_popup?.Visible == true))
        {
            return;
        }
        if (DateTime.Now - _lookedAt < FreshFor)
        {
            return;
        }
        _ = LookAsync();
    }

    /// <summary>
    /// A card closes with its page. The reading and any clean in progress keep
    /// running.
    /// </summary>
    internal override void OnDeactivated() => ClosePopup();

    // -- Reading the disk ---------------------------------------------------

    /// <summary>
    /// Counts what each pile holds, off the UI thread, then puts the numbers on
    /// the board while it shows that it is working.
    /// </summary>
    private async Task LookAsync(bool afterCleaning = false)
    {
        // Both flags are checked so a scan never overlaps a clean; a second request while one is
        // running is dropped, not queued.
        if (_looking || _cleaning)
        {
            return;
        }
        _looking = true;
        try
        {
            // After a clean the board is told so, which lets it keep what it marked as cleaned
            // instead of starting blank.
            _board.Forget(afterCleaning);
            _board.SetPhase(CleanPhase.Looking);

            var (used, total) = await Task.Run(ReadDisk);
            // The page can be closed while the awaited work runs; touching the board after
            // disposal would throw, so every await is followed by this check.
            if (IsDisposed)
            {
                return;
            }
            _board.SetDisk(HomeAdvisor.SystemDrive, used, total);

            // What the piles ticked by default hold together.
            long byDefault = 0;
            foreach (var target in CleanerService.Targets)
            {
                // Only when the scan is simulated: the pause makes the lines fill one by one
                // instead of all at once.
                if (HomeAdvisor.FakeScan)
                {
                    await Task.Delay(260);
                }
                var found = await Task.Run(() => HomeAdvisor.ScanPile(target));
                if (IsDisposed)
                {
                    return;
                }
                // Only piles ticked by default count toward the junk total noted for the home
                // page, so a pile the user must opt into does not inflate it.
                if (CleanerService.CheckedByDefault(target))
                {
                    byDefault += found.Bytes;
                }
                _board.SetFound(target.Id, found.Bytes, SentenceOf(target, found));
            }

            // Set only when every pile was read; a failed or abandoned scan leaves the old time,
            // so the next activation tries again.
            _lookedAt = DateTime.Now;
            HomeAdvisor.NoteJunk(byDefault);
        }
        catch (Exception ex)
        {
            Logger.Error("CleanerPage.LookAsync", ex);
        }
        finally
        {
            _looking = false;
            // The page may have been disposed meanwhile.
            if (!IsDisposed)
            {
                _board.SetPhase(CleanPhase.Ready);
            }
        }
    }

    private (long Used, long Total) ReadDisk()
    {
        try
        {
            var drive = new DriveInfo(HomeAdvisor.SystemDrive);
            // Used space is derived from size less free space, e.g. 500 GB total with 120 GB free
            // gives 380 GB used.
            return (drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize);
        }
        catch (Exception ex)
        {
            Logger.Warn($"CleanerPage.ReadDisk: {ex.Message}");
            // A drive that cannot be read shows as 0 of 0 rather than stopping the scan of the
            // piles.
            return (0, 0);
        }
    }

    /// <summary>
    /// What goes on a box: its description, prefixed with the item count when the
    /// pile may hold the user's own files and something was found.
    /// </summary>
    private static string SentenceOf(CleanTarget target, CleanScanResult found)
    {
        string description = target.Description.Value;
        // The count is added only when there is something to count; an empty pile keeps the plain
        // description.
        if (!target.MayHoldYours || found.Bytes <= 0 || found.FileCount <= 0)
        {
            return description;
        }
        return found.FileCount == 1
            ? L("1 item. " + description, "1 item. " + description)
            : L($"{found.FileCount} items. {description}", $"{found.FileCount} itens. {description}");
    }

    // -- Cleaning -----------------------------------------------------------

    /// <summary>
    /// Names what will go before anything is deleted, and gives a way out. Files
    /// cannot be undone, and the Recycle Bin may be among the things cleaned.
    /// </summary>
    private void AskClean()
    {
        if (_looking || _cleaning)
        {
            return;
        }
        // Ticked lines with nothing found are left out, so the confirmation and the clean only
        // name piles that will actually free space.
        var going = _board.Lines.Where(line => line.Ticked && line.Bytes > 0).ToList();
        if (going.Count == 0)
        {
            return;
        }

        // The confirmation is a setting. On, the card below explains what goes and
        // asks; off, the clean starts at once.
        if (SettingsService.Current.ConfirmBeforeCleaning is false)
        {
            _ = CleanAsync(going);
            return;
        }

        long willFree = going.Sum(line => line.Bytes);
        var lines = new List<PopupLine> { new(PopupLineKind.Text, L("This is exactly what goes:", "É exatamente isto que vai sair:"), null) };
        foreach (var line in going)
        {
            lines.Add(new PopupLine(PopupLineKind.Bullet, line.Title, HomeAdvisor.Size(line.Bytes)));
        }
        lines.Add(new PopupLine(PopupLineKind.Warning,
            L("This can't be undone: what is deleted here doesn't come back.",
              "Não dá pra desfazer: o que for apagado aqui não volta."), null));
        // A line marked as the user's own stands for the Recycle Bin here, so the warning names
        // it; otherwise the card reassures that personal files are untouched.
        lines.Add(going.Any(line => line.Yours)
            ? new PopupLine(PopupLineKind.Warning,
                L("The Recycle Bin goes too. Make sure nothing in it is something you want back.",
                  "A Lixeira vai junto. Confira se não tem nada lá que você queira de volta."), null)
            : new PopupLine(PopupLineKind.Good,
                L("Photos, games and documents are not on this list.", "Fotos, jogos e documentos não entram nesta lista."), null));

        var popup = Popup();
        // Closing first resets a card that may still show an earlier message before it is reused.
        popup.Close();
        var delete = new ChatButton(L("Delete now", "Apagar agora"), ChatButtonStyle.Filled);
        var keep = new ChatButton(L("Not now", "Agora não"), ChatButtonStyle.Outline, popup.Close);
        delete.Click = async () =>
        {
            popup.Close();
            await CleanAsync(going);
        };
        popup.Prepare(L("Delete " + HomeAdvisor.Size(willFree) + "?", "Apagar " + HomeAdvisor.Size(willFree) + "?"), lines, [delete, keep], PopupWidth(500));
        SetAsking(true);
        PlacePopup(true);
        popup.Focus();
    }

    /// <summary>
    /// Checked again here because the clean can start from a button pressed after the state
    /// changed.
    /// </summary>
    private async Task CleanAsync(IReadOnlyList<CleanLine> going)
    {
        if (_cleaning || _looking)
        {
            return;
        }
        _cleaning = true;
        SetAsking(false);
        _board.SetPhase(CleanPhase.Cleaning);
        MascotAnimator.SetExcited(true);   // it hurries while the board is being swept
        Cursor = Cursors.AppStarting;

        long expected = going.Sum(line => line.Bytes);
        long freed = 0;
        var done = new List<(string Title, long Bytes)>();
        try
        {
            foreach (var line in going)
            {
                // First throws if a line has no matching target; the catch below then ends the
                // clean and logs it.
                var target = CleanerService.Targets.First(candidate => candidate.Id == line.Id);
                // The size found by the last scan is passed on with the pile, copied into a local
                // so the lambda does not hold the line.
                long found = line.Bytes;
                long removed = await Task.Run(() => HomeAdvisor.CleanPile(target, found));
                if (IsDisposed)
                {
                    return;
                }
                // Only what each pile reports as removed is summed, so files in use lower the
                // total shown.
                freed += removed;
                done.Add((line.Title, removed));
                _board.MarkCleaned(line.Id);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("CleanerPage.CleanAsync", ex);
        }
        finally
        {
            MascotAnimator.SetExcited(false);
            // Cleared before SetAsking so the board is enabled again; SetAsking keeps it disabled
            // while this flag is set.
            _cleaning = false;
            if (!IsDisposed)
            {
                Cursor = Cursors.Default;
                SetAsking(false);
            }
        }

        if (IsDisposed)
        {
            return;
        }

        // Reported even when the loop stopped early, so the user sees what came off before the
        // failure.
        Report(freed, expected, done);
        // Read the disk again to show what is left.
        await LookAsync(afterCleaning: true);
    }

    /// <summary>
    /// Says how much came off, and which part of it could not be removed.
    /// </summary>
    private void Report(long freed, long expected, IReadOnlyList<(string Title, long Bytes)> done)
    {
        var lines = new List<PopupLine>();
        if (freed <= 0)
        {
            lines.Add(new PopupLine(PopupLineKind.Text,
                L("Nothing could be deleted: the files were in use. Close the open programs and try again.",
                  "Não deu pra apagar nada: os arquivos estavam em uso. Feche os programas abertos e tente de novo."), null));
        }
        else
        {
            lines.Add(new PopupLine(PopupLineKind.Text, L(HomeAdvisor.Size(freed) + " freed on the disk.", HomeAdvisor.Size(freed) + " liberados no disco."), null));
            // With a single pile the total already names it, so the breakdown appears only for two
            // or more.
            if (done.Count > 1)
            {
                foreach (var (title, bytes) in done)
                {
                    // What a pile could not take off is named, not hidden in a total.
                    lines.Add(new PopupLine(PopupLineKind.Bullet, title, bytes > 0 ? HomeAdvisor.Size(bytes) : L("in use", "em uso")));
                }
            }
            // Less than 90% of the expected size counts as files left behind, e.g. 800 MB freed of
            // 1 GB expected shows the note.
            if (freed < expected * 0.9)
            {
                lines.Add(new PopupLine(PopupLineKind.Note,
                    L("Some files were in use and stayed. That is normal.", "Alguns arquivos estavam em uso e ficaram. É normal."), null));
            }
            lines.Add(new PopupLine(PopupLineKind.Warning,
                L("This can't be undone: what was deleted doesn't come back.", "Não dá pra desfazer: o que foi apagado não volta."), null));
            lines.Add(new PopupLine(PopupLineKind.Note, L("It is written down in the History.", "Ficou anotado no Histórico."), null));
        }

        Tell(freed > 0 ? Localization.T("tweaks.doneTitle") : L("Nothing deleted", "Nada foi apagado"), lines);
        if (freed > 0)
        {
            _board.Flash(Success);
        }
    }

    // -- The explanation card -----------------------------------------------

    /// <summary>The one card. Made the first time a message or a question opens.</summary>
    private InfoPopup Popup()
    {
        if (_popup is not null)
        {
            return _popup;
        }
        _popup = new InfoPopup();
        // Whichever way the card closes, the board is enabled again.
        _popup.Closed += (_, _) => SetAsking(false);
        Controls.Add(_popup);
        _popup.BringToFront();
        return _popup;
    }

    /// <summary>A message with one button that closes it. Esc does the same.</summary>
    private void Tell(string heading, IEnumerable<PopupLine> lines)
    {
        var popup = Popup();
        popup.Close();
        popup.Prepare(heading, lines, [new ChatButton(L("Got it", "Entendi"), ChatButtonStyle.Filled, popup.Close)], PopupWidth(460));
        SetAsking(true);
        PlacePopup(true);
        popup.Focus();
    }

    /// <summary>How wide the card may be: the list's width less its borders, capped.</summary>
    private int PopupWidth(int wanted)
        => Math.Clamp(_list.Width - 44, 340, wanted);

    private void PlacePopup(bool show = false)
    {
        var popup = _popup;
        if (popup is null || (!popup.Visible && !show))
        {
            return;
        }
        var area = new Rectangle(_list.Left, _list.Top, Math.Max(_list.Width - 20, 100), _list.Height);
        int x = area.Left + Math.Max((area.Width - popup.Width) / 2, 0);
        // The card is centred vertically but at most 90 pixels down and at least 4, and 10 pixels
        // higher than true centre.
        int y = area.Top + Math.Max(Math.Min((area.Height - popup.Height) / 2 - 10, 90), 4);
        var at = new Point(x, y);
        if (show)
        {
            popup.PopAt(at);
        }
        else
        {
            popup.Location = at;
        }
    }

    private void ClosePopup()
    {
        var popup = _popup;
        // While a clean runs the card stays open, both when leaving the page and on Esc below.
        if (popup?.Visible == true && !_cleaning)
        {
            popup.Close();
        }
    }

    /// <summary>
    /// Disables the board while the card is up or a clean is running.
    /// </summary>
    private void SetAsking(bool asking) => _list.Enabled = !asking && !_cleaning;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && _popup is { Visible: true } popup && !_cleaning)
        {
            popup.Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
