/*
 * Paints a Button itself as a rounded shape. Primary buttons fill with the accent color; others
 * get an outline and a faint fill that rises with the hover fader. Mouse handlers keep _pressed
 * and the fader current, and Busy runs an Animator loop that advances _spin for a spinner.
 * DrawContent then centres either the label alone or a glyph or spinner plus the label as one
 * group.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A rounded, hover-animated button. It replaces the OS-drawn button whose flat gray face
/// and square corners clashed with the rest of the interface.
/// </summary>
internal sealed class SoftButton : Button
{
    readonly Fader _hover;
    bool _pressed;
    bool _busy;
    double _spin;

    /// <summary>When true the button carries the accent fill.</summary>
    internal SoftButton(bool primary)
    {
        Primary = primary;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Height = 40;
        Font = ChatStyle.TextStrong;
        // Set here because the Primary setter returns early when the value equals _primary's
        // default of false, so Primary = false above does not touch ForeColor.
        ForeColor = primary ? Theme.InkOn(Theme.Accent) : Theme.Text;
        _hover = new Fader(this, 160, 0.0);
    }

    internal bool Primary
    {
        get => _primary;
        set
        {
            if (_primary == value) return;
            _primary = value;
            ForeColor = value ? Theme.InkOn(Theme.Accent) : Theme.Text;
            Invalidate();
        }
    }
    bool _primary;

    internal int CornerRadius { get; set; } = 10;

    /// <summary>An optional leading glyph drawn with the icon font.</summary>
    internal string? Glyph { get; set; }

    /// <summary>Allow two lines for long labels instead of clipping them.</summary>
    internal bool Wrap { get; set; }

    /// <summary>Shows a spinner in place of the glyph while work is in flight.</summary>
    internal bool Busy
    {
        get => _busy;
        set
        {
            if (_busy == value) return;
            _busy = value;
            // The equality check above keeps a second loop from being started. The loop turns the
            // spinner 504 degrees per unit of its time value.
            if (value)
                Animator.Loop((this, "spin"), this, seconds =>
                {
                    _spin = seconds * 360 * 1.4;
                    Invalidate();
                });
            else
                Animator.Stop((this, "spin"));
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover.To(1.0);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving clears the pressed look so the button does not stay sunk after the cursor is
        // dragged off it.
        _pressed = false;
        _hover.To(0.0);
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        base.OnMouseDown(mevent);
        if (mevent.Button != MouseButtons.Left) return;
        _pressed = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        base.OnMouseUp(mevent);
        _pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // A disabled button shows no leftover hover, because the fader is snapped to 0 rather than
        // sent there with To.
        if (!Enabled) _hover.Snap(0.0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var backdrop = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            graphics.FillRectangle(backdrop, ClientRectangle);

        var press = _pressed ? 1 : 0;
        // When pressed, the shape shrinks by one pixel on each side.
        var bounds = new Rectangle(press, press, Width - 1 - press * 2, Height - 1 - press * 2);
        // The radius is capped at half the height. With Height 40 the shape is 39 high and the
        // radius stays 10.
        using var shape = Theme.RoundedRect(bounds, Math.Min(CornerRadius, bounds.Height / 2));

        // A busy button is painted as active even while it is disabled.
        var live = Enabled || _busy;
        var emphasis = live ? _hover.Value : 0.0;
        var back = Parent?.BackColor ?? Theme.Background;

        if (Primary)
        {
            using var fill = new SolidBrush(live
                ? ColorMix.Blend(Theme.Accent, Theme.AccentHover, emphasis)
                : ColorMix.Blend(back, Theme.Accent, 0.3));
            graphics.FillPath(fill, shape);
            DrawContent(graphics, bounds, live ? Theme.InkOn(Theme.Accent) : ChatStyle.Quiet);
            return;
        }

        if (emphasis > 0.001)
        {
            using var lift = new SolidBrush(ColorMix.Blend(back, Theme.Text, 0.07 * emphasis));
            graphics.FillPath(lift, shape);
        }

        using var outline = new Pen(live ? ColorMix.Blend(ChatStyle.Edge, Theme.Accent, emphasis * 0.6) : Theme.Border);
        graphics.DrawPath(outline, shape);
        DrawContent(graphics, bounds, live ? Theme.Text : ChatStyle.Quiet);
    }

    /// <summary>
    /// Compact buttons using the default strong font switch to its smaller variant.
    /// </summary>
    Font InkFont => ReferenceEquals(Font, ChatStyle.TextStrong) && Height <= 34
        ? ChatStyle.SmallStrong
        : Font;

    void DrawContent(Graphics g, Rectangle bounds, Color color)
    {
        var font = InkFont;

        // Without a glyph or spinner, only the label is drawn. It wraps when Wrap is set and the
        // text is wider than the bounds minus 12; otherwise it is drawn on one line with an
        // ellipsis.
        if (Glyph is null && !_busy)
        {
            if (Wrap
                && TextRenderer.MeasureText(g, Text, font).Width > bounds.Width - 12)
            {
                var room = Rectangle.Inflate(bounds, -8, 0);
                TextRenderer.DrawText(g, Text, font, room, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            TextRenderer.DrawText(g, Text, font, bounds, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }

        // Icon and label are centred together as one group.
        var textSize = TextRenderer.MeasureText(g, Text, font);
        // The group is a 14-pixel slot for the glyph or spinner, a 7-pixel gap and the text.
        // Example: a bounds width of 200 and a text width of 80 give token 101 and left = X + 49.
        var token = 14 + 7 + textSize.Width;
        var left = bounds.X + (bounds.Width - token) / 2;

        if (_busy)
        {
            var arc = new Rectangle(left, bounds.Y + (bounds.Height - 14) / 2, 14, 14);
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // Draws a 270-degree arc whose start angle follows _spin.
            g.DrawArc(pen, arc, (float)(_spin % 360), 270f);
        }
        else
        {
            var icon = new Rectangle(left - 2, bounds.Y, 20, bounds.Height);
            // Glyph is non-null here, because this branch runs only when not busy, and the check
            // above has already returned when Glyph is null.
            TextRenderer.DrawText(g, Glyph!, Theme.FontIconSmall, icon, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // The label starts after the slot and gap and is 4 pixels wider than the measured text.
        var label = new Rectangle(left + 14 + 7, bounds.Y, textSize.Width + 4, bounds.Height);
        TextRenderer.DrawText(g, Text, font, label, color,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }
}
