/*
 * Shows the app's recorded changes as a list of cards, newest first, with a date caption wherever
 * the day changes. Each card offers an Undo button when the change can be undone, or a note saying
 * it was undone or can't be. A footer summarizes the counts and offers undoing everything at once.
 * HistoryService supplies the snapshot and does the undoing. A dirty flag, set by its Changed
 * event, makes the page rebuild only on the next activation after a change, not on every visit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaLor.Models;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>The change history: everything the app changed on the PC, grouped by day, with a way back for what can be undone.</summary>
internal sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Holds the day captions and change cards, and is cleared and refilled on every Build.
    /// </summary>
    private readonly RowList _list;
    /// <summary>
    /// Footer text with the total and undoable counts, or an empty-state message when there are no
    /// records.
    /// </summary>
    private readonly Label _summary;
    /// <summary>
    /// Enabled by Build only while at least one record passes CanUndo.
    /// </summary>
    private readonly SoftButton _undoAll;
    /// <summary>
    /// Every user-facing string is given here in both its English and Portuguese form.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal HistoryPage()
        : base(L("History", "Histórico"), L("Everything this app changed on the PC — and the way back.", "Tudo o que o app mudou no PC — e o caminho de volta."))
    {
        _list = new RowList();
        _summary = new Label { ForeColor = Theme.TextMuted };
        _undoAll = Theme.CreatePrimaryButton(L("Undo everything", "Desfazer tudo"));
        _undoAll.Glyph = "\uE7A7";
        _undoAll.Width = 190;
        _undoAll.Click += async (_, _) => await UndoAllAsync();
        var footer = CreateFooter(_summary, _undoAll);
        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(Header);
        // The event is static, so the handler is removed on Dispose; otherwise the service would
        // keep this page reachable after it closes.
        HistoryService.Changed += OnHistoryChanged;
        Disposed += (_, _) => HistoryService.Changed -= OnHistoryChanged;
    }

    /// <summary>
    /// Starts true so the first activation builds the list.
    /// </summary>
    private bool _dirty = true;

    /// <summary>
    /// Only marks the list stale; the rebuild waits until the page is shown again.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e) => _dirty = true;

    /// <summary>
    /// Rebuilds only if something changed since the last build, so switching back to an unchanged
    /// page keeps its current rows.
    /// </summary>
    internal override void OnActivated()
    {
        if (!_dirty) return;
        _dirty = false;
        Build(animate: true);
    }

    private void Build(bool animate)
    {
        // Sorting newest first makes records of the same day adjacent, which the day grouping
        // below relies on.
        var all = HistoryService.Snapshot().OrderByDescending(r => r.Time).ToList();
        _list.Controls.Clear();
        // CanUndo is applied to every record, so the summary, the footer button and the per-row
        // buttons all use the same test.
        var undoable = all.Count(HistoryService.CanUndo);
        _undoAll.Enabled = undoable > 0;
        _summary.Text = all.Count == 0
            ? L("Nothing yet — changes made through the app will show up here.", "Nada ainda — o que o app mudar vai aparecer aqui.")
            : L($"{all.Count} change(s) · {undoable} can be undone", $"{all.Count} mudança(s) · {undoable} dá(ão) pra desfazer");
        var items = new List<Control>();
        DateTime? day = null;
        foreach (var rec in all)
        {
            // A caption is inserted whenever the date differs from the previous record's. For
            // example, records at 14:00 and 09:00 today and 22:00 yesterday give Today, row, row,
            // Yesterday, row.
            if (day is null || day.Value != rec.Time.Date)
            {
                day = rec.Time.Date;
                items.Add(CreateDayLabel(rec.Time.Date));
            }
            items.Add(CreateRow(rec));
        }
        // The animated path cascades the rows in, and the other path adds them all at once.
        // Undoing a single change uses the instant path.
        if (animate)
            _list.AddCascade(items, 35, 12);
        else
            foreach (var item in items) _list.Controls.Add(item);
    }

    private static Label CreateDayLabel(DateTime day)
    {
        // The day is compared with today and yesterday by date only. Older days are shown as
        // day/month/year.
        string text = day == DateTime.Today ? L("Today", "Hoje")
            : day == DateTime.Today.AddDays(-1) ? L("Yesterday", "Ontem")
            : day.ToString("dd/MM/yyyy");
        return Theme.CreateCaption(text);
    }

    /// <summary>
    /// Maps a record kind to an icon and colour. Any kind not listed falls back to a muted default
    /// icon.
    /// </summary>
    private static (string Glyph, Color Color) KindStyle(string kind) => kind switch
    {
        "tweak" => ("\uE9E9", Theme.Accent),
        "dns" => ("\uE774", Theme.Accent),
        "power" => ("\uE945", Theme.Warning),
        "contextMenu" => ("\uE700", Theme.Accent),
        "clean" => ("\uEA99", Theme.Success),
        "shred" => ("\uE74D", Theme.Danger),
        "driver" => ("\uE950", Theme.Accent),
        "app" => ("\uE71D", Theme.Success),
        "theme" => ("\uE790", Theme.Accent),
        "gamemode" => ("\uE768", Theme.Success),
        "startup" => ("\uE7E8", Theme.Accent),
        "shutdown" => ("\uE7E8", Theme.Warning),
        "winapp" => ("\uE74D", Theme.Danger),
        _ => ("\uE9CE", Theme.TextMuted),
    };

    private CardPanel CreateRow(ChangeRecord record)
    {
        // The row has fixed positions: icon at x 16, text at x 50, title on top and time plus
        // detail below.
        var card = new CardPanel { Height = 62, ListRow = true, Hoverable = true };
        var (icon, iconColor) = KindStyle(record.Kind);
        var iconLabel = new Label
        {
            Text = icon, Font = Theme.FontIcon, ForeColor = record.Undone ? Theme.TextMuted : iconColor,
            AutoSize = true, Location = new Point(16, 18),
        };
        var title = new Label
        {
            Text = HistoryService.TitleOf(record), Font = ChatStyle.BodyStrong,
            ForeColor = record.Undone ? Theme.TextMuted : Theme.Text,
            AutoSize = false, Location = new Point(50, 9), Height = 22, AutoEllipsis = true, UseMnemonic = false,
        };
        var detail = new Label
        {
            Text = $"{record.Time:HH:mm}  ·  {HistoryService.DetailOf(record)}", Font = ChatStyle.Small,
            ForeColor = record.Undone ? Theme.TextMuted : ChatStyle.Soft,
            AutoSize = false, Location = new Point(50, 32), Height = 20, AutoEllipsis = true, UseMnemonic = false,
        };
        card.Controls.Add(iconLabel);
        card.Controls.Add(title);
        card.Controls.Add(detail);
        Control right;
        // A record that fails CanUndo gets a right-aligned status label instead of a button. The
        // label says when it was undone, or that it can't be undone.
        if (HistoryService.CanUndo(record))
        {
            var undoButton = Theme.CreateSecondaryButton(L("Undo", "Desfazer"));
            undoButton.Glyph = "\uE7A7";
            undoButton.Width = 120;
            undoButton.Height = 32;
            undoButton.Click += async (_, _) => await UndoOneAsync(record, card, undoButton);
            right = undoButton;
        }
        else
        {
            right = new Label
            {
                Text = record.Undone
                    ? L($"Undone at {record.UndoneAt:HH:mm}", $"Desfeito às {record.UndoneAt:HH:mm}")
                    : L("Can't be undone", "Não dá pra desfazer"),
                Font = ChatStyle.Tiny, ForeColor = record.Undone ? Theme.Success : Theme.TextMuted,
                AutoSize = false, Width = 170, Height = 20, TextAlign = ContentAlignment.MiddleRight,
            };
        }
        card.Controls.Add(right);
        // Text widths are recomputed on every resize. The right control is pinned 16 px from the
        // edge and centred vertically, and the title and detail take the space left of it, at
        // least 60 px. For example, a 600 px card with the 120 px button puts it at x 464, giving
        // 464 − 62 = 402 px of text.
        card.Resize += (_, _) =>
        {
            right.Location = new Point(card.Width - right.Width - 16, (card.Height - right.Height) / 2);
            int room = Math.Max(right.Left - 50 - 12, 60);
            title.Width = room;
            detail.Width = room;
        };
        return card;
    }

    private async Task UndoOneAsync(ChangeRecord record, CardPanel card, SoftButton button)
    {
        bool go = await AskAsync(
            L("Undo this change?", "Desfazer esta mudança?"),
            new List<PopupLine>
            {
                new(PopupLineKind.Bullet, HistoryService.TitleOf(record)),
                new(PopupLineKind.Text, L("It goes back to how it was before the app changed it.", "Volta a ficar como estava antes de o app mexer.")),
            },
            L("Undo", "Desfazer"), width: 460);
        // The page may have been disposed while the dialog was open, so it is checked again after
        // each await.
        if (!go || IsDisposed) return;
        button.Busy = true;
        button.Enabled = false;
        // The undo runs off the UI thread, and the button shows busy and can't be clicked twice
        // meanwhile.
        bool ok = await Task.Run(() => HistoryService.Undo(record));
        if (IsDisposed) return;
        card.Flash(ok ? Theme.Success : Theme.Danger);
        // On failure the same card stays with its button re-enabled, so the user can try again.
        if (!ok)
        {
            button.Busy = false;
            button.Enabled = true;
            await WarnAsync(L("It couldn't be undone", "Não deu pra desfazer"),
                L("That change stayed as it is. The details are in the app's diary (Settings › The app's folder).", "Essa mudança ficou como está. Os detalhes estão no diário do app (Configurações › Pasta do app)."));
            return;
        }
        // The rebuild is delayed 650 ms so the success flash plays before the card is replaced.
        // The flag is cleared because this build reads the current snapshot.
        Animator.Delay((this, "rebuild"), 650, () => { _dirty = false; Build(animate: false); }, this);
    }

    private async Task UndoAllAsync()
    {
        // The count comes from a fresh snapshot, not the one shown, so the prompt reflects the
        // current state.
        var undoable = HistoryService.Snapshot().Count(HistoryService.CanUndo);
        if (undoable == 0) return;
        bool go = await AskAsync(
            undoable == 1 ? L("Undo the 1 change that can be undone?", "Desfazer a 1 mudança que dá pra desfazer?")
                          : L($"Undo the {undoable} changes that can be undone?", $"Desfazer as {undoable} mudanças que dá pra desfazer?"),
            new List<PopupLine>
            {
                new(PopupLineKind.Text, L("From the newest to the oldest, each thing goes back to how it was before the app changed it.", "Da mais nova pra mais antiga, cada coisa volta a ficar como estava antes de o app mexer.")),
                new(PopupLineKind.Warning, L("Cleaning, destroyed files, drivers and installed apps have no way back: those stay as they are.", "Limpeza, arquivos destruídos, drivers e apps instalados não têm volta: esses ficam como estão.")),
            },
            L("Undo everything", "Desfazer tudo"), width: 460);
        if (!go || IsDisposed) return;
        _undoAll.Busy = true;
        _undoAll.Enabled = false;
        MascotAnimator.SetExcited(true);
        // UndoAll returns how many records were undone and how many were skipped.
        var (done, skipped) = await Task.Run(HistoryService.UndoAll);
        if (IsDisposed) return;
        MascotAnimator.SetExcited(false);
        _undoAll.Busy = false;
        // The button's Enabled state is left to Build, which sets it from the undoable records
        // that remain.
        _dirty = false;
        Build(animate: true);
        var lines = new List<PopupLine>
        {
            new(PopupLineKind.Text, L($"{done} change(s) undone.", $"{done} mudança(s) desfeita(s).")),
            new(PopupLineKind.Note, L("Some only take full effect after the PC is restarted.", "Algumas só valem por completo depois de reiniciar o PC.")),
        };
        // The skipped warning goes between the count line and the restart note.
        if (skipped > 0)
            lines.Insert(1, new PopupLine(PopupLineKind.Warning,
                L($"{skipped} couldn't be undone and stayed as they were.", $"{skipped} não deu pra desfazer e ficou(aram) como estava(m).")));
        await TellAsync(L("Done", "Pronto"), lines, width: 460);
    }
}
