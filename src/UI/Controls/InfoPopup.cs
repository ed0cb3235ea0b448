using System.Drawing.Drawing2D;

namespace AldaLor.UI.Controls;

/// <summary>How one line of a popup reads.</summary>
internal enum PopupLineKind
{
    /// <summary>Plain running text.</summary>
    Text,
    /// <summary>Bold text.</summary>
    Strong,
    /// <summary>A small caption over what follows.</summary>
    Label,
    /// <summary>An item with a dot; the aside, when given, is pinned to the right.</summary>
    Bullet,
    /// <summary>Something reassuring, with a tick.</summary>
    Good,
    /// <summary>Something to mind, in the warning colour.</summary>
    Warning,
    /// <summary>A soft remark.</summary>
    Note,
    /// <summary>Muted small print.</summary>
    Faint,
    /// <summary>A hairline between groups.</summary>
    Rule,
}

/// <summary>One line of an <see cref="InfoPopup"/>; <paramref name="Aside"/> is a short value at its right end.</summary>
internal sealed record PopupLine(PopupLineKind Kind, string Text, string? Aside = null);

/// <summary>
/// The card that floats over a page to ask or to explain: a heading, lines of several kinds,
/// and chat buttons at the foot. It is part of the page, not a window; the page places it with
/// <see cref="PopAt"/> and learns it went away through <see cref="Closed"/>.
/// </summary>
internal sealed class InfoPopup : Control
{
    private const int Pad = 20;
    private const int Notch = 8;

    private readonly List<(PopupLine Line, Rectangle Box)> _lines = [];
    private readonly List<(ChatButton Button, Rectangle Box)> _buttons = [];
    private string _heading = string.Empty;
    private Rectangle _headingBox;
    private bool _band;
    private bool _pointer;
    private ChatButton? _hot;
    private ChatButton? _down;

