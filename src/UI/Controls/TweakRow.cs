using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>One toggle line inside the grouped card.
///
/// The row shows a title with a sentence beneath it, the kind of influence as a small tag, a help
/// button that requests the detail, and an animated switch on the right edge.</summary>
internal sealed class TweakRow : CardPanel
{
    static readonly Size SwitchSize = new(46, 26);
    static readonly Font TagFont = new("Segoe UI Semibold", 9f);
    const int Pad = 16;
    const int Gap = 14;
    const int Radius = 14;
    // Text block: title on top, the sentence (up to three lines) beneath, with the state tag,
    // the help button and the switch on the opposite edge.
    const int TitleTop = 11, TitleHeight = 20, HelpSize = 32, TagHeight = 22;
    const int MaxLines = 3;
    /// <summary>Word-wrapped, ellipsised and unpadded sentence text, laid out the way a text box would.</summary>
    const TextFormatFlags SentenceFormat = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis |
                                           TextFormatFlags.TextBoxControl |
                                           TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    static int _lineHeight;
    /// <summary>
    /// Computed lazily and cached for all rows, with a floor of 14 pixels so a degenerate
    /// measurement cannot collapse the sentence area.
    /// </summary>
    static int LineHeight => _lineHeight == 0 ? _lineHeight = Math.Max(ChatStyle.HeightOf("Ág", ChatStyle.Small, 400), 14) : _lineHeight;
    /// <summary>
    /// Top margin, title, a 2-pixel gap, the sentence, a matching bottom margin and 1 pixel for the
    /// divider; one 14-pixel line gives 11+20+2+14+11+1 = 59.
    /// </summary>
    static int RowHeight(int sentenceHeight) => TitleTop + TitleHeight + 2 + sentenceHeight + TitleTop + 1;

    readonly string _title, _sentence, _note, _tagText;
    readonly Color _tagColor;
    readonly Fader _position;
    bool _indeterminate, _checked, _first, _last, _detailOpen;
    Part _hot = Part.None;
    int _slide;
    int _arrangedWidth = -1;
    int _sentenceHeight;
    Rectangle _tagBox, _helpBox, _switchBox;

    // The note sits beside the title when there is room, so short rows do not gain an
    // avoidable second line.
    const int NoteGap = 12;
    // Below this width the row is not re-arranged.
    const int NarrowestRow = 320;
    int _titleWidth = -1;
    int _noteWidth;
    int _tagWidth;
    int _sentenceWidth;
    bool _noteBeside;
    // The sentence as drawn, with the note appended when it does not fit beside the title.
    string _shown = string.Empty;

    internal TweakRow(
        string title, string sentence, string? note, bool? state, TweakTag tag, string tagText)
    {
        _title = title;
        _sentence = sentence;
        _note = note;
        _tagText = tagText;
        _tagColor = tag switch { TweakTag.Advanced => Theme.Warning, TweakTag.Risky => Theme.Danger, _ => Theme.Success };
        _indeterminate = state is null;
        _checked = state == true;
        InitialState = _checked;
        _position = new Fader(this, 200, _checked ? 1 : 0);
        Margin = Padding.Empty;
        // This starts the row at one sentence line, which is only a provisional height.
        Height = RowHeight(LineHeight); // Arrange corrects this once the owning group reports its width.
        AccessibleName = title;
        AccessibleDescription = note is null ? sentence : $"{sentence} ({note})";
        AccessibleRole = AccessibleRole.CheckButton;
        // Set last so that size changes raised while the constructor runs do not reach Arrange
        // before the fields exist.
        _ready = true;
    }

    readonly bool _ready;

    internal object? Item { get; init; }

    /// <summary>The state measured when the dialog was built and at the last committed save.</summary>
    internal bool InitialState { get; private set; }
    internal bool DesiredState => _checked;
    internal bool HasChanged => _checked != InitialState;

    internal bool First { get => _first; set { if (_first != value) { _first = value; Invalidate(); } } }
    internal bool Last { get => _last; set { if (_last != value) { _last = value; Invalidate(); } } }
    internal bool DetailOpen { get => _detailOpen; set { if (_detailOpen != value) { _detailOpen = value; Invalidate(); } } }

    internal Rectangle HelpBounds { get { Arrange(); return _helpBox; } }

    internal event EventHandler? StateChanged;
    internal event EventHandler? DetailRequested;

    /// <summary>Mixed visual state plus refreshed baseline in one paint.</summary>
    internal void Reset(bool? state)
    {
        _indeterminate = state is null;
        InitialState = state == true;
        Mark(InitialState);
    }

    internal void Mark(bool value)
    {
        if (_checked != value)
        {
            _checked = value;
            // Animate only while the row is on screen; otherwise snap straight to the final value.
            if (IsHandleCreated && Visible)
                _position.To(value ? 1 : 0);
            else
                _position.Snap(value ? 1 : 0);
        }
        // The row is repainted even when the value is unchanged, because Reset may have changed
        // the mixed state or the baseline.
        Invalidate();
    }

    /// <summary>The width left for the text, measured from the tag that <see cref="Arrange"/>
    /// places at the right edge.</summary>
    int TextWidth => Math.Max(_tagBox.Left - Gap - Pad, 80);

