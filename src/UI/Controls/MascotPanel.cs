using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// The mascot standing in a panel of its own, beside a dialog: it rises into view, glows as the
/// user types, bursts with light on success and glares red on a refusal.
/// </summary>
internal sealed class MascotPanel : Panel
{
    private double _emerge = 1;
    private double _flare;
    private double _burst;
    private double _glare;

    internal MascotPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Sidebar;
        MascotAnimator.Attach(this, () => ClientRectangle, 4);
    }

    /// <summary>The mascot rises from below and fades in, after <paramref name="delayMs"/>.</summary>
    internal void Emerge(int delayMs = 0)
    {
        _emerge = 0;
        Animator.Run((this, "emerge"), 600, p => { _emerge = p; Invalidate(); }, Easing.OutCubic, null, delayMs, this);
    }

    /// <summary>A short glow, for each key typed.</summary>
    internal void Flare()
    {
        _flare = 1;
        Animator.Run((this, "flare"), 400, p => { _flare = 1 - p; Invalidate(); }, Easing.OutCubic, null, 0, this);
    }

    /// <summary>A burst of accent light around the mascot over <paramref name="durationMs"/>.</summary>
    internal void Burst(int durationMs)
    {
        Animator.Run((this, "burst"), durationMs, p => { _burst = p; Invalidate(); }, Easing.OutCubic, () => _burst = 0, 0, this);
    }

    /// <summary>A red glare that fades over <paramref name="durationMs"/>.</summary>
    internal void Glare(int durationMs)
    {
        _glare = 1;
        Animator.Run((this, "glare"), durationMs, p => { _glare = 1 - p; Invalidate(); }, Easing.OutCubic, null, 0, this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(BackColor)) g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var height = Math.Max(Math.Min(Height - 80, Width * 4 / 5), 40);
        var art = MascotArt.At(height, 100, MascotAnimator.Pose);
        var centre = new Point(Width / 2, Height / 2);

        // The light behind the mascot: the accent while glowing or bursting, the danger colour while glaring.
        var glow = Math.Max(_flare * 0.5, _burst > 0 ? 1 - _burst : 0) + MascotAnimator.Glow * 0.15;
        var light = _glare > 0.01 ? ColorMix.Blend(Theme.Accent, Theme.Danger, _glare) : Theme.Accent;
        var radius = (int)(height * (0.45 + _burst * 0.6));
        using (var halo = new GraphicsPath())
        {
            halo.AddEllipse(centre.X - radius, centre.Y - radius, radius * 2, radius * 2);
            using var brush = new PathGradientBrush(halo)
            {
                CenterColor = Color.FromArgb((int)(Math.Clamp(Math.Max(glow, _glare), 0, 1) * 120), light),
                SurroundColors = [Color.FromArgb(0, light)],
            };
            g.FillPath(brush, halo);
        }

        if (art is null || _emerge <= 0.01) return;
        var x = centre.X - art.Width / 2;
        var y = centre.Y - art.Height / 2 + (int)((1 - _emerge) * 40) + MascotAnimator.Float(4);
        if (_emerge >= 0.99)
        {
            g.DrawImageUnscaled(art, x, y);
            return;
        }
        using var fade = new System.Drawing.Imaging.ImageAttributes();
        fade.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = (float)_emerge });
        g.DrawImage(art, new Rectangle(x, y, art.Width, art.Height), 0, 0, art.Width, art.Height, GraphicsUnit.Pixel, fade);
    }
}
