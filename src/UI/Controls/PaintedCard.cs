using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A card laid out and painted by hand, in one control: the subclass measures itself in
/// <see cref="Arrange"/>, registering a click zone per part, and paints in
/// <see cref="PaintContent"/>. The base tracks the pointer over the zones, reports clicks, and
/// lets the content rise into place when the card is revealed.
/// </summary>
internal abstract class PaintedCard : Control
{
    private readonly List<(Rectangle Box, object Key)> _zones = [];
    private readonly Fader _flash;
    private Color _flashColor;
    private object? _hot;
    private object? _down;
    private bool _ready;
    private int _arrangedWidth = -1;
    private int _arrangedHeight;
    private int _rise;

    protected PaintedCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Background;
        Margin = new Padding(0, 0, 0, 12);
        _flash = new Fader(this, 900);
    }

    /// <summary>Lays the parts out for this width, registering zones, and returns the height.</summary>
    protected abstract int Arrange(int width);

    /// <summary>Paints the parts; <paramref name="dy"/> is how far the content still sits below its place.</summary>
    protected abstract void PaintContent(Graphics g, int dy);

    /// <summary>A zone was clicked. By default a chat button's own action runs.</summary>
    protected virtual void OnZoneClicked(object key)
    {
        if (key is ChatButton { Enabled: true } button) button.Click?.Invoke();
    }

    /// <summary>Called at the end of the subclass's constructor, once its fields are set.</summary>
    protected void Ready()
    {
        _ready = true;
        Rearrange();
    }

    /// <summary>Measures again at the current width, after the content changed.</summary>
    protected void Rearrange()
    {
        if (!_ready || IsDisposed) return;
        Measure(Width);
        if (Height != _arrangedHeight) Height = _arrangedHeight;
        Invalidate();
    }

    private void Measure(int width)
    {
        _zones.Clear();
        _arrangedWidth = width;
        _arrangedHeight = Arrange(Math.Max(width, 1));
    }

    /// <summary>The card's height is always what its content measures at the width it is given.</summary>
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        if (_ready && !IsDisposed)
        {
            if (width != _arrangedWidth) Measure(width);
            height = _arrangedHeight;
        }
        base.SetBoundsCore(x, y, width, height, specified);
    }

    /// <summary>Registers a click zone, in resting coordinates.</summary>
    protected void Zone(Rectangle box, object key) => _zones.Add((box, key));

    protected bool IsHot(object key) => ReferenceEquals(_hot, key);

    protected bool IsDown(object key) => ReferenceEquals(_down, key);

    /// <summary>A resting box moved down by the content's current rise.</summary>
    internal static Rectangle Shift(Rectangle box, int dy) => new(box.X, box.Y + dy, box.Width, box.Height);

    /// <summary>The card face now: the surface, washed with the flash colour while one fades.</summary>
    protected Color Face => _flash.Value > 0.001
        ? ColorMix.Blend(ChatStyle.Card, _flashColor, _flash.Value * 0.14)
        : ChatStyle.Card;

    /// <summary>Briefly tints the card's face toward a colour, then fades it out.</summary>
    internal void Flash(Color color)
    {
        _flashColor = color;
        _flash.Snap(1.0);
        _flash.To(0);
    }

    /// <summary>The content slides up into its card; with animations off it is drawn in place.</summary>
    internal void Reveal(int delayMs = 0, int distance = 12)
    {
        if (!Animator.Enabled) return;
        _rise = distance;
        Invalidate();
        Animator.Run((this, "rise"), 260, p => { _rise = (int)Math.Round(distance * (1 - p)); Invalidate(); },
            Easing.OutCubic, null, delayMs, this);
    }

    protected void PaintCard(Graphics g, Rectangle box)
    {
        using var path = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), 14);
        using var fill = new SolidBrush(Face);
        using var edge = new Pen(ChatStyle.CardEdge);
        g.FillPath(fill, path);
        g.DrawPath(edge, path);
    }

    protected static void PaintWell(Graphics g, Rectangle box, int radius)
    {
        using var path = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), radius);
        using var fill = new SolidBrush(ChatStyle.Well);
        g.FillPath(fill, path);
    }

    protected void PaintButton(Graphics g, ChatButton button, Rectangle box, int dy, double seconds = 0) =>
        ChatStyle.PaintButton(g, button, Shift(box, dy), IsHot(button), IsDown(button), button.Enabled && Enabled, seconds);

    /// <summary>A hairline between rows of a card.</summary>
    internal static void PaintRule(Graphics g, int x, int y, int width)
    {
        using var line = new SolidBrush(Theme.Line);
        g.FillRectangle(line, x, y, width, 1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(under, ClientRectangle);
        Ambient.Paint(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintContent(g, _rise);
    }

    private object? KeyAt(Point point)
    {
        foreach (var (box, key) in _zones)
            if (box.Contains(point)) return key;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var key = KeyAt(e.Location);
        if (ReferenceEquals(key, _hot)) return;
        _hot = key;
        Cursor = key is null ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = null;
        _down = null;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _down = KeyAt(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _down;
        _down = null;
        Invalidate();
        // A click counts only when the button comes up over the zone it went down on.
        if (pressed is not null && ReferenceEquals(KeyAt(e.Location), pressed)) OnZoneClicked(pressed);
    }
}

/// <summary>
/// An on/off switch painted inside a <see cref="PaintedCard"/>: the card places it through
/// <see cref="Box"/>, registers <see cref="HitBox"/> as a zone and flips it on a click.
/// </summary>
internal sealed class PaintedSwitch
{
    internal static Size Size => new(40, 22);

    private readonly Control _owner;
    private readonly Fader _knob;

    internal PaintedSwitch(Control owner, bool on)
    {
        _owner = owner;
        On = on;
        _knob = new Fader(owner, 160, on ? 1 : 0);
    }

    internal bool On { get; private set; }

    /// <summary>Where it is drawn, in the owner's resting coordinates.</summary>
    internal Rectangle Box { get; set; }

    /// <summary>A little larger than the switch, so a near miss still lands.</summary>
    internal Rectangle HitBox => Rectangle.Inflate(Box, 6, 8);

    /// <summary>Moves the knob; raises nothing.</summary>
    internal void Set(bool on)
    {
        if (On == on) return;
        On = on;
        _knob.To(on ? 1 : 0);
    }

    internal void Paint(Graphics g, int dy, bool hot) =>
        Draw(g, PaintedCard.Shift(Box, dy), _knob.Value, hot, _owner.Enabled);

    /// <summary>The capsule and its knob; <paramref name="on"/> runs 0..1 while it slides.</summary>
    internal static void Draw(Graphics g, Rectangle box, double on, bool hot, bool enabled)
    {
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var off = hot ? ColorMix.Blend(ChatStyle.Track, Theme.Text, 0.12) : ChatStyle.Track;
        var track = ColorMix.Blend(off, hot ? Theme.AccentHover : Theme.Accent, on);
        var knob = on > 0.5 ? ChatStyle.AccentInk : Theme.Text;
        if (!enabled)
        {
            track = ColorMix.Blend(track, ChatStyle.Card, 0.5);
            knob = ColorMix.Blend(knob, ChatStyle.Card, 0.5);
        }
        var capsule = new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1);
        using (var path = ChatStyle.Round(capsule, capsule.Height / 2))
        using (var fill = new SolidBrush(track))
            g.FillPath(fill, path);
        var d = box.Height - 6;
        var x = box.X + 3 + (int)Math.Round((box.Width - 6 - d) * on);
        using (var dot = new SolidBrush(knob))
            g.FillEllipse(dot, x, box.Y + 3, d, d);
        g.SmoothingMode = smoothing;
    }
}
