/*
 * Shows one switch row per right-click menu entry, keeps count of the switches moved away from
 * their starting state, and on Apply lists those changes, asks, then installs or uninstalls each
 * entry and reports. After applying, the rows are rebuilt from the entries so the board starts
 * again from what is now in the menu.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;
using static AldaLor.UI.Theme;

namespace AldaLor.UI.Pages;

/// <summary>
/// Right-click menu: toggles entries in the file-explorer context menu.
/// Same change set pattern as TweaksPage.
/// </summary>
internal sealed class ContextMenuPage : PageBase
{
    /// <summary>
    /// Holds the rows in catalog order, and each row carries its ContextMenuEntry in Item for the
    /// casts below.
    /// </summary>
    private readonly RowList            _list;
    private readonly Label              _pendingLabel;
    private readonly Button             _applyButton;
    private readonly List<SwitchRow>    _rows = [];

    internal ContextMenuPage()
        : base(Localization.T("ctx.title"), Localization.T("ctx.subtitle"))
    {
        _list         = new RowList();
        _pendingLabel = new Label { Text = Localization.T("tweaks.pendingNone"), ForeColor = TextMuted };
        _applyButton  = CreatePrimaryButton(Localization.T("ctx.apply")); _applyButton.Width = 170; _applyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _applyButton.Enabled = false;
        _applyButton.Click  += async (_, _) => await ApplyPendingChanges();

        var footer = CreateFooter(_pendingLabel, _applyButton);
        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(Header);
        BuildRows();
    }

    // Rebuilds the rows when the menu was changed outside this page.
    internal override void OnActivated()
    {
        // A row whose entry's IsInstalled no longer matches the state it was built with means the
        // menu changed elsewhere, so the whole list is rebuilt.
        if (_rows.Any(row => ((ContextMenuEntry)row.Item).IsInstalled != row.InitialState))
        {
            BuildRows();
        }
    }

    private void BuildRows()
    {
        // Layout is suspended so the controls are cleared and re-added in one pass, and the
        // pending count is refreshed at the end.
        _list.SuspendLayout();
        _list.Controls.Clear();
        _rows.Clear();
        foreach (var entry in ContextMenuCatalog.All)
        {
            var row = new SwitchRow(entry.Title.Value, entry.Description.Value, entry.IsInstalled) { Item = entry };
            row.StateChanged += (_, _) => UpdatePendingCount();
            _rows.Add(row);
            _list.Controls.Add(row);
        }
        _list.ResumeLayout();
        UpdatePendingCount();
    }

    private void UpdatePendingCount()
    {
        int n = _rows.Count(r => r.HasChanged);
        // The label picks a text by count: 0 and 1 have their own strings, and for 3 the "many"
        // string is formatted with 3.
        _pendingLabel.Text      = n switch { 0 => Localization.T("tweaks.pendingNone"), 1 => Localization.T("tweaks.pendingOne"), _ => string.Format(Localization.T("tweaks.pendingMany"), n) };
        _pendingLabel.ForeColor = n == 0 ? TextMuted : Accent;
        _applyButton.Enabled    = n > 0;
    }

    private async Task ApplyPendingChanges()
    {
        // The changed rows are taken once here, and the same list is used for the question, the
        // counts and the apply loop.
        var changed = _rows.Where(r => r.HasChanged).ToList();
        if (changed.Count == 0)
        {
            return;
        }

        // Name each change and ask before anything is applied.
        var lines = new List<PopupLine>();
        foreach (var row in changed)
        {
            lines.Add(new PopupLine(PopupLineKind.Bullet, ((ContextMenuEntry)row.Item).Title.Value, row.DesiredState ? new Text("goes into the menu", "entra no menu").Value : new Text("leaves the menu", "sai do menu").Value));
        }
        lines.Add(new PopupLine(PopupLineKind.Good, new Text("It can be undone later, in History.", "Dá pra desfazer depois, em Histórico.").Value, null));
        // Nothing is applied if the answer is no or the page was disposed while the question was
        // open.
        if (!await AskAsync(changed.Count == 1 ? new Text("Apply this change?", "Aplicar esta mudança?").Value : new Text($"Apply these {changed.Count} changes?", $"Aplicar estas {changed.Count} mudanças?").Value, lines, new Text("Apply now", "Aplicar agora").Value, null, 460) || IsDisposed)
        {
            return;
        }
        // Added and removed are counted from the states asked for, before any entry is touched.
        int added = changed.Count(r => r.DesiredState), removed = changed.Count - added;

        Cursor = Cursors.WaitCursor;
        try
        {
            foreach (var row in changed)
            {
                var entry = (ContextMenuEntry)row.Item;
                // Each entry has its own try, so one that throws is logged and the rest are still
                // applied.
                try
                {
                    if (row.DesiredState) entry.Install(); else entry.Uninstall();
                }
                catch (Exception ex)
                {
                    Logger.Error($"ContextMenuPage.Apply({entry.Id})", ex);
                }
            }
            BuildRows();
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // The report shows the two counts taken before applying.
        await TellAsync(Localization.T("tweaks.doneTitle"), new[] { new PopupLine(PopupLineKind.Text, new Text($"{added} added to the right-click menu, {removed} taken out of it.", $"{added} entrou(aram) no menu do botão direito, {removed} saiu(íram).").Value, null), new PopupLine(PopupLineKind.Good, new Text("It is written in History.", "Ficou anotado no Histórico.").Value, null) }, 460);
    }
}
