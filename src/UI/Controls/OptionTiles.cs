using System.Drawing;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A group of options under a heading: a grid of option tiles, each a white
/// well with an icon, a bold title, a gray explanation, and — where one
/// exists — a quiet blue learn-more link, with its own switch at the right.
/// Two columns once there is room for the pair, one when there is not.
/// </summary>
internal sealed class OptionTiles : PaintedCard, IAmbientCanvas
{
    /// <summary>One option: its icon, title, explanation, optional learn-more link and switch.</summary>
    private sealed class Tile
    {
        /// <summary>
        /// A tile copies what it needs from its spec; only the explanation can change afterwards,
        /// through SetSentence.
        /// </summary>
        internal Tile(OptionSpec spec, PaintedSwitch toggle)
        {
            Icon = spec.Icon;
            Title = spec.Title;
            Link = spec.Link;
            Switch = toggle;
            // A fresh object per tile, so a click on the link zone can be told apart from every
            // other tile's link by reference.
            LinkKey = new object();
            Sentence = spec.Sentence;
            // Shown starts as the raw explanation and is replaced by the balanced form on every
            // Arrange.
            Shown = spec.Sentence;
            // -1 marks the title and link as not yet measured; Arrange measures them once and
            // keeps the result.
            TitleWidth = -1;
        }

        internal readonly LineIcon Icon;
        internal readonly string Title;
        internal readonly string? Link;
        internal readonly PaintedSwitch Switch;
        internal readonly object LinkKey;
        internal string Sentence;
        internal string Shown;
        internal Rectangle Box;
        internal Rectangle WellBox;
        internal Rectangle TitleBox;
        internal Rectangle SentenceBox;
        internal Rectangle LinkBox;
        internal int TextHeight;
        internal int SentenceHeight;
        internal int TitleWidth;
        internal int LinkWidth;
        internal bool LinkBeside;
    }

    private const int Pad = 16;
    private const int PadY = 14;
    private const int Gap = 10;
    private const int Well = 40;
    private const int Inner = 14;
    private const int TitleHeight = 20;
    private const int LinkHeight = 18;
    private const int HeadingHeight = 18;
    private const int HeadingGap = 10;

    /// <summary>The width from which the tiles sit in two columns.</summary>
    private const int TwoColumnsFrom = 780;

    /// <summary>An explanation is given at most this many lines; longer text
    /// is cut off with an ellipsis.</summary>
    private const int MaxLines = 3;

    private readonly string _heading;
    /// <summary>
    /// Shared by every card of this kind; zero means not measured yet.
    /// </summary>
    private static int _lineHeight;

    private readonly System.Collections.Generic.List<Tile> _tiles = [];

    internal OptionTiles(string heading, System.Collections.Generic.IReadOnlyList<OptionSpec> specs)
    {
        _heading = heading;
        // The tile order follows the spec order, and that position is the index the events report.
        foreach (var spec in specs) _tiles.Add(new Tile(spec, new PaintedSwitch(this, spec.On)));
        AccessibleName = heading;
        AccessibleRole = AccessibleRole.Grouping;
        Ready();
    }

    /// <summary>A switch changed by hand: the tile's position, and whether it is on.</summary>
    internal event System.Action<int, bool>? Toggled;

    /// <summary>A tile's learn-more link: the tile's position.</summary>
    internal event System.Action<int>? LinkClicked;

    internal bool IsOn(int index) => _tiles[index].Switch.On;

    /// <summary>Put a switch where the tool put it — no event, no re-measure.</summary>
    internal void SetOn(int index, bool on) => _tiles[index].Switch.Set(on);

    /// <summary>A tile's explanation, replaced; the card re-measures when it changes.</summary>
    internal void SetSentence(int index, string sentence)
    {
        // An unchanged explanation skips the re-measure, so repeated updates with the same text
        // cost nothing.
        if (_tiles[index].Sentence == sentence) return;
        _tiles[index].Sentence = sentence;
        Rearrange();
    }

    /// <summary>
    /// The bounds of the tiles, which the ambient canvas treats as solid.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Rectangle> SolidAreas()
    {
        foreach (var tile in _tiles) yield return tile.Box;
    }

    /// <summary>
    /// Measured once on first use from a sample with an accent and a descender, and never taken
    /// below 14 pixels.
    /// </summary>
    private static int LineHeight =>
        _lineHeight == 0 ? _lineHeight = System.Math.Max(ChatStyle.HeightOf("Ág", ChatStyle.Small, 400), 14) : _lineHeight;

