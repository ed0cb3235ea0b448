/*
 * Draws a thin rounded progress strip. Start fades it in and loops a sweeping chunk keyed as
 * "sweep". Setting Value stops that loop and eases the drawn fill toward the clamped target. Stop
 * fades the strip out and resets its state only after the fade ends. The fade level _shown becomes
 * the alpha for both the track and the bar in OnPaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// Slim activity strip across the top of the content area: a sweeping accent chunk that means
/// "working" and a filled accent bar for known-percentage operations. Fades in when a task
/// runs, out when it ends.
/// </summary>
internal sealed class ActivityBar : Control
{
    private double _shown;     // 0..1 visibility (fade)
    private double _sweep;     // 0..1 indeterminate position
    private double _value;     // target percent 0..1
    private double _drawnValue;
    private bool _indeterminate;

    internal ActivityBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 4;
        BackColor = Theme.Background;
    }

    internal void Start()
    {
        _indeterminate = true;
        FadeTo(1);
        Animator.Loop((this, "sweep"), this, seconds =>
        {
            // The position restarts every 1.4 seconds: at 2.1s, 2.1 % 1.4 = 0.7, and 0.7 / 1.4 =
            // 0.5, so the chunk is halfway through a pass.
            _sweep = (seconds % 1.4) / 1.4; // one sweep every 1.4s
            Invalidate();
        });
    }

    internal double Value
    {
        get => _value;
        set
        {
            _indeterminate = false;
            Animator.Stop((this, "sweep"));
            FadeTo(1);
            // Starting from the drawn value rather than the old target lets a new value continue
            // from what is on screen.
            var from = _drawnValue;
            _value = Math.Clamp(value, 0, 1);
            Animator.Run((this, "value"), 260, p =>
            {
                _drawnValue = from + (_value - from) * p;
                Invalidate();
            }, Easing.OutCubic, owner: this);
        }
    }

    internal void Stop()
    {
        Animator.Stop((this, "sweep"));
        // The reset runs in the completion callback so the fill keeps its look while fading
        // instead of snapping empty.
        FadeTo(0, () =>
        {
            _indeterminate = false;
            _drawnValue = 0;
            _value = 0;
        });
    }

    private void FadeTo(double target, Action? done = null)
    {
        var from = _shown;
        Animator.Run((this, "shown"), 220, p =>
        {
            _shown = from + (target - from) * p;
            Invalidate();
        }, Easing.OutCubic, done, owner: this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // 4px strip - flatten onto the parent's backdrop so the first paint has no stale pixels.
        using (var back = new SolidBrush(Parent?.BackColor ?? Theme.Background))
        {
            g.FillRectangle(back, ClientRectangle);
        }

        // Below 1% visibility only the backdrop stays, so a faded-out bar shows nothing.
        if (_shown <= 0.01)
        {
            return;
        }

        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        var alpha = (int)(255 * _shown);

        // The track uses 60% of the current alpha so it stays fainter than the bar.
        using (var path = Theme.RoundedRect(track, Height / 2))
        using (var trackBrush = new SolidBrush(Color.FromArgb((int)(alpha * 0.6), Theme.Border)))
        {
            g.FillPath(trackBrush, path);
        }

        Rectangle bar;
        if (_indeterminate)
        {
            var seg = (int)(Width * 0.35);
            // An eased sweep of 0 puts x at -seg and 1 puts it at Width, so with Width 200 the
            // 70px chunk slides from fully off the left to fully off the right; Intersect clips it
            // to the track.
            var x = (int)((Width + seg) * Easing.InOutCubic(_sweep)) - seg;
            bar = Rectangle.Intersect(track, new Rectangle(x, 0, seg, Height - 1));
        }
        else
        {
            // With Width 201 the track is 200px wide, so a drawn value of 0.25 fills 50px.
            bar = new Rectangle(0, 0, (int)(track.Width * _drawnValue), Height - 1);
        }

        if (bar.Width <= 1)
        {
            return;
        }

        using var barPath = Theme.RoundedRect(bar, Height / 2);
        using var barBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(bar.X, 0, bar.Width + 1, Height),
            Color.FromArgb(alpha, Theme.Accent2),
            Color.FromArgb(alpha, ControlPaint.Light(Theme.Accent, 0.35f)),
            System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
        g.FillPath(barBrush, barPath);
    }
}
