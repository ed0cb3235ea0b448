/*
 * Lays out and paints a one-screen summary: a kicker, a headline and a lead paragraph, then a grid
 * of cards built from the given tiles, then a footer note beside a button. Arrange computes the
 * layout into cached rectangles and a hit-zone list whenever EnsureArranged sees a new size.
 * Painting, hit testing and SolidAreas all read those cached results. Mouse handlers track the
 * hovered and pressed zones, and a click that starts and ends on the same zone raises Chosen with
 * that tile's section, or with GotIt for the button. Escape and Enter raise GotIt too.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// Shown once after an update: a grid of cards, one per section, listing where each of the
/// old screens went, with a button to dismiss it.
/// </summary>
internal sealed class WhatsNewView : Control, IAmbientCanvas
{
    /// <summary>
    /// Index i here maps to _tileBoxes[i] after Arrange, and each tile's Section is also its
    /// hit-zone key.
    /// </summary>
    private readonly IReadOnlyList<WhatsNewTile> _tiles;
    private readonly string _kicker, _headline, _lead, _note;
    private readonly ChatButton _button;

    private static readonly Font Kicker = new("Segoe UI Semibold", 9f);
    private static readonly Font Headline = new("Segoe UI Semibold", 24f);
    private static readonly Font Lead = new("Segoe UI", 11.25f);
    private static readonly Font TileName = new("Segoe UI Semibold", 11.25f);
    private static Font ItemFont => ChatStyle.Small;

    private static string L(string en, string pt) => new AldaLor.Services.Text(en, pt).Value;

    private const int Side = 24, Foot = 40, Gap = 12, TilePad = 16, Radius = 14;
    private const int HeadRow = 22, ItemRow = 18, ItemGap = 4, ButtonHeight = 44;
    private const int GotIt = -1;                       // zone key of the button; tiles use their section

    private Rectangle _kickerBox, _headlineBox, _leadBox, _noteBox, _buttonBox;
    private readonly List<Rectangle> _tileBoxes = [];
    /// <summary>
    /// Hit zones in the order ZoneAt checks them: every tile box first, with the button box added
    /// last.
    /// </summary>
    private readonly List<(Rectangle Box, int Key)> _zones = [];
    /// <summary>
    /// Zone keys under the pointer and under a left press; null means no zone.
    /// </summary>
    private int? _hot, _down;
    /// <summary>
    /// The size the cached layout was built for; it is Empty until the first Arrange, so the first
    /// qualifying size always triggers one.
    /// </summary>
    private Size _arranged = Size.Empty;
    private int _columns = 4;

    internal WhatsNewView(IReadOnlyList<WhatsNewTile> tiles, string history, string settings, string about)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        TabStop = true;
        _tiles = tiles;
        _kicker = L("WHAT CHANGED", "O QUE MUDOU");
        _headline = L("The menu got smaller. Nothing is gone.", "O menu ficou menor. Nada sumiu.");
        _lead = L($"The {21} screens from before became {tiles.Count} sections. Here is where everything went:",
                 $"As {21} telas de antes viraram {tiles.Count} seções. Olha onde ficou cada coisa:");
        _note = L($"{history} and {settings} are still at the bottom of the menu. {about} now lives inside {settings}.",
                 $"{history} e {settings} continuam no fim do menu. O {about} agora fica dentro de {settings}.");
        _button = new ChatButton(L("Got it", "Entendi"), ChatButtonStyle.Filled, null);
    }

    internal static string Title => L("What's new", "Novidades");

    internal event EventHandler<int>? Chosen;

    internal IReadOnlyList<WhatsNewTile> Tiles => _tiles;

    /// <summary>Four unless the window is too narrow for four names to fit.</summary>
    internal int Columns { get { EnsureArranged(); return _columns; } }

    private void EnsureArranged()
    {
        // Layout reruns only when the size changed, and never below 200 px in either direction; at
        // smaller sizes the last layout is kept, or empty rectangles if none has run yet.
        if (_arranged == Size || Width < 200 || Height < 200) return;
        _arranged = Size;
        Arrange();
    }

    private void Arrange()
    {
        var width = Width - Side * 2;

        // Four columns wants every tile to be wide enough for its longest name.
        var need = 0;
        foreach (var t in _tiles)
        {
            // The 30 px matches the glyph column that PaintTile reserves before the title.
            need = Math.Max(need, 30 + ChatStyle.WidthOf(t.Title, TileName));
            foreach (var item in t.Items) need = Math.Max(need, ChatStyle.WidthOf(item, ItemFont));
        }
        // Example: Width 1000 gives width 952 and (952 - 36) / 4 = 229, so four columns are used
        // when need is at most 229 - 34 = 195. Otherwise the grid drops to two columns without
        // checking that two fit.
        _columns = (width - Gap * 3) / 4 >= need + TilePad * 2 + 2 ? 4 : 2;

        var tileWidth = (width - Gap * (_columns - 1)) / _columns;
        var inner = tileWidth - TilePad * 2;
        var headH = ChatStyle.HeightOf(_headline, Headline, width);
        var leadH = ChatStyle.HeightOf(_lead, Lead, width);
        // Height of the heading block above the grid: kicker row, headline, an 8 px gap and the
        // lead.
        var top = HeadRow + headH + 8 + leadH;

        // Four columns: each item gets its own line, so a card is as tall as its list.
        // Two columns: the items are joined into one sentence that wraps.
        var rows = (_tiles.Count + _columns - 1) / _columns;
        var heights = new int[rows];
        for (var i = 0; i < _tiles.Count; i++)
        {
            // In four columns, three items take 3 * 18 + 2 * 4 = 62 px, which makes the card 16 +
            // 32 + 62 + 16 = 126 px. Every card in a row takes the row's tallest height.
            var body = _columns == 4
                ? _tiles[i].Items.Count * ItemRow + Math.Max(_tiles[i].Items.Count - 1, 0) * ItemGap
                : ChatStyle.HeightOf(Sentence(_tiles[i]), ItemFont, inner);
            var height = TilePad + 32 + body + TilePad;
            heights[i / _columns] = Math.Max(heights[i / _columns], height);
        }
        var grid = heights.Sum() + Gap * Math.Max(rows - 1, 0);

        var buttonWidth = ChatStyle.WidthOf(_button.Text, _button.Font) + 56;
        // The note shares the footer row with the button and keeps at least 120 px even when the
        // button is wide.
        var noteWidth = Math.Max(width - buttonWidth - TilePad, 120);
        var noteHeight = ChatStyle.HeightOf(_note, ChatStyle.Small, noteWidth);
        var footHeight = Math.Max(ButtonHeight, noteHeight);

        // The full 24 px padding around the grid is used only when everything plus 48 px fits
        // above the bottom margin; otherwise it shrinks to 14 px.
        var minPad = Height - Foot >= top + grid + footHeight + 48 ? Side : 14;
        // Centres the whole block vertically within Height - Foot but never starts above 8 px, so
        // content that overflows runs off the bottom rather than the top.
        var y = Math.Max((Height - Foot - (top + grid + footHeight + minPad * 2)) / 2, 8);

        _kickerBox = new Rectangle(Side, y, width, TilePad);
        _headlineBox = new Rectangle(Side, y + HeadRow, width, headH);
        _leadBox = new Rectangle(Side, _headlineBox.Bottom + 8, width, leadH);
        y = _leadBox.Bottom + minPad;

        _tileBoxes.Clear();
        _zones.Clear();
        for (var i = 0; i < _tiles.Count; i++)
        {
            var row = i / _columns;
            var col = i % _columns;
            // y moves down only when a new row starts, by the previous row's height plus the gap,
            // so all cards in a row share a top edge.
            if (col == 0 && row > 0) y += heights[row - 1] + Gap;
            var box = new Rectangle(Side + col * (tileWidth + Gap), y, tileWidth, heights[row]);
            _tileBoxes.Add(box);
            _zones.Add((box, _tiles[i].Section));
        }

        // The rows check covers an empty tile list, where heights has no last element to read.
        y += (rows > 0 ? heights[^1] : 0) + minPad;
        // Note and button are each centred vertically inside the footer row, and the button is
        // right-aligned.
        _noteBox = new Rectangle(Side, y + (footHeight - noteHeight) / 2, noteWidth, noteHeight);
        _buttonBox = new Rectangle(Width - Side - buttonWidth, y + (footHeight - ButtonHeight) / 2,
                                   buttonWidth, ButtonHeight);
        _zones.Add((_buttonBox, GotIt));
    }

    private static string Sentence(WhatsNewTile tile) => string.Join("  ·  ", tile.Items);

    /// <summary>
    /// Arranges first so the rectangles match the current size. Card, note and button boxes are
    /// reported whole, while the three text boxes are narrowed to their measured text width.
    /// </summary>
    public IEnumerable<Rectangle> SolidAreas()
    {
        EnsureArranged();
        foreach (var box in _tileBoxes) yield return box;
        yield return _buttonBox;
        yield return _noteBox;

        // Only the words the eye rests on - the lines second to read stay in the ambient bed.
        var kicker = _kickerBox; kicker.Width = ChatStyle.WidthOf(_kicker, Kicker); yield return kicker;
        // Capped at the box width because a single-line measurement of wrapping text can exceed
        // the box.
        var head = _headlineBox; head.Width = Math.Min(ChatStyle.WidthOf(_headline, Headline), _headlineBox.Width);
        yield return head;
        var lead = _leadBox; lead.Width = Math.Min(ChatStyle.WidthOf(_lead, Lead), _leadBox.Width);
        yield return lead;
    }

    // ===== interaction =====

    private int? ZoneAt(Point point)
    {
        foreach (var (box, key) in _zones)
            if (box.Contains(point)) return key;
        return null;
    }

    private void SetHot(int? key)
    {
        // The cursor and repaint change only when the hot zone changes, so moving within one zone
        // costs nothing.
        if (key == _hot) return;
        _hot = key;
        Cursor = key is null ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SetHot(ZoneAt(e.Location)); }
    /// <summary>
    /// Clearing the press means a release after the pointer has left never counts as a click.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _down = null; SetHot(null); }

    // A pressed card is drawn darker until the button is released.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _down = ZoneAt(e.Location);
        if (_down is not null) Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        var key = ZoneAt(e.Location);
        var down = _down;
        _down = null;
        Invalidate();
        // Chosen fires only on a release over the same zone that took the press; pressing one card
        // and releasing on another card or on empty space does nothing.
        if (key is not null && key == down) Chosen?.Invoke(this, key.Value);
    }

    // Return and Escape both dismiss the screen.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Escape or Keys.Enter || base.IsInputKey(keyData);

    /// <summary>
    /// Sends the button's own key, so listeners see the same value as a click on the button. The
    /// IsInputKey override lets these keys reach this handler instead of being taken as dialog
    /// keys.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Escape or Keys.Enter)) return;
        e.Handled = true;
        Chosen?.Invoke(this, GotIt);
    }

    // ===== paint =====

    protected override void OnPaint(PaintEventArgs e)
    {
        // Arranges before drawing so every box follows the current size.
        EnsureArranged();
        var g = e.Graphics;
        using var bg = new SolidBrush(Theme.Background);
        g.FillRectangle(bg, ClientRectangle);
        // The ambient layer goes after the background fill and before any text or card, so content
        // sits on top of it.
        Ambient.Paint(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        TextRenderer.DrawText(g, _kicker, Kicker, _kickerBox, Theme.Accent,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, _headline, Headline, _headlineBox, Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        TextRenderer.DrawText(g, _lead, Lead, _leadBox, ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

        // Bounded by both counts because _tileBoxes stays empty until the first layout at 200 px
        // or more.
        for (var i = 0; i < _tiles.Count && i < _tileBoxes.Count; i++)
            PaintTile(g, _tiles[i], _tileBoxes[i]);

        TextRenderer.DrawText(g, _note, ChatStyle.Small, _noteBox, ChatStyle.Soft,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        ChatStyle.PaintButton(g, _button, _buttonBox, _hot == GotIt, _down == GotIt, true, 0);
    }

    private void PaintTile(Graphics g, WhatsNewTile tile, Rectangle box)
    {
        var hot = _hot == tile.Section;
        var pressed = _down == tile.Section;
        // Shrunk by 1 px so the outline's right and bottom edges stay inside the box.
        var fill = new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1);
        // Hover blends the card 4% toward the text colour, or 7% while also pressed. A pressed
        // card the pointer has left goes back to the plain fill.
        var fillColor = hot ? ColorMix.Blend(ChatStyle.Card, Theme.Text, pressed ? 0.07 : 0.04)
                            : ChatStyle.Card;
        using (var path = ChatStyle.Round(fill, Radius))
        using (var brush = new SolidBrush(fillColor))
        using (var ring = new Pen(hot ? ColorMix.Blend(ChatStyle.CardEdge, Theme.Accent, 0.6)
                                      : ChatStyle.CardEdge))
        {
            g.FillPath(brush, path);
            g.DrawPath(ring, path);
        }

        var left = box.X + TilePad;
        var top = box.Y + TilePad;
        var textWidth = box.Width - TilePad * 2;
        // The glyph gets a 26 px column starting 3 px left of the padding; the title starts at
        // left + 30, the same 30 px Arrange adds to each title width.
        TextRenderer.DrawText(g, tile.Glyph, ChatStyle.Glyph, new Rectangle(left - 3, top, 26, HeadRow),
                              Theme.Accent,
                              TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
                              | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, tile.Title, TileName,
                              new Rectangle(left + 30, top, textWidth - 30, HeadRow),
                              Theme.Text,
                              TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                              | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // These 32 px match the header allowance in Arrange's card height.
        top += 32;

        if (_columns == 4)
        {
            foreach (var item in tile.Items)
            {
                TextRenderer.DrawText(g, item, ItemFont,
                    new Rectangle(left, top, textWidth, ItemRow), ChatStyle.Soft,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                top += ItemRow + ItemGap;
            }
        }
        else
        {
            // The text box reaches down to the bottom padding plus 2 px of slack, so the wrapped
            // sentence fills the height Arrange measured for it.
            TextRenderer.DrawText(g, Sentence(tile), ItemFont,
                new Rectangle(left, top, textWidth, box.Bottom - TilePad - top + 2), ChatStyle.Soft,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}
