/*
 * Loads hardware sections asynchronously and renders each one as a caption followed by label/value
 * rows in a RowList. The loaded sections are kept so the copy button can rebuild a plain-text
 * report from the same data. The footer holds a status label and three buttons: refresh reruns the
 * load, copy writes the report, and the last opens the PC card dialog. Refresh and copy are
 * disabled while a load runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaLor.Services;
using AldaLor.UI.Controls;
using AldaLor.UI.Dialogs;

namespace AldaLor.UI.Pages;

/// <summary>The machine's spec sheet: one captioned group of label/value rows per
/// hardware section, arriving through <see cref="RowList"/> as a cascade, with a footer
/// to refresh it, copy it as text or open the PC card.</summary>
internal sealed class HardwarePage : PageBase
{
    private readonly RowList _list;
    private readonly Label _status;
    private readonly Button _refresh;
    private readonly Button _copy;
    /// <summary>
    /// Set only after a successful load, so a failed load is retried on the next activation.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Starts empty; copying before any load finds no sections and does nothing.
    /// </summary>
    private IReadOnlyList<HardwareSection> _sections = Array.Empty<HardwareSection>();

    internal HardwarePage() : base(Localization.T("hardware.title"), Localization.T("hardware.subtitle"))
    {
        // The footer buttons are created once and only positioned in the resize handler.
        _list = new RowList();
        RestFooterLow();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = FooterHeight, BackColor = Theme.Background };
        _status = new Label { Text = Localization.T("hardware.loading"), Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(2, 18) };
        _refresh = Theme.CreateSecondaryButton(Localization.T("hardware.refresh"));
        _refresh.Width = 120;
        _refresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _refresh.Click += async (_, _) => await LoadAsync();
        _copy = Theme.CreateSecondaryButton(Localization.T("hardware.copy"));
        _copy.Width = 140;
        _copy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _copy.Click += (_, _) => CopyReport();
        var card = Theme.CreatePrimaryButton(new Text("PC card", "Cartão do PC").Value);
        card.Width = 150;
        card.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        card.Click += (_, _) => PcCardDialog.Open(this);
        footer.Controls.Add(_status);
        footer.Controls.Add(_refresh);
        footer.Controls.Add(_copy);
        footer.Controls.Add(card);
        // The buttons are right-aligned with 8 px gaps. For example, a footer 800 px wide puts
        // refresh at x = 680, copy at 532 and the card button at 374.
        footer.Resize += (_, _) =>
        {
            _refresh.Location = new Point(footer.Width - _refresh.Width, 9);
            _copy.Location = new Point(_refresh.Left - _copy.Width - 8, 9);
            card.Location = new Point(_copy.Left - card.Width - 8, 9);
        };
        Controls.Add(_list);
        Controls.Add(footer);

        Controls.Add(Header);
    }

    /// <summary>
    /// Declared async void to match the override, so the caller resumes at the first await.
    /// </summary>
    internal override async void OnActivated()
    {
        if (_loaded) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Disabling both buttons prevents an overlapping reload and a copy of sections that are
        // about to be replaced.
        _refresh.Enabled = false;
        _copy.Enabled = false;
        _status.Text = Localization.T("hardware.loading");
        Cursor = Cursors.AppStarting;
        _list.ShowSkeletons(6, 48);
        try
        {
            _sections = await HardwareInfo.LoadAsync();
            // Set only after the load succeeds, so a thrown load leaves it false.
            _loaded = true;
            Render();
            _status.Text = string.Empty;
        }
        finally
        {
            _refresh.Enabled = true;
            _copy.Enabled = true;
            Cursor = Cursors.Default;
        }
    }

    private void Render()
    {
        // Flattens the sections into one sequence: a caption, then its entry rows, section by
        // section.
        var controls = new List<Control>();
        foreach (var section in _sections)
        {
            controls.Add(CreateSectionHeader(section.Title));
            foreach (var entry in section.Entries)
                controls.Add(CreateEntryRow(entry));
        }
        // Clearing first removes the six skeleton rows.
        _list.Controls.Clear();
        _list.AddCascade(controls, perRowMs: 22, cadenceMs: 18);
    }

    private static Label CreateSectionHeader(string title) => Theme.CreateCaption(title);

    /// <summary>A non-interactive label/value row.</summary>
    private static Panel CreateEntryRow(HardwareEntry entry)
    {
        var row = new CardPanel { Height = 46, ListRow = true };
        var label = new Label { Text = entry.Label, Font = ChatStyle.Small, ForeColor = ChatStyle.Soft, AutoSize = false, Size = new Size(190, 20), Location = new Point(13, 13), AutoEllipsis = true, UseMnemonic = false };
        var value = new Label { Text = entry.Value, Font = ChatStyle.TextStrong, ForeColor = Theme.Text, AutoSize = false, Location = new Point(214, 12), Height = 22, AutoEllipsis = true, UseMnemonic = false };
        row.Controls.Add(label);
        row.Controls.Add(value);
        // The value label starts at x = 214 and keeps a 16 px right margin, hence 230; it never
        // shrinks below 60 px.
        row.Resize += (_, _) => value.Width = Math.Max(row.Width - 230, 60);
        return row;
    }

    private void CopyReport()
    {
        // Each section is written as a "== Title" line, then indented "Label: Value" lines, then a
        // blank line.
        var text = new StringBuilder();
        foreach (var section in _sections)
        {
            text.AppendLine($"== {section.Title}");
            foreach (var entry in section.Entries)
                text.AppendLine($"   {entry.Label}: {entry.Value}");
            text.AppendLine();
        }
        // With no sections the builder stays empty, and the clipboard is left untouched.
        if (text.Length == 0) return;
        Clipboard.SetText(text.ToString());
        _status.Text = Localization.T("hardware.copied");
        _status.ForeColor = Theme.Success;
    }
}
