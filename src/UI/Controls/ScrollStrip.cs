/*
 * Overlays a thin vertical strip on a ScrollableControl's parent, beside the control's right edge,
 * and mirrors the control's VerticalScroll state. Events from the target call Wake and Sync. Sync
 * repositions the strip, toggles Visible and repaints. Wake raises the _shown fader and schedules
 * Sleep to lower it again. Thumb derives the thumb rectangle from Value, LargeChange and Maximum,
 * and mouse input on the strip turns positions back into a value through ScrollTo, which sets
 * AutoScrollPosition and calls Sync. OnPaint draws the track and thumb from the two faders and the
 * drag state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A thin bar that complements the native scrollbar of a <see cref="ScrollableControl"/>:
/// it shows where the view sits over content of any length (the native bar can become
/// too short to read), and lets you reach any point with one drag or one click.
/// It stays out of the way until there is real movement, then fades.
/// </summary>
internal sealed class ScrollStrip : Control
{
    const int Thickness = 12;
    const int MinimumThumb = 34;

    readonly ScrollableControl _target;
    readonly Fader _shown;
    readonly Fader _hot;
    bool _dragging;
    /// <summary>
    /// Distance from the thumb's top to the point where it was grabbed, kept so that starting a
    /// drag does not jump the thumb's top to the cursor.
    /// </summary>
    int _grabOffset;
    /// <summary>
    /// Last value written to Visible. It is null until the first Sync, so that call always writes
    /// Visible.
    /// </summary>
    bool? _applied;

    private ScrollStrip(ScrollableControl target)
    {
        _target = target;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Width = Thickness;
        TabStop = false;
        Cursor = Cursors.Default;
        _shown = new Fader(this, 220, 0.0);
        _hot = new Fader(this, 160, 0.0);

        target.MouseEnter += (_, _) => { Wake(); };
        target.MouseMove += (_, _) => { Wake(); };
        target.MouseLeave += (_, _) => { Sleep(); };
        target.MouseWheel += (_, _) => { Wake(); Sync(); };
        target.Scroll += (_, _) => { Wake(); Sync(); };
        target.ClientSizeChanged += (_, _) => Sync();
        target.Layout += (_, _) => Sync();
        target.VisibleChanged += (_, _) => Sync();
        target.Disposed += (_, _) => Dispose();
    }

    /// <summary>
    /// Returns null when the target has no parent, because the strip lives in the parent's control
    /// collection next to the target. BringToFront makes it draw over the target.
    /// </summary>
    internal static ScrollStrip? For(ScrollableControl target)
    {
        if (target.Parent is null) return null;
        var strip = new ScrollStrip(target);
        target.Parent.Controls.Add(strip);
        strip.BringToFront();
        strip.Sync();
        return strip;
    }

    /// <summary>
    /// Example: Maximum 999 and LargeChange 300 give Content 1000, Viewport 300 and MaxValue 700.
    /// </summary>
    int Content => _target.VerticalScroll.Maximum + 1;
    int Viewport => Math.Max(_target.VerticalScroll.LargeChange, 1);
    int MaxValue => Math.Max(Content - Viewport, 0);
    bool Needed => MaxValue > 0 && _target.Visible && _target.VerticalScroll.Visible;

    internal void Sync()
    {
        if (IsDisposed || _target.IsDisposed) return;
        var host = _target.Parent;
        // Follows the target if it was moved to another parent, since the bounds below use the
        // target's Right and Top, which are in the parent's coordinates.
        if (host is not null && Parent != host)
        {
            host.Controls.Add(this);
            BringToFront();
        }

        var needed = Needed;
        // Visible is written only when Needed changes.
        if (_applied != needed) { _applied = needed; Visible = needed; }
        if (!needed) return;

        // Sits 3 pixels in from the target's right and top edges and is 6 shorter than the target,
        // with a height of at least 20.
        var bounds = new Rectangle(
            _target.Right - Thickness - 3,
            _target.Top + 3,
            Thickness,
            Math.Max(_target.Height - 6, 20));
        if (Bounds != bounds) Bounds = bounds;
        Invalidate();
    }

    Rectangle Thumb()
    {
        var track = Height;
        // Thumb length is proportional to the visible share of the content, at least MinimumThumb
        // and at most the whole track. Example: Height 400, Viewport 300 and Content 1000 give
        // 120. A Value of 350 out of a MaxValue of 700 gives fraction 0.5 and top round(280 × 0.5)
        // = 140.
        var length = Math.Max((int)(track * (Viewport / (double)Math.Max(Content, 1))), MinimumThumb);
        length = Math.Min(length, track);
        var fraction = MaxValue > 0 ? Math.Clamp(_target.VerticalScroll.Value / (double)MaxValue, 0, 1) : 0;
        var top = (int)Math.Round((track - length) * fraction);
        return new Rectangle(0, top, Width, length);
    }

    void ScrollTo(int value)
    {
        var clamped = Math.Clamp(value, 0, MaxValue);
        // The setter takes a positive offset, and it is clamped to 0..MaxValue first. The getter gives
        // the offset negated, so the horizontal one is kept as it stands.
        _target.AutoScrollPosition = new Point(-_target.AutoScrollPosition.X, clamped);
        _target.Invalidate();
        Sync();
    }

    void Wake()
    {
        _shown.To(1.0);
        Animator.Delay((this, "sleep"), 1600, Sleep, this);
    }

    void Sleep()
    {
        if (_dragging || ClientRectangle.Contains(PointToClient(Cursor.Position))) return;
        _shown.To(0.0);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hot.To(1.0);
        Wake();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot.To(0.0);
        if (!_dragging) Animator.Delay((this, "sleep"), 900, Sleep, this);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;

        var thumb = Thumb();
        if (thumb.Contains(e.Location))
        {
            _dragging = true;
            _grabOffset = e.Y - thumb.Top;
            // Capture keeps mouse moves and the release coming to the strip when the cursor leaves
            // it mid-drag.
            Capture = true;
            return;
        }

        // A click away from the thumb pages towards it.
        var step = e.Y < thumb.Top ? -1 : 1;
        // One page is one Viewport. ScrollTo clamps the result, so a click near either end stops
        // at 0 or MaxValue.
        ScrollTo(_target.VerticalScroll.Value + step * Viewport);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;

        var thumb = Thumb();
        // Only the distance the thumb can travel counts. Example: Height 400 and a thumb of 120
        // give 280. A thumb top of 140 then gives fraction 0.5, which is value 350 when MaxValue
        // is 700.
        var track = Math.Max(Height - thumb.Height, 1);
        var fraction = Math.Clamp((e.Y - _grabOffset) / (double)track, 0, 1);
        ScrollTo((int)Math.Round(fraction * MaxValue));
        Wake();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        Capture = false;
        Sleep();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Delta is used directly as a scroll distance, so a positive delta scrolls up.
        ScrollTo(_target.VerticalScroll.Value - e.Delta);
        Wake();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var surround = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            graphics.FillRectangle(surround, ClientRectangle);

        // As _shown.Value runs from 0 to 1, level runs from 0.55 to 1, so the strip dims but stays
        // visible.
        var level = 0.55 + _shown.Value * 0.45;
        // Hover and dragging add together, so focus can reach 2. The uses below clamp it to 1.
        var focus = _hot.Value + (_dragging ? 1 : 0);

        // Track.
        using (var line = Theme.RoundedRect(new Rectangle(Width / 2 - 2, 0, 4, Height - 1), 2))
        using (var brush = new SolidBrush(Color.FromArgb((int)(level * 46), Theme.Border)))
            graphics.FillPath(brush, line);

        var thumb = Thumb();
        // It widens towards the edges when worked.
        var inset = (int)Math.Round(3 - Math.Clamp(focus, 0, 1) * 2);
        var capsule = new Rectangle(inset, thumb.Top, Math.Max(Width - inset * 2, 4), Math.Max(thumb.Height - 1, 8));
        var fill = ColorMix.Blend(Theme.SurfaceHover, Theme.Accent, Math.Clamp(focus, 0, 1));
        fill = ColorMix.Blend(Theme.Surface, fill, level);

        using var path = Theme.RoundedRect(capsule, Math.Max(capsule.Width / 2, 2));
        using (var brush = new LinearGradientBrush(
                   new Rectangle(capsule.X, capsule.Y, capsule.Width, capsule.Height + 1),
                   ControlPaint.Light(fill, 0.12f), fill, LinearGradientMode.Horizontal))
            graphics.FillPath(brush, path);

        // A halo around the thumb while it is being worked on.
        if (focus > 0.01)
        {
            var halo = Color.FromArgb((int)(Math.Clamp(focus, 0, 1) * 90), Theme.Accent);
            using var pen = new Pen(halo, 1.4f);
            graphics.DrawPath(pen, path);
        }
    }
}
