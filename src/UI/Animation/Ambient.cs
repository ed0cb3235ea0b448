using System.Diagnostics;
using System.Drawing.Drawing2D;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Animation;

/// <summary>
/// The theme's ambient (<see cref="ThemeStore.ActiveAmbient"/>) drifting behind an
/// <see cref="IAmbientCanvas"/>, outside its solid areas. A canvas calls <see cref="Paint"/> beside
/// its background fill; while it is on show, the shared animator then redraws only its non-solid
/// areas. Nothing is drawn with the AmbientBackground setting off, and the drift
/// holds still while the main window is not the active one.
/// </summary>
internal static class Ambient
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>Canvases whose drift stopped with the window, to be moved again when it comes back.</summary>
    private static readonly HashSet<Control> Waiting = [];

    private static bool On => SettingsService.Current.AmbientBackground;

    /// <summary>Draws the active style over the background just filled, outside the solid areas.</summary>
    internal static void Paint(Control control, Graphics g)
    {
        if (control is not IAmbientCanvas canvas || !On) return;
        if (!Clock.IsRunning) Waiting.Add(control);
        else if (!Animator.IsRunning((control, "ambient"))) Animator.Loop((control, "ambient"), control, _ => Move(control));
        var state = g.Save();
        foreach (var solid in canvas.SolidAreas()) g.ExcludeClip(solid);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Draw(g, control.ClientSize, Clock.Elapsed.TotalSeconds);
        g.Restore(state);
    }

    /// <summary>The main window went to the background: every drift holds where it is.</summary>
    internal static void Pause() => Clock.Stop();

    /// <summary>The main window is active again: the drift goes on from where it held.</summary>
    internal static void Resume()
    {
        Clock.Start();
        foreach (var control in Waiting) if (!control.IsDisposed) control.Invalidate();
        Waiting.Clear();
    }

    /// <summary>
    /// One tick: the non-solid areas of a canvas on show are painted again. A canvas taken out of the
    /// window keeps its own Visible flag, so one whose parents do not reach a window stops too.
    /// </summary>
    private static void Move(Control control)
    {
        if (!Clock.IsRunning) Waiting.Add(control);
        if (!Clock.IsRunning || !On || !control.Visible || control.TopLevelControl is null) { Animator.Stop((control, "ambient")); return; }
        using var open = new Region(control.ClientRectangle);
        foreach (var solid in ((IAmbientCanvas)control).SolidAreas()) open.Exclude(solid);
        using var none = new Matrix();
        foreach (var part in open.GetRegionScans(none)) control.Invalidate(Rectangle.Ceiling(part));
    }

    /// <summary>A few shapes, each with its own lane, size and pace, moving one way a style.</summary>
    private static void Draw(Graphics g, Size size, double t)
    {
        var style = ThemeStore.ActiveAmbient;
        float w = size.Width, h = size.Height;
        var count = style is AmbientStyle.Shadows or AmbientStyle.Aura ? 6 : style == AmbientStyle.Psychic ? 8 : 28;
        for (var i = 0; i < count; i++)
        {
            double a = Seed(i, 1), b = Seed(i, 2), c = Seed(i, 3);
            float x = (float)(a * w), y = (float)(b * h), r = (float)(1.5 + 2.5 * c);
            switch (style)
            {
                case AmbientStyle.Shadows or AmbientStyle.Aura:
                    Blob(g, x + 60 * (float)Math.Sin(0.2 * t + 6 * c), y + 40 * (float)Math.Cos(0.15 * t + 6 * a), (float)(90 + 90 * c),
                        style == AmbientStyle.Aura ? Color.FromArgb(60, Theme.Accent) : Color.FromArgb(200, Theme.SurfaceTop));
                    break;
                case AmbientStyle.Embers:
                    Dot(g, x + 10 * (float)Math.Sin(2 * t + 6 * c), h - Wrap(y + t * (20 + 30 * c), h), r,
                        Color.FromArgb((int)(140 + 90 * Math.Sin(5 * t + 6 * a)), Theme.Accent));
                    break;
                case AmbientStyle.Snow:
                    Dot(g, x + 14 * (float)Math.Sin(0.8 * t + 6 * c), Wrap(y + t * (15 + 25 * c), h), r, Color.FromArgb(120, Theme.Text));
                    break;
                case AmbientStyle.Stars:
                    Dot(g, x, y, r - 0.5f, Color.FromArgb((int)(105 + 95 * Math.Sin(1.5 * t + 6 * c)), Theme.Text));
                    break;
                case AmbientStyle.Psychic:
                    var ring = Wrap(t * 25 + c * 90, 90) + 2;
                    using (var pen = new Pen(Color.FromArgb((int)(130 * (1 - ring / 92)), Theme.Accent), 1.5f))
                        g.DrawEllipse(pen, x - ring, y - ring, 2 * ring, 2 * ring);
                    break;
                default: // Wind and Distortion: streaks, straight across or wavering where they pass
                    var from = Wrap(x + t * (style == AmbientStyle.Wind ? 150 + 150 * c : 20 + 20 * c), w + 160) - 160;
                    var bend = style == AmbientStyle.Wind ? 0 : 10 * (float)Math.Sin(2 * t + 6 * c);
                    using (var pen = new Pen(Color.FromArgb(80, style == AmbientStyle.Wind ? Theme.TextMuted : Theme.Accent2), 1.5f))
                        g.DrawBezier(pen, from, y, from + 40, y - bend, from + 80, y + bend, from + 120, y);
                    break;
            }
        }
    }

    private static void Dot(Graphics g, float x, float y, float r, Color ink)
    {
        using var fill = new SolidBrush(ink);
        g.FillEllipse(fill, x - r, y - r, 2 * r, 2 * r);
    }

    /// <summary>A soft shape: the colour at its heart, fading out to nothing at its edge.</summary>
    private static void Blob(Graphics g, float x, float y, float r, Color ink)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(x - r, y - r, 2 * r, 2 * r);
        using var soft = new PathGradientBrush(path) { CenterColor = ink, SurroundColors = [Color.FromArgb(0, ink)] };
        g.FillPath(soft, path);
    }

    /// <summary>A fixed fraction, 0..1, scattered enough that the shapes do not line up.</summary>
    private static double Seed(int i, int k)
    {
        var v = Math.Sin(i * 12.9898 + k * 78.233) * 43758.5453;
        return v - Math.Floor(v);
    }

    private static float Wrap(double v, double span) => (float)(v - Math.Floor(v / span) * span);
}