    void Arrange()
    {
        // Arrange runs only once the constructor has finished, only when the width has changed,
        // and only at 320 pixels or more; narrower rows keep their last layout.
        if (!_ready || _arrangedWidth == Width || Width < NarrowestRow) return;
        _arrangedWidth = Width;

        // The text widths do not depend on the row width, so they are measured once.
        if (_titleWidth < 0)
        {
            _titleWidth = ChatStyle.WidthOf(_title, ChatStyle.BodyStrong);
            _noteWidth = _note is null ? 0 : ChatStyle.WidthOf(_note, ChatStyle.Tiny);
            _tagWidth = ChatStyle.WidthOf(_tagText, TagFont) + Pad + 1;
            _sentenceWidth = ChatStyle.WidthOf(_sentence, ChatStyle.Small);
        }
        // The switch keeps the right edge, with the help button and the state tag to its left.
        var right = Width - Pad;
        // Every box starts at Y = 0; the vertical positions are set at the end, once the row
        // height is known.
        _switchBox = new Rectangle(right - SwitchSize.Width, 0, SwitchSize.Width, SwitchSize.Height);
        _helpBox = new Rectangle(_switchBox.Left - Gap - HelpSize, 0, HelpSize, HelpSize);
        _tagBox = new Rectangle(_helpBox.Left - Gap - _tagWidth, 0, _tagWidth, TagHeight);

        // The note follows the title on the same line when both fit; otherwise it is appended
        // to the sentence.
        _noteBeside = _note is not null && _titleWidth + NoteGap + _noteWidth + 4 <= TextWidth;
        _shown = _note is null || _noteBeside ? _sentence : $"{_sentence}  ·  {_note}";

        var lineHeight = LineHeight;
        var lines = 1;
        // The reference check detects an appended note; a sentence measured narrower than the text
        // width is known to fit on one line without a wrapped measurement.
        if (!ReferenceEquals(_shown, _sentence) || _sentenceWidth > TextWidth)
            lines = Math.Clamp((ChatStyle.HeightOf(_shown, ChatStyle.Small, TextWidth) + lineHeight - 1) / lineHeight, 1, MaxLines);
        _sentenceHeight = lines * lineHeight;

        // The pitch follows the text, so a wrapped row never draws a line through the sentence
        // below it and the card grows by the same amount as the row inside it.
        var height = RowHeight(_sentenceHeight);
        // The height is assigned only when it differs, because setting it raises OnSizeChanged and
        // comes back into Arrange.
        if (Height != height) Height = height;

        // The 1-pixel divider at the bottom is excluded, so the controls are centred in the space
        // above it.
        _switchBox.Y = (height - 1 - SwitchSize.Height) / 2;
        _helpBox.Y = (height - 1 - HelpSize) / 2;
        _tagBox.Y = (height - 1 - TagHeight) / 2;
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }

    internal override void SetRevealOffset(int offset)
    {
        // Negative offsets clamp to zero, so the content never slides above its resting place.
        offset = Math.Max(offset, 0);
        if (offset == _slide) return;
        _slide = offset;
        Invalidate();
    }

    enum Part { None, Help, Switch }

    Part PartAt(Point point)
    {
        // Slop around the help ring so it is not a two-pixel target.
        if (Rectangle.Inflate(_helpBox, 4, 6).Contains(point)) return Part.Help;
        // The help box is tested first, so where the two inflated areas overlap, the help button
        // wins.
        if (Rectangle.Inflate(_switchBox, 6, 10).Contains(point)) return Part.Switch;
        return Part.None;
    }