    /// <summary>
    /// A sentence too wide for one line but not for two is broken at the space
    /// that keeps the wider of its two lines narrowest, taken at the first
    /// space among equals. Any other sentence is returned as it is.
    /// </summary>
    private static string Balanced(string sentence, int width)
    {
        var whole = ChatStyle.WidthOf(sentence, ChatStyle.Small);
        // Text that already fits is left alone. Text wider than 1.8 times the width cannot be
        // split into two lines that both fit, so it is left to wrap by itself.
        if (whole <= width || whole > width * 1.8) return sentence;
        var best = -1;
        var bestWorst = int.MaxValue;
        // Starts at the first space past index 0, so a leading space is never a break point.
        for (var space = sentence.IndexOf(' '); space > 0; space = sentence.IndexOf(' ', space + 1))
        {
            var first = ChatStyle.WidthOf(sentence[..space], ChatStyle.Small);
            var rest = ChatStyle.WidthOf(sentence[(space + 1)..], ChatStyle.Small);
            var worst = System.Math.Max(first, rest);
            // The strict less-than keeps the earliest space when two breaks give the same widest
            // line.
            if (worst <= width && worst < bestWorst) { best = space; bestWorst = worst; }
        }
        return best >= 0 ? string.Concat(sentence.Substring(0, best), "\n", sentence.Substring(best + 1)) : sentence;
    }

    protected override int Arrange(int width)
    {
        var columns = width >= TwoColumnsFrom ? 2 : 1;
        var pad = Pad;
        var gap = Inner;
        foreach (var tile in _tiles)
        {
            // Title and link widths do not depend on the card width, so they are measured only
            // once per tile.
            if (tile.TitleWidth >= 0) continue;
            tile.TitleWidth = ChatStyle.WidthOf(tile.Title, ChatStyle.BodyStrong);
            // The 2 extra pixels leave room for the underline, which is drawn 3 pixels short of
            // this width.
            tile.LinkWidth = tile.Link == null ? 0 : ChatStyle.WidthOf(tile.Link, ChatStyle.SmallStrong) + 2;
        }

        // Below the turn, two columns are still used, with tighter padding,
        // when every title fits beside its switch in half the width.
        if (columns == 1)
        {
            // This is half the width after a 10-pixel column gap, less the tight padding on both
            // sides, the icon well, both gaps and the switch. At 600 pixels it is 295 - 12 - 40 -
            // 10 - 10 - switch - 12.
            var tight = (width - 2 * 5) / 2 - (Pad - 4) - Well - Gap - Gap - PaintedSwitch.Size.Width - (Pad - 4);
            // An empty card stays in one column.
            if (_tiles.Count > 0 && _tiles.TrueForAll(tile => tile.TitleWidth + 2 <= tight))
            {
                columns = 2;
                pad = Pad - 4;
                gap = Gap;
            }
        }

        var cell = (width - 10 * (columns - 1)) / columns;
        // The text column never falls below 80 pixels, even when the cell is too narrow to hold
        // it.
        var textWidth = System.Math.Max(cell - pad - Well - gap - gap - PaintedSwitch.Size.Width - pad, 80);
        var lineHeight = LineHeight;
        var y = HeadingHeight + HeadingGap;

        for (var row = 0; row < _tiles.Count; row += columns)
        {
            var count = System.Math.Min(columns, _tiles.Count - row);
            var band = 0;
            for (var slot = 0; slot < count; slot++)
            {
                var tile = _tiles[row + slot];
                tile.Shown = Balanced(tile.Sentence, textWidth);
                var size = ChatStyle.HeightOf(tile.Shown, ChatStyle.Small, textWidth);
                // Rounds the measured height up to whole lines and keeps it between one and
                // MaxLines lines. For example, 50 pixels at 16 per line gives 4 lines, which is
                // cut to 3, so 48 pixels.
                tile.SentenceHeight = System.Math.Clamp((size + lineHeight - 1) / lineHeight, 1, MaxLines) * lineHeight;

                // A link that fits beside the title rides up there rather than
                // taking a line of its own.
                tile.LinkBeside = tile.Link != null && tile.TitleWidth + 12 + tile.LinkWidth <= textWidth;
                tile.TextHeight = TitleHeight + 2 + tile.SentenceHeight
                                  + (tile.Link != null && !tile.LinkBeside ? 4 + LinkHeight : 0);
                // The tile is never shorter than the icon well, even when its text is shorter.
                var height = PadY + System.Math.Max(Well, tile.TextHeight) + PadY;
                // Every tile in a row takes the height of the tallest one, so the tiles in a row
                // line up.
                band = System.Math.Max(band, height);
            }
            for (var slot = 0; slot < count; slot++)
            {
                var tile = _tiles[row + slot];
                var left = slot * (cell + 10);
                var textLeft = left + pad + Well + gap;
                // The text block is centred vertically within the row's shared height.
                var centred = y + (band - tile.TextHeight) / 2;
                tile.Box = new Rectangle(left, y, cell, band);
                tile.WellBox = new Rectangle(left + pad, y + (band - Well) / 2, Well, Well);
                tile.TitleBox = new Rectangle(textLeft, centred,
                    tile.LinkBeside ? System.Math.Min(tile.TitleWidth + 2, textWidth) : textWidth, TitleHeight);
                tile.SentenceBox = new Rectangle(textLeft, centred + TitleHeight + 2, textWidth, tile.SentenceHeight);
                if (tile.Link != null)
                {
                    tile.LinkBox = tile.LinkBeside
                        ? new Rectangle(textLeft + System.Math.Min(tile.TitleWidth + 2, textWidth) + 10, centred + 1,
                            tile.LinkWidth, TitleHeight)
                        : new Rectangle(textLeft, tile.SentenceBox.Bottom + 4, tile.LinkWidth, LinkHeight);
                    // The link's click area is 8 pixels wider and 5 pixels taller on each side
                    // than the drawn text.
                    Zone(Rectangle.Inflate(tile.LinkBox, 8, 5), tile.LinkKey);
                }
                var toggle = PaintedSwitch.Size;
                tile.Switch.Box = new Rectangle(left + cell - pad - toggle.Width, y + (band - toggle.Height) / 2,
                    toggle.Width, toggle.Height);
                Zone(tile.Switch.HitBox, tile.Switch);
            }
            y += band + 10;
        }
        // Takes back the gap added after the last row. An empty card ends just below the heading
        // gap.
        return y - 10;
    }

