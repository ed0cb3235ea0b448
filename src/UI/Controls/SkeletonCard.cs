/*
 * Draws a rounded placeholder card with two text-like bars and a badge, and sweeps a translucent
 * highlight across them. The first paint starts an Animator loop that advances _phase and
 * invalidates the control. The loop stops itself when the control has no form or the form is
 * minimized, and a later paint starts it again.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A card-shaped placeholder that shimmers while results are on the way. The travelling
/// highlight makes the wait feel active, which is most of how slow-but-fine feels.
/// </summary>
internal sealed class SkeletonCard : Control
{
    double _phase;
    /// <summary>
    /// Guards against starting a second loop. It is cleared when the loop stops so that OnPaint can
    /// restart it.
    /// </summary>
    bool _shimmering;

    internal SkeletonCard(int height = 62)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Height = height;
        Margin = new Padding(0, 0, 0, 8);
        BackColor = Theme.Background;
    }

    /// <summary>Offsets several cards so a stack of them does not pulse in unison.</summary>
    internal double Offset { get; set; }

    void EnsureShimmer()
    {
        if (_shimmering || !Animator.Enabled) return;
        _shimmering = true;
        Animator.Loop((this, "shimmer"), this, seconds =>
        {
            var host = FindForm();
            if (host is null || host.WindowState == FormWindowState.Minimized)
            {
                _shimmering = false;
                Animator.Stop((this, "shimmer"));
                return;
            }

            // The phase repeats every 1.6 units of the loop's time value. Example: seconds 2.0 and
            // Offset 0 give 0.4 / 1.6 = 0.25.
            _phase = ((seconds + Offset) % 1.6) / 1.6;
            Invalidate();
        });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        EnsureShimmer();
        var graphics = e.Graphics;
        using (var backdrop = new SolidBrush(Theme.Background)) graphics.FillRectangle(backdrop, ClientRectangle);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (var frame = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 14))
        using (var fill = new SolidBrush(Theme.Surface))
        using (var edge = new Pen(Theme.Border))
        {
            graphics.FillPath(fill, frame);
            graphics.DrawPath(edge, frame);
        }

        // Fake a title line, a detail line of varying widths and a badge on the right.
        Rectangle[] bars =
        {
            new(16, Height / 2 - 15, Math.Max(Width / 3, 60), 12),
            new(16, Height / 2 + 6, Math.Max(Width / 2, 80), 9),
            new(Width - 62, (Height - 26) / 2, 46, 26),
        };

        var band = Math.Max(Width / 4, 80);
        // The band travels from -band to Width + band, so it starts and ends fully off the card.
        // Example: Width 400 gives band 100, and at phase 0.25 travel is 600 × 0.25 − 100 = 50.
        var travel = (int)((Width + band * 2) * _phase) - band;

        foreach (var bar in bars)
        {
            using var shape = Theme.RoundedRect(bar, bar.Height / 2);
            using (var brush = new SolidBrush(Theme.SurfaceHover)) graphics.FillPath(brush, shape);

            var sweep = new Rectangle(travel, bar.Y, band, bar.Height);
            // Bars that the band does not touch skip the gradient.
            if (!sweep.IntersectsWith(bar)) continue;

            using var gloss = new LinearGradientBrush(new Rectangle(travel - 1, bar.Y, band + 2, bar.Height), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Horizontal);
            gloss.InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, 255, 255, 255), Color.FromArgb(34, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, 0.5f, 1f],
            };
            // Clipping keeps the highlight inside the bar's rounded shape. ResetClip stops that
            // clip from limiting the next bar's fill.
            graphics.SetClip(shape);
            graphics.FillRectangle(gloss, sweep);
            graphics.ResetClip();
        }
    }
}
