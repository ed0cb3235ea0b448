using System.Drawing.Drawing2D;
using AldaLor.Services;

namespace AldaLor.UI.Controls;

/// <summary>
/// A titled leather card listing games. It has a header row (title, add button and on/off switch),
/// the leather list card with one row per game, and an optional note under the card.
///
/// Only the list card is solid canvas; everything around it lets the background read through.
/// Each row's action button keeps <see cref="ClearBelowButtons"/> of space below it, measured from
/// the button's real box, so whatever sits under the surface can't cover an enabled button.
/// </summary>
internal sealed class GameList : PaintedCard, IAmbientCanvas
{
    private const int Pad = 16, HeaderHeight = 32, HeaderGap = 10, RowHeight = 56, Tile = 36, Inner = 14;
    private const int MascotColumn = 150;

    /// <summary>Space kept clear below the lowest row button when the surface is measured.</summary>
    internal int ClearBelowButtons { get; init; }

    private readonly string _heading, _autoLabel, _note;
    private readonly ChatButton _add;
    private readonly PaintedSwitch _auto;
    private Rectangle _headingBox, _addBox, _autoBox, _cardBox, _noteBox;
    private List<GameEntry> _rows = new();

    /// <summary>One header (title + add + on/off switch) and one leather list card. The optional
    /// caveat sits below the card; pass <c>""</c> when a caller has nothing to say.</summary>
    internal GameList(string heading, string add, string autoLabel, bool auto, string note)
    {
        _heading = heading; _autoLabel = autoLabel; _note = note;
        _add = new(add, ChatButtonStyle.Small); _auto = new(this, auto);
        AccessibleName = heading;
        AccessibleRole = AccessibleRole.Grouping;
        Ready();
    }

    /// <summary>Clicking the add button.</summary>
    internal event EventHandler? AddClicked;

    /// <summary>The switch's new state.</summary>
    internal event Action<bool>? AutoToggled;

    /// <summary>Rows, top to bottom. Replacing them re-lays the surface, since a list card growing
    /// a row pushes the note down and the card's solid area must grow with it.</summary>
    internal void SetRows(IReadOnlyList<GameEntry> rows)
    { _rows = new(rows); Rearrange(); }

    /// <summary>
    /// Setting the switch from outside does not raise AutoToggled; only a click does.
    /// </summary>
    internal void SetAuto(bool on) => _auto.Set(on);

    /// <summary>Where row <paramref name="row"/>'s action button is drawn, in this surface.
    /// Empty when the caller hid it. Lets the page chain the next card — sized by content,
    /// measured — below the buttons rather than against a guess of where they sit.</summary>
    internal Rectangle ButtonBoxOf(int row) =>
        row >= 0 && row < _rows.Count ? _rows[row].ButtonBox : Rectangle.Empty;

    /// <summary>Bottom edge of the lowest row button, in this surface; 0 when there are no
    /// buttons to account for.</summary>
    internal int LastButtonBottom
    {
        get
        {
            int bottom = 0;
            foreach (var row in _rows)
                if (!row.ButtonBox.IsEmpty) bottom = Math.Max(bottom, row.ButtonBox.Bottom);
            return bottom;
        }
    }

    /// <summary>The leather list card — the surface's only solid zone. The header, the gaps and
    /// the note are transparent, so the background shows through.</summary>
    public IEnumerable<Rectangle> SolidAreas()
    { yield return _cardBox; }

    protected override int Arrange(int width)
    {
        var switchSize = PaintedSwitch.Size;
        int titleW = ChatStyle.WidthOf(_heading, ChatStyle.SmallStrong);
        _headingBox = new(0, 0, titleW + 4, HeaderHeight);
        _addBox = new(titleW + 12, 0, _add.Width, HeaderHeight); Zone(_addBox, _add);
        int labelW = ChatStyle.WidthOf(_autoLabel, ChatStyle.Small) + 2;
        int switchX = width - switchSize.Width;
        int y;
        // The label and switch sit on the header line only when they fit after the add button with
        // 24 px before the label and 12 px before the switch; otherwise they drop to a line of
        // their own at y = 40.
        if (_addBox.Right + 24 + labelW + 12 + switchSize.Width <= width)
        {
            _auto.Box = new(switchX, (HeaderHeight - switchSize.Height) / 2,
                            switchSize.Width, switchSize.Height);
            _autoBox = new(switchX - 12 - labelW, 0, labelW, HeaderHeight);
            y = HeaderHeight;
        }
        else
        {
            _auto.Box = new(switchX, 40, switchSize.Width, switchSize.Height);
            // On the narrow line the label is clamped so that it always ends 12 px short of the
            // switch.
            _autoBox = new(0, 40, Math.Min(labelW, switchX - 12), switchSize.Height);
            y = _auto.Box.Bottom;
        }
        // The label and the switch's hit box both map to the switch, so clicking the words toggles
        // it as well.
        Zone(_autoBox, _auto); Zone(_auto.HitBox, _auto);
        y += HeaderGap;

        // Rows are 56 px tall and share 1 px dividers, so three rows take 3*56 + 2 = 170 px; an
        // empty list still reserves one row's height so the card keeps its size.
        int rowsH = Math.Max(_rows.Count, 1) * RowHeight + (Math.Max(_rows.Count, 1) - 1);
        // Two extra pixels leave a 1 px border above the first row and below the last.
        _cardBox = new(0, y, width, rowsH + 2);
        int ry = y + 1;
        foreach (var row in _rows)
        {
            row.Box = new(0, ry, width, RowHeight);
            // Always reset: flipping Button between present and absent must not leave a stale box.
            row.ButtonBox = Rectangle.Empty;
            // A row with a WholeRow action is clickable across its whole width and never gets a
            // button zone, even when it also has a Button.
            if (row.WholeRow is not null) Zone(row.Box, row);
            else if (row.Button is { } b)
            {
                // A disabled button keeps its size and place in layout but takes no click.
                int bh = b.Width;
                // The button is right-aligned with Pad to spare and centred vertically in the row.
                row.ButtonBox = new(width - Pad - bh, ry + (RowHeight - b.Height) / 2,
                                    bh, b.Height);
                if (b.Enabled) Zone(row.ButtonBox, b);
            }
            ry += RowHeight + 1;
        }

        // On widths of 640 px or more the note gives up MascotColumn on the right; narrower, it
        // spans nearly the full width.
        int noteW = width >= 640 ? width - MascotColumn : width - 4;
        int noteH = _note.Length == 0 ? 0 : ChatStyle.HeightOf(_note, ChatStyle.Tiny, noteW);
        _noteBox = new(2, _cardBox.Bottom + HeaderGap, noteW, noteH);
        // With no note the surface ends at the card; with a note it ends 2 px below the note.
        int solidBottom = noteH == 0 ? _cardBox.Bottom : _noteBox.Bottom + 2;
        // The surface reaches at least ClearBelowButtons below the lowest row button.
        int lastBtn = LastButtonBottom;
        // The ButtonBox values used here are the ones assigned in the loop above, so
        // LastButtonBottom has to be read after that loop.
        return lastBtn == 0 ? solidBottom : Math.Max(solidBottom, lastBtn + ClearBelowButtons);
    }

