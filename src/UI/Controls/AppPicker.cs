/*
 * Lays out and paints a card of application toggles on a PaintedCard. SetApps rebuilds the rows
 * and calls Rearrange. Arrange computes every box from top to bottom, stores the separator
 * positions and registers the clickable zones. OnZoneClicked flips the clicked switch and raises
 * the matching event, and PaintContent draws only from the boxes Arrange stored. GameEntry is a
 * separate holder whose Box and ButtonBox are mutable fields, unlike its init-only properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>One application offered in the picker: its name, status line, icon and whether it is chosen.</summary>
internal sealed record PickSpec(string Name, string Status, Image? Icon, bool Chosen);

/// <summary>
/// A closed set of applications: a title and explanation with a Done button,
/// the reopen switch and its explanation, a toggle for each application, and
/// a closing note. Changes are only reported through the card's events.
/// </summary>
internal sealed class AppPicker : PaintedCard
{
    /// <summary>
    /// Copies the spec's display data and pairs it with a switch owned by this card; Chosen is used
    /// only to start that switch.
    /// </summary>
    private sealed class Row
    {
        internal Row(PickSpec spec, PaintedSwitch toggle)
        {
            Name = spec.Name;
            Status = spec.Status;
            Icon = spec.Icon;
            Switch = toggle;
        }

        internal readonly string Name;
        internal readonly string Status;
        internal readonly Image? Icon;
        internal readonly PaintedSwitch Switch;
        /// <summary>
        /// Set on each Arrange pass to the full card width at RowHeight; painting uses only its Y.
        /// </summary>
        internal Rectangle Box;
    }

    private const int Pad = 16;
    private const int RowHeight = 46;
    private const int IconSize = 28;

    private readonly string _title;
    private readonly string _sentence;
    private readonly string _reopenTitle;
    private readonly string _reopenSentence;
    private readonly string _empty;
    private readonly string _note;
    private readonly ChatButton _done;
    private readonly PaintedSwitch _reopen;
    /// <summary>
    /// A row's index in this list is the position that AppToggled reports.
    /// </summary>
    private readonly System.Collections.Generic.List<Row> _rows = [];

    private Rectangle _titleBox;
    private Rectangle _sentenceBox;
    private Rectangle _doneBox;
    private Rectangle _reopenTitleBox;
    private Rectangle _reopenSentenceBox;
    private Rectangle _emptyBox;
    private Rectangle _noteBox;
    /// <summary>
    /// Y positions of the three separator lines, stored by Arrange and passed to PaintRule.
    /// </summary>
    private int _rule1;
    private int _rule2;
    private int _rule3;

    internal AppPicker(string title, string sentence, string reopenTitle, string reopenSentence,
        bool reopen, string empty, string note, string done)
    {
        _title = title;
        _sentence = sentence;
        _reopenTitle = reopenTitle;
        _reopenSentence = reopenSentence;
        _empty = empty;
        _note = note;
        _done = new ChatButton(done, ChatButtonStyle.Small, null);
        _reopen = new PaintedSwitch(this, reopen);
        AccessibleName = title;
        AccessibleRole = AccessibleRole.Grouping;
        Ready();
    }

    /// <summary>The reopen switch inside this card changed by hand.</summary>
    internal event Action<bool>? ReopenToggled;

    /// <summary>One of the applications changed by hand: its position, and whether it is on.</summary>
    internal event Action<int, bool>? AppToggled;

    internal event EventHandler? DoneClicked;

    /// <summary>Replace the list of applications.</summary>
    internal void SetApps(System.Collections.Generic.IReadOnlyList<PickSpec> apps)
    {
        // Old rows and their switches are dropped, and each new switch starts from spec.Chosen.
        // AppToggled indices therefore refer to the new list, and Rearrange recomputes boxes and
        // zones for it.
        _rows.Clear();
        foreach (var spec in apps) _rows.Add(new Row(spec, new PaintedSwitch(this, spec.Chosen)));
        Rearrange();
    }

    protected override int Arrange(int width)
    {
        var textWidth = width - 2 * Pad;
        var toggle = PaintedSwitch.Size;
        var doneWidth = _done.Width;
        // The Done button is pinned to the top right, 12 below the top and 32 high.
        _doneBox = new Rectangle(width - Pad - doneWidth, 12, doneWidth, 32);
        Zone(_doneBox, _done);

        // The title and sentence take the text width left of the button less a 14 gap, never below
        // 100. For example, width 400 with a button 80 wide gives 368 - 80 - 14 = 274.
        var titleWidth = System.Math.Max(textWidth - doneWidth - 14, 100);
        var y = 14;
        _titleBox = new Rectangle(Pad, y, titleWidth, 20);
        y += 23;
        var sentenceHeight = ChatStyle.HeightOf(_sentence, ChatStyle.Small, titleWidth);
        _sentenceBox = new Rectangle(Pad, y, titleWidth, sentenceHeight);
        y += sentenceHeight + 12;

        _rule1 = y;
        y += 1;

        var reopenWidth = System.Math.Max(textWidth - toggle.Width - 14, 100);
        var reopenSentence = ChatStyle.HeightOf(_reopenSentence, ChatStyle.Small, reopenWidth);
        // The band is 10 above, a 20-high title, 1 spacing, the wrapped sentence and 10 below, so
        // the sentence box starts at y + 31. A 34-high sentence gives a band of 75, and the switch
        // is centred vertically in it.
        var reopenBand = 31 + reopenSentence + 10;
        _reopenTitleBox = new Rectangle(Pad, y + 10, reopenWidth, 20);
        _reopenSentenceBox = new Rectangle(Pad, y + 11 + 20, reopenWidth, reopenSentence);
        _reopen.Box = new Rectangle(width - Pad - toggle.Width,
            y + (reopenBand - toggle.Height) / 2, toggle.Width, toggle.Height);
        // The zone is the switch's HitBox, not its drawn Box, so the clickable area can differ
        // from the painted one.
        Zone(_reopen.HitBox, _reopen);
        y += reopenBand;

        _rule2 = y;
        y += 7;

        // With no rows, the empty message fills the list area. Otherwise _emptyBox is cleared so
        // no stale box remains.
        if (_rows.Count == 0)
        {
            var emptyHeight = ChatStyle.HeightOf(_empty, ChatStyle.Small, textWidth);
            _emptyBox = new Rectangle(Pad, y + 6, textWidth, emptyHeight);
            y += emptyHeight + 12;
        }
        else
        {
            _emptyBox = Rectangle.Empty;
            foreach (var row in _rows)
            {
                // Each row is 46 high, and its switch is centred vertically in it, like the reopen
                // switch.
                row.Box = new Rectangle(0, y, width, RowHeight);
                row.Switch.Box = new Rectangle(width - Pad - toggle.Width,
                    y + (RowHeight - toggle.Height) / 2, toggle.Width, toggle.Height);
                Zone(row.Switch.HitBox, row.Switch);
                y += RowHeight;
            }
        }
        y += 6;

        _rule3 = y;
        y += 11;
        var noteHeight = ChatStyle.HeightOf(_note, ChatStyle.Tiny, textWidth);
        _noteBox = new Rectangle(Pad, y, textWidth, noteHeight);
        // The returned card height is the bottom of the note plus a 14 margin.
        return _noteBox.Bottom + 14;
    }

    protected override void OnZoneClicked(object? key)
    {
        // Keys are matched by reference, in the order Done, reopen switch, then rows.
        if (key == _done) { DoneClicked?.Invoke(this, System.EventArgs.Empty); return; }
        if (key == _reopen)
        {
            // The switch is flipped before the event is raised, so handlers receive and read the
            // new state.
            _reopen.Set(!_reopen.On);
            ReopenToggled?.Invoke(_reopen.On);
            return;
        }
        for (var index = 0; index < _rows.Count; index++)
        {
            if (key == _rows[index].Switch)
            {
                _rows[index].Switch.Set(!_rows[index].Switch.On);
                AppToggled?.Invoke(index, _rows[index].Switch.On);
                return;
            }
        }
    }

    protected override void PaintContent(Graphics g, int dy)
    {
        // Single-line text is cut with an ellipsis; prose wraps at words within its box.
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                     | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        const TextFormatFlags prose = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
        const TextFormatFlags centred = line | TextFormatFlags.HorizontalCenter;

        PaintCard(g, new Rectangle(0, 0, Width, Height));
        TextRenderer.DrawText(g, _title, ChatStyle.BodyStrong, Shift(_titleBox, dy), Theme.Text, line);
        TextRenderer.DrawText(g, _sentence, ChatStyle.Small, Shift(_sentenceBox, dy), ChatStyle.Soft, prose);
        PaintButton(g, _done, _doneBox, dy, 0d);

        PaintRule(g, 1, _rule1, Width - 2);
        TextRenderer.DrawText(g, _reopenTitle, ChatStyle.TextStrong, Shift(_reopenTitleBox, dy), Theme.Text, line);
        TextRenderer.DrawText(g, _reopenSentence, ChatStyle.Small, Shift(_reopenSentenceBox, dy), ChatStyle.Soft, prose);
        _reopen.Paint(g, dy, IsHot(_reopen));

        PaintRule(g, 1, _rule2, Width - 2);
        if (_rows.Count == 0)
            TextRenderer.DrawText(g, _empty, ChatStyle.Small, Shift(_emptyBox, dy), ChatStyle.Soft, prose);

        const int textLeft = Pad + IconSize + 12;
        foreach (var row in _rows)
        {
            // Starting 9 into the row centres the 28-pixel icon in the 46-pixel row (9 + 28 + 9).
            var iconBox = new Rectangle(Pad, row.Box.Y + 9 + dy, IconSize, IconSize);
            if (row.Icon != null)
            {
                // The previous interpolation mode is restored so high-quality scaling does not
                // carry over to later drawing.
                var mode = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(row.Icon, iconBox);
                g.InterpolationMode = mode;
            }
            else
            {
                // Without an icon, a rounded well shows the name's initial in its place.
                PaintWell(g, iconBox, 7);
                TextRenderer.DrawText(g, Initial(row.Name), ChatStyle.SmallStrong, iconBox, ChatStyle.Soft, centred);
            }
            // The text runs from textLeft to 14 short of the switch, never narrower than 60.
            var textWidth = System.Math.Max(row.Switch.Box.Left - 14 - textLeft, 60);
            TextRenderer.DrawText(g, row.Name, ChatStyle.Text, new Rectangle(textLeft, row.Box.Y + 5 + dy, textWidth, 20),
                Theme.Text, line);
            // The name sits at +5 with height 20 and the status at +24 with height 17, so both end
            // within the 46-pixel row.
            TextRenderer.DrawText(g, row.Status, ChatStyle.Tiny, new Rectangle(textLeft, row.Box.Y + 24 + dy, textWidth, 17),
                ChatStyle.Quiet, line);
            row.Switch.Paint(g, dy, IsHot(row.Switch));
        }

        PaintRule(g, 1, _rule3, Width - 2);
        TextRenderer.DrawText(g, _note, ChatStyle.Tiny, Shift(_noteBox, dy), ChatStyle.Quiet, prose);
    }

    /// <summary>
    /// Returns the first letter or digit, upper-cased culture-invariantly. For example, "  7zip"
    /// gives "7". An empty name, or one without letters or digits such as "--", gives "?".
    /// </summary>
    internal static string Initial(string name)
    {
        foreach (var letter in name)
            if (char.IsLetterOrDigit(letter)) return char.ToUpperInvariant(letter).ToString();
        return "?";
    }
}

/// <summary>
/// One entry in a list of games: a name, a status line, an optional button
/// or an action for the whole row, and the places they were laid out.
/// </summary>
internal sealed class GameEntry
{
    internal GameEntry(string name)
    {
        Name = name;
        // Status starts empty rather than null; the other values are set only through
        // initializers.
        Status = string.Empty;
    }

    internal string Name { get; }
    internal string Status { get; init; }
    internal ChatButton? Button { get; init; }

    /// <summary>The action for a click anywhere on the entry.</summary>
    internal Action? WholeRow { get; init; }

    /// <summary>The entry's bounds.</summary>
    internal Rectangle Box;

    /// <summary>The button's bounds.</summary>
    internal Rectangle ButtonBox;

    internal bool Open { get; init; }
}
