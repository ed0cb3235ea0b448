/*
 * Card parts for a WinForms chat view, each laid out in two passes. Measure(width) returns the
 * part's height and caches the widths, heights and flags it worked out in private fields.
 * Paint(canvas, slot) then draws from those cached values, so Measure must run at the slot's width
 * before Paint, and again whenever text, buttons or width change. Buttons exposes only the visible
 * buttons a part will draw, and each part keeps the same priority between trailing items in
 * Measure and in Paint. CleanLine is a separate data holder for one selectable line with its
 * measured size and hit regions.
 */
using System.Drawing.Drawing2D;

namespace AldaLor.UI.Controls;

/// <summary>The named part of a card: a title, an optional subtitle under it.</summary>
internal sealed class CardHead : CardPart
{
    public CardHead(string title) => Title = title;

    internal string Title { get; set; }
    internal string? Subtitle { get; set; }
    internal bool Done { get; set; }
    /// <summary>Small, soft text pinned to the right end: "~1.1 GB".</summary>
    internal string? Aside { get; set; }
    /// <summary>A button pinned to the right end; while it is visible, Aside is not shown.</summary>
    internal ChatButton? Button { get; set; }

    /// <summary>
    /// Yields the button only while it is visible, so callers walking a part's buttons never get
    /// one that Paint will not draw.
    /// </summary>
    internal override IEnumerable<ChatButton> Buttons =>
        Button is { Visible: true } ? [Button] : [];

    /// <summary>
    /// Reserves room at the right for one trailing item, and the button wins over Aside. Example:
    /// width 400, Done, visible button 80 wide gives side 92 and text width 400-32-30-92 = 246; a
    /// subtitle measured at 32 then makes the height 36+32+12 = 80.
    /// </summary>
    internal override int Measure(int width)
    {
        int side = 0;
        if (Button is { Visible: true })
        {
            side = Button.Width + 12;
        }
        else if (Aside is not null)
        {
            // The RichText is rebuilt only when the Aside string differs from the one last built.
            // Its size is laid out on every Measure against a 2,000-pixel limit, and that size
            // sets how much width is reserved.
            if (_asideOf != Aside)
            {
                _aside = new RichText(Aside, ChatStyle.Small, ChatStyle.SmallStrong, 18);
                _asideOf = Aside;
            }
            _asideSize = _aside.Layout(2_000);
            side = _asideSize.Width + 12;
        }

        // Subtracts 16 padding on each side, 30 for the check circle when Done (20 circle plus 10
        // gap, matching the shift in Paint) and the trailing reservation.
        int textWidth = width - 16 - 16 - (Done ? 30 : 0) - side;
        // The floor of 60 keeps the title from collapsing when the card is narrow, though the text
        // may then run under the trailing item.
        _textWidth = Math.Max(textWidth, 60);
        _subtitleHeight = Subtitle is null ? 0 : ChatStyle.HeightOf(Subtitle, ChatStyle.Small, _textWidth);

        // A bare title gets a fixed 46-pixel row. With a subtitle it gets 14 top, 20 title, 2 gap,
        // the subtitle and 12 bottom (36 + subtitle + 12).
        return Subtitle is null ? 46 : 36 + _subtitleHeight + 12;
    }

    private int _textWidth;
    private int _subtitleHeight;
    private RichText? _aside;
    private string? _asideOf;
    private Size _asideSize;

    /// <summary>
    /// Relies on _textWidth and _subtitleHeight from the last Measure. With a subtitle the title is
    /// pinned 14 below the top and the subtitle sits 2 under it. Without one, the single 20-pixel
    /// title line is centred in the slot.
    /// </summary>
    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        Graphics g = canvas.G;
        int left = slot.X + 16;
        const int titleH = 20;