    internal InfoPopup()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Visible = false;
        TabStop = true;
    }

    /// <summary>Raised once each time a shown popup goes away, however it was closed.</summary>
    internal event EventHandler? Closed;

    /// <summary>What the popup is about (a row it points at), for the page to compare.</summary>
    internal object? Subject { get; private set; }

    /// <summary>True while it waits on buttons, as a question does; a bare explanation is not asking.</summary>
    internal bool Asking => _buttons.Count > 0;

    /// <summary>Lays the popup out for the given content and width; it stays hidden until <see cref="PopAt"/>.</summary>
    internal void Prepare(string heading, IEnumerable<PopupLine> lines, IReadOnlyList<ChatButton>? buttons = null, int width = 460,
        bool pointsAtSubject = false, bool band = true, object? subject = null)
    {
        _heading = heading;
        _band = band;
        _pointer = pointsAtSubject;
        Subject = subject;
        _hot = _down = null;

        var inner = width - 2 * Pad;
        var y = (_pointer ? Notch : 0) + (_band ? 22 : 18);
        var headingHeight = ChatStyle.HeightOf(heading, ChatStyle.Verdict, inner);
        _headingBox = new Rectangle(Pad, y, inner, headingHeight);
        y += headingHeight + 10;

        _lines.Clear();
        foreach (var line in lines)
        {
            var (font, indent) = Look(line.Kind);
            var aside = line.Aside is null ? 0 : ChatStyle.WidthOf(line.Aside, ChatStyle.Small) + 12;
            var height = line.Kind == PopupLineKind.Rule ? 1
                : Math.Max(ChatStyle.HeightOf(line.Text, font, inner - indent - aside), 18);
            if (line.Kind == PopupLineKind.Rule) y += 4;
            _lines.Add((line, new Rectangle(Pad + indent, y, inner - indent, height)));
            y += height + (line.Kind == PopupLineKind.Label ? 2 : 8);
        }

        _buttons.Clear();
        if (buttons is { Count: > 0 })
        {
            y += 8;
            // The buttons line up at the right end, the first one outermost.
            var x = width - Pad;
            foreach (var button in buttons.Reverse())
            {
                x -= button.Width;
                _buttons.Add((button, new Rectangle(x, y, button.Width, button.Height)));
                x -= 10;
            }
            y += buttons.Max(b => b.Height);
        }

        Size = new Size(width, y + Pad - 4);
        Invalidate();
    }

    private static (Font Font, int Indent) Look(PopupLineKind kind) => kind switch
    {
        PopupLineKind.Strong => (ChatStyle.BodyStrong, 0),
        PopupLineKind.Label => (ChatStyle.SmallStrong, 0),
        PopupLineKind.Bullet or PopupLineKind.Good or PopupLineKind.Warning => (ChatStyle.Text, 22),
        PopupLineKind.Note or PopupLineKind.Faint => (ChatStyle.Small, 0),
        _ => (ChatStyle.Text, 0),
    };

    /// <summary>Shows the prepared popup at a point of its parent, over everything else there.</summary>
    internal void PopAt(Point location)
    {
        Location = location;
        Visible = true;
        BringToFront();
    }

    /// <summary>Hides it; raises <see cref="Closed"/> when it was showing.</summary>
    internal void Close()
    {
        if (!Visible) return;
        Visible = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private ChatButton? ButtonAt(Point point) =>
        _buttons.FirstOrDefault(b => b.Box.Contains(point) && b.Button.Enabled).Button;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = ButtonAt(e.Location);
        if (ReferenceEquals(hot, _hot)) return;
        _hot = hot;
        Cursor = hot is null ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = _down = null; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _down = e.Button == MouseButtons.Left ? ButtonAt(e.Location) : null;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _down;
        _down = null;
        Invalidate();
        if (pressed is not null && ReferenceEquals(ButtonAt(e.Location), pressed)) pressed.Click?.Invoke();
    }

    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter takes the first button, the one the popup leads with.
        if (e.KeyCode == Keys.Enter && _buttons.Count > 0) _buttons[^1].Button.Click?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var top = _pointer ? Notch : 0;
        var card = new Rectangle(0, top, Width - 1, Height - 1 - top);
        using (var path = ChatStyle.Round(card, 14))
        {
            if (_pointer)
            {
                // A small notch at the top right, toward the help button it belongs to.
                path.AddPolygon(new[] { new Point(Width - 34, top + 1), new Point(Width - 26, 0), new Point(Width - 18, top + 1) });
            }
            using var fill = new SolidBrush(ChatStyle.Foot);
            using var edge = new Pen(ChatStyle.Edge);
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
        if (_band)
        {
            using var band = ChatStyle.Round(new Rectangle(Pad, top + 8, 36, 4), 2);
            using var accent = new SolidBrush(Theme.Accent);
            g.FillPath(accent, band);
        }

        TextRenderer.DrawText(g, _heading, ChatStyle.Verdict, _headingBox, Theme.Text, ChatStyle.Wrapped);
        foreach (var (line, box) in _lines) PaintLine(g, line, box);
        foreach (var (button, box) in _buttons)
            ChatStyle.PaintButton(g, button, box, ReferenceEquals(_hot, button), ReferenceEquals(_down, button), button.Enabled, 0);
    }

    private static void PaintLine(Graphics g, PopupLine line, Rectangle box)
    {
        var (font, indent) = Look(line.Kind);
        var ink = line.Kind switch
        {
            PopupLineKind.Warning => Theme.Warning,
            PopupLineKind.Label or PopupLineKind.Faint => ChatStyle.Quiet,
            PopupLineKind.Note => ChatStyle.Soft,
            _ => Theme.Text,
        };
        var mark = new Rectangle(box.X - indent, box.Y + 1, 16, 16);
        switch (line.Kind)
        {
            case PopupLineKind.Rule:
                PaintedCard.PaintRule(g, box.X, box.Y, box.Width);
                return;
            case PopupLineKind.Bullet:
                using (var dot = new SolidBrush(ChatStyle.Quiet)) g.FillEllipse(dot, mark.X + 5, mark.Y + 6, 5, 5);
                break;
            case PopupLineKind.Good:
                ChatStyle.DrawCheck(g, mark, Theme.Success, 2f);
                break;
            case PopupLineKind.Warning:
                using (var pen = new Pen(Theme.Warning, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(pen, mark.X + 8, mark.Y + 3, mark.X + 8, mark.Y + 10);
                    g.DrawLine(pen, mark.X + 8, mark.Y + 13.5f, mark.X + 8, mark.Y + 14);
                }
                break;
        }
        var text = box;
        if (line.Aside is not null)
        {
            var aside = ChatStyle.WidthOf(line.Aside, ChatStyle.Small);
            TextRenderer.DrawText(g, line.Aside, ChatStyle.Small, new Rectangle(box.Right - aside - 2, box.Y, aside + 2, 18),
                ChatStyle.Soft, ChatStyle.OneLineRight);
            text.Width -= aside + 12;
        }
        TextRenderer.DrawText(g, line.Text, font, text, ink, ChatStyle.Wrapped);
    }
}