    void SetHot(Part part)
    {
        if (part == _hot) return;
        _hot = part;
        Cursor = part == Part.None ? Cursors.Default : Cursors.Hand;
        // Only the right edge holds anything clickable, so only that part is repainted.
        Invalidate(Rectangle.FromLTRB(_helpBox.Left - 4, 0, Width, Height));
    }

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SetHot(PartAt(e.Location)); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHot(Part.None); }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;

        switch (PartAt(e.Location))
        {
            case Part.Help: DetailRequested?.Invoke(this, EventArgs.Empty); break;
            case Part.Switch:
                // The visual state changes before listeners are told, so handlers that read
                // DesiredState or HasChanged see the new value.
                Mark(!_checked);
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paint arranges first, because a row that has not yet been sized may be painted before
        // OnSizeChanged runs.
        Arrange();
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var backdrop = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(backdrop, ClientRectangle);

        // Inner rows extend the card past their own edges, so only the first and last rows
        // show rounded corners.
        const int overshoot = Radius + 6;
        var top = _first ? 0 : -overshoot;
        var bottom = _last ? Height - 1 : Height + overshoot;
        var card = new Rectangle(0, top, Width - 1, bottom - top);

        // A flash briefly tints the card towards the flash colour.
        var face = ChatStyle.Card;
        // Tiny flash amounts are skipped; the tint is capped at 16% of the flash colour.
        if (FlashAmount > 0.001)
            face = ColorMix.Blend(face, FlashColor, FlashAmount * 0.16);

        using (var path = ChatStyle.Round(card, Radius))
        {
            using (var fill = new SolidBrush(face))
                g.FillPath(fill, path);
            using (var border = new Pen(ChatStyle.CardEdge))
                g.DrawPath(border, path);
        }

        // A hairline between rows, inset so it does not kiss the rounded edge.
        if (!_last)
            using (var divider = new SolidBrush(Theme.Line))
                g.FillRectangle(divider, 1, Height - 1, Width - 2, 1);

        // A pending change shows as an accent mark at the leading edge.
        if (HasChanged)
        {
            // The accent bar does not depend on the reveal offset for its size: it keeps 10 pixels
            // above and 11 below, with a minimum height of 6.
            using var bar = ChatStyle.Round(new Rectangle(1, 10 + _slide, 3, Math.Max(Height - 21, 6)), 1);
            using var fill = new SolidBrush(Theme.Accent);
            g.FillPath(fill, bar);
        }

        // Everything below moves with the reveal offset, so the whole block reveals as one.
        var slide = _slide;

        var textWidth = TextWidth;
        TextRenderer.DrawText(g, _title, ChatStyle.BodyStrong,
            new Rectangle(Pad, TitleTop + slide, textWidth, TitleHeight), Theme.Text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        if (_noteBeside)
        {
            var noteLeft = Pad + _titleWidth + NoteGap;
            using (var dot = new SolidBrush(ChatStyle.Quiet))
                g.FillEllipse(dot, noteLeft - 8, TitleTop + slide + 10, 3, 3);
            // The note's width runs from noteLeft to the end of the text area, so it truncates
            // instead of running into the tag.
            TextRenderer.DrawText(g, _note!, ChatStyle.Tiny,
                new Rectangle(noteLeft, TitleTop + slide + 1, Pad + textWidth - noteLeft, TitleHeight), ChatStyle.Quiet,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        TextRenderer.DrawText(g, _shown, ChatStyle.Small,
            new Rectangle(Pad, TitleTop + TitleHeight + 2 + slide, textWidth, _sentenceHeight), ChatStyle.Soft,
            SentenceFormat);
        PaintTag(g, Offset(_tagBox, slide), face);
        PaintHelp(g, Offset(_helpBox, slide), face);
        PaintSwitch(g, Offset(_switchBox, slide));
    }

    static Rectangle Offset(Rectangle box, int dy) => new Rectangle(box.X, box.Y + dy, box.Width, box.Height);

    // A quiet ring and plain colored text.
    void PaintTag(Graphics g, Rectangle box, Color face)
    {
        using (var path = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), 6))
        using (var pen = new Pen(ColorMix.Blend(face, _tagColor, 0.42)))
            g.DrawPath(pen, path);

        TextRenderer.DrawText(g, _tagText, TagFont, box, _tagColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    void PaintHelp(Graphics g, Rectangle box, Color face)
    {
        var expanded = _detailOpen || _hot == Part.Help;
        var disc = new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1);

        if (expanded)
            using (var fill = new SolidBrush(ColorMix.Blend(face, Theme.Text, _detailOpen ? 0.12 : 0.07)))
                g.FillEllipse(fill, disc);
        using (var ring = new Pen(_detailOpen ? Theme.Accent : expanded ? ColorMix.Blend(ChatStyle.Edge, Theme.Accent, 0.6) : ChatStyle.Edge))
            g.DrawEllipse(ring, disc);

        // Nudged right a pixel: the question mark sits off-centre otherwise.
        TextRenderer.DrawText(g, "?", ChatStyle.TextStrong,
            new Rectangle(box.X + 1, box.Y, box.Width, box.Height - 1),
            expanded ? Theme.Text : ChatStyle.Soft,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    void PaintSwitch(Graphics g, Rectangle box)
    {
        // A mixed state is shown only until the user toggles the switch; after that the Fader
        // drives the position.
        var indeterminate = _indeterminate && !HasChanged;
        var state = indeterminate ? 0d : _position.Value;
        // The track is a capsule whose fill blends from the off colour to the accent with this
        // row's Fader, so on/off is one animation.
        var offTrack = _hot == Part.Switch ? ColorMix.Blend(ChatStyle.Edge, Theme.Text, 0.12) : ChatStyle.Edge;
        var rect = new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1);
        using (var track = ChatStyle.Round(rect, rect.Height / 2))
        using (var fill = new SolidBrush(ColorMix.Blend(offTrack, Theme.Accent, state)))
            g.FillPath(fill, track);

        // The thumb is 19 pixels wide and leaves 3 pixels each side, so a 46-pixel switch gives
        // 46-20-6 = 20 pixels of travel.
        var travel = box.Width - TitleHeight - 6;
        var x = box.X + 3 + (float)(travel * state);
        // A mixed switch uses the muted colour; the on state blends the thumb to white.
        var closedThumb = ColorMix.Blend(indeterminate ? Theme.TextMuted : ColorMix.Blend(Theme.TextMuted, Color.White, 0.62), Color.White, state);
        using var thumb = new SolidBrush(closedThumb);
        g.FillEllipse(thumb, x, box.Y + 3, 19f, 19f);
    }
}