    protected override void OnZoneClicked(object? key)
    {
        for (var index = 0; index < _tiles.Count; index++)
        {
            var tile = _tiles[index];
            // The switch is flipped before the event fires, so handlers see the new state.
            if (key == tile.Switch) { tile.Switch.Set(!tile.Switch.On); Toggled?.Invoke(index, tile.Switch.On); return; }
            if (key == tile.LinkKey) { LinkClicked?.Invoke(index); return; }
        }
    }

    protected override void PaintContent(Graphics g, int dy)
    {
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                     | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        const TextFormatFlags wrapped = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                                        | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix
                                        | TextFormatFlags.WordBreak;
        TextRenderer.DrawText(g, _heading, ChatStyle.SmallStrong, new Rectangle(0, 0, Width, HeadingHeight),
            ChatStyle.Soft, line);
        foreach (var tile in _tiles)
        {
            PaintCard(g, tile.Box);
            var well = Shift(tile.WellBox, dy);
            PaintWell(g, well, 10);
            LineIcons.Draw(g, tile.Icon, new Rectangle(well.X + Gap, well.Y + Gap, TitleHeight, TitleHeight),
                ChatStyle.Soft, 1.8f);
            TextRenderer.DrawText(g, tile.Title, ChatStyle.BodyStrong, Shift(tile.TitleBox, dy), Theme.Text, line);
            TextRenderer.DrawText(g, tile.Shown, ChatStyle.Small, Shift(tile.SentenceBox, dy), ChatStyle.Soft, wrapped);
            if (tile.Link != null)
            {
                var hot = IsHot(tile.LinkKey);
                var box = Shift(tile.LinkBox, dy);
                var ink = hot ? Theme.Text : ColorMix.Blend(Theme.Accent, Theme.Text, 0.35);
                TextRenderer.DrawText(g, tile.Link, ChatStyle.SmallStrong, box, ink, line);
                using var rule = new Pen(hot ? ink : ColorMix.Blend(Face, ink, 0.55));
                // The underline sits 9 pixels below the centre of the link box.
                var underline = box.Y + box.Height / 2 + 9;
                g.DrawLine(rule, box.X, underline, box.X + tile.LinkWidth - 3, underline);
            }
            tile.Switch.Paint(g, dy, IsHot(tile.Switch));
        }
    }
}