        if (Subtitle is not null)
        {
            int top = slot.Y + 14;
            if (Done)
            {
                ChatStyle.DrawCheckCircle(g, new Rectangle(left, top, titleH, titleH), Theme.Success);
                left += 30;
            }
            TextRenderer.DrawText(g, Title, ChatStyle.BodyStrong,
                new Rectangle(left, top, _textWidth, titleH), Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, Subtitle, ChatStyle.Small,
                new Rectangle(left, top + titleH + 2, _textWidth, _subtitleHeight), ChatStyle.Soft,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
        else
        {
            int top = slot.Y + (slot.Height - titleH) / 2;
            if (Done)
            {
                ChatStyle.DrawCheckCircle(g, new Rectangle(left, top, titleH, titleH), Theme.Success);
                left += 30;
            }
            TextRenderer.DrawText(g, Title, ChatStyle.BodyStrong,
                new Rectangle(left, top, _textWidth, titleH), Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        if (Button is { Visible: true })
        {
            // The button aligns with the title line when a subtitle makes the card tall, and is
            // centred otherwise.
            int y = Subtitle is null ? slot.Y + (slot.Height - Button.Height) / 2 : slot.Y + 14;
            canvas.Button(Button, new Rectangle(slot.Right - 16 - Button.Width, y, Button.Width, Button.Height));
        }
        else if (Aside is not null && _aside is not null)
        {
            _aside.Draw(g, new Point(slot.Right - 16 - _asideSize.Width, slot.Y + (slot.Height - _asideSize.Height) / 2),
                ChatStyle.Soft, Theme.Text);
        }
    }
}

/// <summary>A leading glyph in a square well, a title with explanation under it.</summary>
internal sealed class CardRow(string glyph, string title, string text, ChatButton? button = null)
    : CardPart
{
    /// <summary>
    /// Side of the rounded square well that holds the glyph, in pixels.
    /// </summary>
    const int Icon = 40;

    /// <summary>Tints the leading glyph.</summary>
    internal Color? Tone { get; init; }
    internal ChatButton? Button { get; set; } = button;
    internal string Title { get; set; } = title;
    /// <summary>Trailing text with a check mark, shown in place of the button.</summary>
    internal string? DoneText { get; set; }

    /// <summary>
    /// The button is offered only while no DoneText is set, because Paint shows the done mark in
    /// its place.
    /// </summary>
    internal override IEnumerable<ChatButton> Buttons =>
        DoneText is null && Button is { Visible: true } ? [Button] : [];

    /// <summary>
    /// DoneText reserves its width plus 24 for the 18-pixel check and 6 gap, plus 14. Otherwise a
    /// visible button reserves its width plus 14. Example: width 500, button 90 gives text width
    /// 500-32-40-14-104 = 310.
    /// </summary>
    internal override int Measure(int width)
    {
        int side;
        if (DoneText is not null)
        {
            side = ChatStyle.WidthOf(DoneText, ChatStyle.SmallStrong) + 24 + 14;
        }
        else
        {
            side = Button is { Visible: true } ? Button.Width + 14 : 0;
        }

        _textWidth = Math.Max(width - 16 - 16 - Icon - 14 - side, 80);
        // The title never counts less than 20 tall, so an empty title still leaves a line.
        _titleHeight = Math.Max(ChatStyle.HeightOf(Title, ChatStyle.BodyStrong, _textWidth), 20);
        _textHeight = ChatStyle.HeightOf(text, ChatStyle.Small, _textWidth);

        // Height is the taller of the icon and the text block (title, 2 gap, text), plus 14 above
        // and 14 below.
        return Math.Max(Icon, _titleHeight + 2 + _textHeight) + 28;
    }

    private int _textWidth;
    private int _titleHeight;
    private int _textHeight;

    /// <summary>
    /// The well, the text block and the trailing item are each centred vertically in the slot on
    /// their own.
    /// </summary>
    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        Graphics g = canvas.G;
        var icon = new Rectangle(slot.X + 16, slot.Y + (slot.Height - Icon) / 2, Icon, Icon);
        // The path is one pixel smaller than the icon square so its right and bottom edges stay
        // inside the 40-pixel box. Corners have radius 10.
        using (GraphicsPath shape = ChatStyle.Round(new Rectangle(icon.X, icon.Y, icon.Width - 1, icon.Height - 1), 10))
        using (var well = new SolidBrush(ChatStyle.Well))
        {
            g.FillPath(well, shape);
        }
        TextRenderer.DrawText(g, glyph, ChatStyle.Glyph, icon, Tone ?? ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        int left = icon.Right + 14;
        // Centres the title, gap and explanation as one block, using the heights cached by
        // Measure.
        int top = slot.Y + (slot.Height - _titleHeight - 2 - _textHeight) / 2;
        TextRenderer.DrawText(g, Title, ChatStyle.BodyStrong,
            new Rectangle(left, top, _textWidth, _titleHeight), Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        TextRenderer.DrawText(g, text, ChatStyle.Small,
            new Rectangle(left, top + _titleHeight + 2, _textWidth, _textHeight), ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

        // Right-aligns the done text 16 in from the edge and puts the check 24 pixels before it,
        // leaving 6 between them. The text box gets two spare pixels beyond the measured width.
        if (DoneText is not null)
        {
            int width = ChatStyle.WidthOf(DoneText, ChatStyle.SmallStrong);
            int words = slot.Right - 16 - width;
            ChatStyle.DrawCheck(g, new Rectangle(words - 24, slot.Y + (slot.Height - 18) / 2, 18, 18),
                Theme.Success, 2.2f);
            TextRenderer.DrawText(g, DoneText, ChatStyle.SmallStrong,
                new Rectangle(words, slot.Y, width + 2, slot.Height), ChatStyle.Soft,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        else if (Button is { Visible: true })
        {
            canvas.Button(Button, new Rectangle(slot.Right - 16 - Button.Width, slot.Y + (slot.Height - Button.Height) / 2,
                Button.Width, Button.Height));
        }
    }
}

/// <summary>Running text; a button, Value or Note pins to the right end.</summary>
internal sealed class CardLine(string text) : CardPart
{
    internal string Text { get; set; } = text;
    internal string? Note { get; set; }
    /// <summary>Right-aligned text at the trailing edge.</summary>
    internal string? Value { get; set; }
    internal ChatButton? Button { get; set; }

    internal override IEnumerable<ChatButton> Buttons =>
        Button is { Visible: true } ? [Button] : [];

    /// <summary>
    /// Reserves room for one trailing item in the order button, Value, Note, which is the same
    /// order Paint uses to pick what to draw.
    /// </summary>
    internal override int Measure(int width)
    {
        int side;
        if (Button is { Visible: true })
        {
            side = Button.Width + 12;
        }
        else if (Value is not null)
        {
            side = ChatStyle.WidthOf(Value, ChatStyle.TextStrong) + 12;
        }
        else
        {
            side = Note is not null ? ChatStyle.WidthOf(Note, ChatStyle.Small) + 12 : 0;
        }

        _textWidth = Math.Max(width - 16 - 16 - side, 80);
        _textHeight = ChatStyle.HeightOf(Text, ChatStyle.Text, _textWidth);
        // A single line keeps a 46-pixel minimum. Taller wrapped text gets 13 pixels above and
        // below.
        return Math.Max(46, _textHeight + 26);
    }

    private int _textWidth;
    private int _textHeight;

    /// <summary>
    /// The running text wraps inside the narrowed _textWidth. The trailing item is drawn
    /// right-aligned across the full inner width, so it lands in the space Measure reserved.
    /// </summary>
    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        Graphics g = canvas.G;
        int top = slot.Y + (slot.Height - _textHeight) / 2;
        TextRenderer.DrawText(g, Text, ChatStyle.Text,
            new Rectangle(slot.X + 16, top, _textWidth, _textHeight), Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

        // Spans the whole inner row. Only the right-aligned single-line trailing texts use it.
        var label = new Rectangle(slot.X + 16, slot.Y, slot.Width - 32, slot.Height);

        if (Button is { Visible: true })
        {
            canvas.Button(Button, new Rectangle(slot.Right - 16 - Button.Width, slot.Y + (slot.Height - Button.Height) / 2,
                Button.Width, Button.Height));
        }
        else if (Value is not null)
        {
            TextRenderer.DrawText(g, Value, ChatStyle.TextStrong, label, Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        else if (Note is not null)
        {
            TextRenderer.DrawText(g, Note, ChatStyle.Small, label, ChatStyle.Quiet,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

/// <summary>One bulleted item: text, an optional right value, and an optional line of detail.</summary>
internal sealed record ListEntry(string Text, string? Right = null, string? Detail = null, bool Faint = false);

/// <summary>Items with small dot marks under an optional title, and an optional note below.</summary>
internal sealed class CardList(string? title, IReadOnlyList<ListEntry> entries) : CardPart
{
    internal string? Note { get; init; }
    internal bool Warning { get; init; }

    /// <summary>
    /// Example: a title, three entries and one detail measured at 16, with no note, gives
    /// 12+26+72+(16+6)+12 = 144.
    /// </summary>
    internal override int Measure(int width)
    {
        int inner = width - 16 - 16;
        int y = 12;
        if (title is not null) y += 26;

        // One slot per entry, rebuilt on every Measure. Entries without detail keep 0.
        _details = new int[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            y += 24;
            if (entries[i].Detail is { } detail)
            {
                // Detail wraps at the text column, 14 in past the dot.
                _details[i] = ChatStyle.HeightOf(detail, ChatStyle.Small, inner - 14);
                y += _details[i] + 6;
            }
        }

        if (Note is not null)
        {
            _noteHeight = ChatStyle.HeightOf(Note, ChatStyle.Small, inner);
            y += 6 + _noteHeight;
        }

        return y + 12;
    }

    private int[] _details = [];
    private int _noteHeight;

    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        Graphics g = canvas.G;
        int left = slot.X + 16;
        int inner = slot.Width - 32;
        int top = slot.Y + 12;

        if (title is not null)
        {
            TextRenderer.DrawText(g, title, ChatStyle.BodyStrong,
                new Rectangle(left, top, inner, 20), Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            top += 26;
        }

        using var dot = new SolidBrush(ChatStyle.Quiet);
        // Also bounded by _details.Length, so Paint draws no more entries than Measure sized.
        // Before any Measure the array is empty and no entries are drawn.
        for (int i = 0; i < entries.Count && i < _details.Length; i++)
        {
            var entry = entries[i];
            // A right value's width plus a 10-pixel gap comes off the entry text, so the text
            // ellipsises before reaching the value.
            int labelWidth = entry.Right is null ? 0 : ChatStyle.WidthOf(entry.Right, ChatStyle.Small) + 10;

            // Faint entries drop the dot and take the quiet colour.
            if (!entry.Faint)
            {
                g.FillEllipse(dot, left + 2, top + 10, 4, 4);
            }
            TextRenderer.DrawText(g, entry.Text, ChatStyle.Text,
                new Rectangle(left + 14, top, inner - 14 - labelWidth, 24), entry.Faint ? ChatStyle.Quiet : Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (entry.Right is not null)
            {
                TextRenderer.DrawText(g, entry.Right, ChatStyle.Small,
                    new Rectangle(left, top, inner, 24), ChatStyle.Quiet,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            top += 24;

            if (entry.Detail is not null)
            {
                TextRenderer.DrawText(g, entry.Detail, ChatStyle.Small,
                    new Rectangle(left + 14, top, inner - 14, _details[i]), ChatStyle.Soft,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // Advances by the detail height plus 6, matching the sum in Measure.
                top += _details[i] + 6;
            }
        }

        if (Note is not null)
        {
            // Placed 6 below the last row, as counted in Measure. Warning switches it to the
            // theme's warning colour.
            TextRenderer.DrawText(g, Note, ChatStyle.Small, new Rectangle(left, top + 6, inner, _noteHeight),
                Warning ? Theme.Warning : ChatStyle.Soft,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}

/// <summary>A plan's steps: ring waiting, spinner running, check done, dash skipped — and the bar moving.</summary>
internal sealed class CardSteps : CardPart
{
    /// <summary>
    /// Entries are value tuples, so a state change replaces the whole element through the indexer
    /// (see Set and SkipRest).
    /// </summary>
    private readonly List<(string Text, StepState State)> _steps = [];

    /// <summary>
    /// The cast picks the enumerable overload instead of this params constructor.
    /// </summary>
    internal CardSteps(params string[] steps) : this((IEnumerable<string>)steps) { }

    internal CardSteps(IEnumerable<string> steps)
    {
        foreach (var step in steps) _steps.Add((step, StepState.Waiting));
        Seamless = true;
    }

    internal double Progress { get; set; }
    internal int Count => _steps.Count;

    /// <summary>
    /// Returns the new step's index for later Set and StateOf calls.
    /// </summary>
    internal int Add(string text)
    {
        _steps.Add((text, StepState.Waiting));
        return _steps.Count - 1;
    }

    /// <summary>
    /// The index is not checked here, so an out-of-range index throws from the list indexer.
    /// </summary>
    internal StepState StateOf(int index) => _steps[index].State;

    /// <summary>
    /// A null text keeps the step's current wording and changes only its state.
    /// </summary>
    internal void Set(int index, StepState state, string? text = null) =>
        _steps[index] = (text ?? _steps[index].Text, state);

    /// <summary>The stop: what has run is done, what has not, is not.</summary>
    internal void SkipRest()
    {
        // Waiting and Running steps both become Skipped. Done steps stay done.
        for (int i = 0; i < _steps.Count; i++)
        {
            if (_steps[i].State != StepState.Done) _steps[i] = (_steps[i].Text, StepState.Skipped);
        }
    }

    /// <summary>The dots spin and the bar runs only while there is something to watch.</summary>
    internal override bool Animating => _steps.Any(step => step.State == StepState.Running)
        || Math.Abs(_shown - Progress) > 0.004;

    /// <summary>
    /// 18 for the 6-pixel bar and its gap, 26 per step, minus 8 of the last step's spacing, plus 14
    /// bottom padding. Example: three steps give 18+78-8+14 = 102. An empty list gets 20.
    /// </summary>
    internal override int Measure(int width) => _steps.Count == 0 ? 20 : 18 + _steps.Count * 26 - 8 + 14;

    private double _shown;

    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        Graphics g = canvas.G;

        // Eased toward the target, and settled onto it when close.
        _shown = Animation.Animator.Enabled ? _shown + (Progress - _shown) * 0.3 : Progress;
        // The snap makes Animating turn false once the bar settles, instead of easing forever.
        if (Math.Abs(_shown - Progress) <= 0.004) _shown = Progress;

        var track = new Rectangle(slot.X + 16, slot.Y, slot.Width - 32, 6);
        using (GraphicsPath rail = ChatStyle.Round(track, 3))
        using (var shade = new SolidBrush(ChatStyle.Track))
        {
            g.FillPath(shade, rail);
        }
        // The shown value is clamped to 0..1 before scaling, so an out-of-range Progress neither
        // overflows nor inverts the fill.
        int width = (int)Math.Round(track.Width * Math.Clamp(_shown, 0, 1));
        // Fills narrower than 6 pixels are skipped, so the bar appears only once it is at least as
        // wide as it is tall.
        if (width >= 6)
        {
            using GraphicsPath fill = ChatStyle.Round(new Rectangle(track.X, track.Y, width, track.Height), 3);
            using var brush = new SolidBrush(Theme.Accent);
            g.FillPath(brush, fill);
        }

        int y = slot.Y + 18;
        foreach (var (text, state) in _steps)
        {
            const int Mark = 18;
            const int End = 0;
            var box = new Rectangle(slot.X + 16, y, Mark, Mark);
            // The text column starts 44 in, to the right of the 18-pixel mark, and the box is
            // stretched one pixel above and below the mark.
            var words = new Rectangle(slot.X + 44, y - 1, slot.Width - 60, Mark + End + 2);
            const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;

            switch (state)
            {
                case StepState.Done:
                    ChatStyle.DrawCheck(g, box, Theme.Success, 2.2f);
                    TextRenderer.DrawText(g, text, ChatStyle.Text, words, Theme.Text, line);
                    break;
                case StepState.Running:
                    ChatStyle.DrawSpinner(g, box, Theme.Accent, canvas.Seconds);
                    TextRenderer.DrawText(g, text, ChatStyle.TextStrong, words, Theme.Text, line);
                    break;
                case StepState.Skipped:
                    using (var pen = new Pen(ChatStyle.Quiet, 2))
                    {
                        g.DrawLine(pen, box.X + 5, box.Y + 9, box.Right - 5, box.Y + 9);
                    }
                    TextRenderer.DrawText(g, text, ChatStyle.Text, words, ChatStyle.Quiet, line);
                    break;
                // Waiting, and any state not named above, draws an empty ring with quiet text.
                default:
                    ChatStyle.DrawRing(g, box, ChatStyle.Quiet);
                    TextRenderer.DrawText(g, text, ChatStyle.Text, words, ChatStyle.Quiet, line);
                    break;
            }
            // The 26-pixel row pitch is the same one Measure counts.
            y += 26;
        }
    }
}

/// <summary>One card's chat buttons on their own line, the note beside or under them.</summary>
internal sealed class CardButtons : CardPart
{
    internal CardButtons(params ChatButton[] buttons) => _buttons = [.. buttons];

    internal string? Note { get; set; }

    internal override bool Tinted => true;

    internal override IEnumerable<ChatButton> Buttons => _buttons.Where(button => button.Visible);

    /// <summary>
    /// Flows visible buttons left to right. A button starts a new row when it would pass the inner
    /// width, unless the row is still empty, so an oversized button takes a row of its own. Rows
    /// are 40 tall with 8 between them.
    /// </summary>
    internal override int Measure(int width)
    {
        int inner = width - 16 - 16;
        int x = 0;
        int rows = 1;
        foreach (ChatButton button in Buttons)
        {
            // The check uses the button's own width, but x already includes the 10-pixel gap after
            // the previous button.
            if (x > 0 && x + button.Width > inner) { rows++; x = 0; }
            x += button.Width + 10;
        }
        _rowsHeight = rows * 40 + (rows - 1) * 8;

        int height = _rowsHeight;
        if (Note is not null)
        {
            int beside = inner - x - 4;
            // The note sits beside the buttons only on a single row with at least 150 pixels left
            // after a 4-pixel gap. Otherwise it goes under them at full width. Example: inner 468
            // with buttons of 120 and 100 leaves 468-230-4 = 234, so it goes beside.
            _noteBelow = rows > 1 || beside < 150;
            _noteWidth = _noteBelow ? inner : beside;
            _noteHeight = ChatStyle.HeightOf(Note, ChatStyle.Small, _noteWidth);
            height = _noteBelow ? height + 10 + _noteHeight : Math.Max(height, _noteHeight);
        }
        // Adds 14 padding above and below.
        return height + 28;
    }

    private readonly List<ChatButton> _buttons;
    private bool _noteBelow;
    private int _noteWidth;
    private int _noteHeight;
    private int _rowsHeight;

    /// <summary>
    /// Repeats Measure's wrap rule against slot.Right - 16 with a 48-pixel row pitch, so the rows
    /// match when the slot has the measured width.
    /// </summary>
    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        int left = slot.X + 16;
        int x = left;
        int y = slot.Y + 14;
        if (!_noteBelow && Note is not null)
        {
            // With the note beside the buttons, the row is centred vertically against a possibly
            // taller note.
            y = slot.Y + (slot.Height - _rowsHeight) / 2;
        }
        foreach (ChatButton button in Buttons)
        {
            if (x > left && x + button.Width > slot.Right - 16) { x = left; y += 48; }
            canvas.Button(button, new Rectangle(x, y, button.Width, 40));
            x += button.Width + 10;
        }

        if (Note is null) return;
        var note = _noteBelow
            ? new Rectangle(left, slot.Y + 14 + _rowsHeight + 10, _noteWidth, _noteHeight)
            : new Rectangle(x + 4, slot.Y + (slot.Height - _noteHeight) / 2, _noteWidth, _noteHeight);
        TextRenderer.DrawText(canvas.G, Note, ChatStyle.Small, note, ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }
}

/// <summary>A wrapped paragraph in small, soft type.</summary>
internal sealed class CardText : CardPart
{
    public CardText(string text) => _text = text;

    /// <summary>
    /// Wraps within the width minus 16 on each side and adds 12 above and 12 below.
    /// </summary>
    internal override int Measure(int width)
    {
        _height = ChatStyle.HeightOf(_text, ChatStyle.Small, width - 32);
        return _height + 24;
    }

    private readonly string _text;
    private int _height;

    internal override void Paint(ChatCanvas canvas, Rectangle slot)
    {
        TextRenderer.DrawText(canvas.G, _text, ChatStyle.Small,
            new Rectangle(slot.X + 16, slot.Y + 12, slot.Width - 32, _height), ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }
}

/// <summary>One candidate line: box to toggle, title to read, and a size that is unknown until measured.</summary>
internal sealed class CleanLine
{
    /// <summary>
    /// Bytes starts at -1, meaning not yet known. Cleaned starts false and the region rectangles
    /// start empty until something assigns them.
    /// </summary>
    public CleanLine(string id, string title, string sentence, bool ticked, bool yours)
    {
        Id = id;
        Title = title;
        Sentence = sentence;
        Ticked = ticked;
        Yours = yours;
        Bytes = -1;
    }

    internal string Id { get; }
    internal string Title { get; }
    internal string Sentence { get; set; }
    internal bool Ticked { get; set; }
    internal bool Yours { get; }
    /// <summary>What it takes; -1 while not yet known.</summary>
    internal long Bytes { get; set; }
    internal bool Cleaned { get; set; }
    /// <summary>Regions of its parts.</summary>
    internal Rectangle Box;
    internal Rectangle TickBox;
    internal Rectangle TitleBox;
    internal Rectangle SentenceBox;
    internal Rectangle SizeBox;
}