    protected override void OnZoneClicked(object key)
    {
        if (ReferenceEquals(key, _add)) { AddClicked?.Invoke(this, EventArgs.Empty); return; }
        // The switch is flipped first, so the event carries the new state.
        if (ReferenceEquals(key, _auto)) { _auto.Set(!_auto.On); AutoToggled?.Invoke(_auto.On); return; }
        // A row's zone is only registered when WholeRow is set, so this invoke reaches the
        // expander.
        if (key is GameEntry row) { row.WholeRow?.Invoke(); return; }
        base.OnZoneClicked(key);
    }

    protected override void PaintContent(Graphics g, int dy)
    {
        TextRenderer.DrawText(g, _heading, ChatStyle.SmallStrong, _headingBox, ChatStyle.Soft, ChatStyle.LeftEnd);
        PaintButton(g, _add, _addBox, 0, 0);
        TextRenderer.DrawText(g, _autoLabel, ChatStyle.Small, _autoBox, Theme.Text, ChatStyle.LeftEnd);
        _auto.Paint(g, 0, IsHot(_auto));

        PaintCard(g, _cardBox);
        int textLeft = Pad + Tile + Inner;
        for (int row = 0; row < _rows.Count; row++)
        {
            var r = _rows[row];
            int top = r.Box.Y + dy;
            // Dividers go under every row except the last, which already sits on the card's bottom
            // edge.
            if (row < _rows.Count - 1) PaintRule(g, 1, r.Box.Bottom, Width - 2);
            if (r.WholeRow is not null)
            {
                // This names the row text box b; it is separate from the row Button, which this
                // branch never paints.
                var b = new Rectangle(Pad, top, Width - HeaderHeight - 24, RowHeight);
                var hot = IsHot(r);
                TextRenderer.DrawText(g, r.Name, ChatStyle.SmallStrong, b,
                    hot ? Theme.Text : ChatStyle.Soft, ChatStyle.LeftEnd);
                // A chevron in place of a button: pointing down when closed, up when open.
                // It's an expander, not an action.
                using var pen = new Pen(hot ? Theme.Text : ChatStyle.Quiet, 1.6f)
                { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                int x = Pad + ChatStyle.WidthOf(r.Name, ChatStyle.SmallStrong) + 14;
                int cy = top + RowHeight / 2 + 1;
                // A negative dir flips the chevron: the tip is drawn at cy + dir, so it points up
                // when the row is open.
                int dir = r.Open ? -2 : 2;
                g.DrawLines(pen, new[]
                {
                    new Point(x - 4, cy - dir), new Point(x, cy + dir), new Point(x + 4, cy - dir),
                });
                continue;
            }
            var tile = new Rectangle(Pad, top + HeaderGap, Tile, Tile);
            PaintWell(g, tile, 9);
            TextRenderer.DrawText(g, AppPicker.Initial(r.Name), ChatStyle.TextStrong, tile,
                ChatStyle.Soft, ChatStyle.Center);
            // Name and status stop 14 px before the button, but never get narrower than 60 px.
            int textW = Math.Max((r.ButtonBox.IsEmpty ? Width - Pad : r.ButtonBox.Left - 14) - textLeft, 60);
            TextRenderer.DrawText(g, r.Name, ChatStyle.BodyStrong,
                new Rectangle(textLeft, top + 8, textW, 20), Theme.Text, ChatStyle.LeftEnd);
            TextRenderer.DrawText(g, r.Status, ChatStyle.Small,
                new Rectangle(textLeft, top + 29, textW, 18), ChatStyle.Soft, ChatStyle.LeftEnd);
            if (r.Button is { } b2) PaintButton(g, b2, r.ButtonBox, dy);
        }
        if (_note.Length > 0)
            TextRenderer.DrawText(g, _note, ChatStyle.Tiny, _noteBox, ChatStyle.Quiet, ChatStyle.TopLeft);
    }
}
