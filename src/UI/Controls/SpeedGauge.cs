/*
 * Draws a speed reading as an arc gauge whose needle and number ease toward the last value set.
 * Assigning Value stores the target and starts an animation loop that moves the shown value a
 * fraction of the way each frame, repainting until it is close enough to snap. OnPaint maps the
 * shown value onto a 240° arc with a logarithmic scale, so small and large speeds both get room.
 * Reset stops the loop and zeros the gauge with no easing.
 */
using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// Big animated speedometer: a gradient arc that sweeps to the measured value,
/// a needle, and the number easing toward it.
/// </summary>
internal sealed class SpeedGauge : Control
{
    /// <summary>Top of the scale, about 1 Gbit/s.</summary>
    private const double MaxMbps = 1000;

    /// <summary>
    /// GDI+ angles run clockwise from the positive x-axis, so the arc runs from 150° round to 30°,
    /// leaving its opening at the bottom.
    /// </summary>
    private const float StartAngle = 150f;
    private const float SweepAngle = 240f;
    /// <summary>
    /// Tick positions in Mbps, spaced by the same logarithmic mapping as the needle.
    /// </summary>
    private static readonly double[] Ticks = { 0, 1, 5, 10, 50, 100, 250, 500, 1000 };
    private static readonly Font ValueFont = new("Segoe UI Semibold", 30f);

    internal string Unit { get; set; } = "Mbps";
    internal string Caption { get; set; } = string.Empty;

    /// <summary>
    /// _target is the value last assigned; _shown is what is drawn while easing toward it.
    /// </summary>
    private double _target;
    private double _shown;

    internal SpeedGauge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Background;
        Size = new Size(320, 250);
    }

    internal double Value
    {
        get => _target;
        set
        {
            // Negative readings are clamped to zero.
            _target = Math.Max(value, 0);
            Animator.Loop((this, "needle"), this, _ =>
            {
                double delta = _target - _shown;
                if (Math.Abs(delta) < 0.05) { _shown = _target; Animator.Stop((this, "needle")); }
                else _shown += delta * 0.14;
                Invalidate();
            });
        }
    }

    internal void Reset()
    {
        // Stopping the loop first keeps a running animation from pulling the zeroed value back
        // toward the old target.
        Animator.Stop((this, "needle"));
        _target = 0;
        _shown = 0;
        Invalidate();
    }

    /// <summary>Log position of <paramref name="mbps"/> along the arc.</summary>
    private static double Position(double mbps)
        => Math.Clamp(Math.Log10(1 + Math.Max(mbps, 0)) / Math.Log10(1 + MaxMbps), 0, 1);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var clear = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(clear, ClientRectangle);

        // Diameter is limited by width or by 1.18 × height, less a 24 px margin; at the default
        // 320×250 that is min(320, 295) − 24 = 271.
        float diameter = Math.Min(Width, Height * 1.18f) - 24;
        var arc = new RectangleF((Width - diameter) / 2f, 12f, diameter, diameter);
        var centre = new PointF(arc.X + arc.Width / 2f, arc.Y + arc.Height / 2f);

        // Track + traveled gradient arc.
        using (var trackPen = new Pen(Theme.Border, 16f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(trackPen, arc, StartAngle, SweepAngle);

        // Position uses log10(1 + v) / log10(1001); 10 Mbps gives about 0.347, or 83° of the
        // sweep, and 100 Mbps about 0.668.
        float sweep = (float)(SweepAngle * Position(_shown));
        // Below half a degree no filled arc is drawn, so a near-zero reading shows only the track.
        if (sweep > 0.5f)
        {
            using var gradient = new LinearGradientBrush(
                new RectangleF(arc.X - 16, arc.Y - 16, arc.Width + 32, arc.Height + 32),
                Theme.Accent2, ControlPaint.Light(Theme.Accent, 0.4f), LinearGradientMode.Horizontal);
            using var fillPen = new Pen(gradient, 16f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(fillPen, arc, StartAngle, sweep);
        }

        // Tick marks + labels along the arc.
        foreach (double mark in Ticks)
        {
            double angle = (StartAngle + SweepAngle * Position(mark)) * Math.PI / 180.0;
            // Labels sit 30 px inside the arc's centre line, clear of the 16 px stroke.
            float tickRadius = diameter / 2f - 16f - 14f;
            var tip = new PointF(centre.X + (float)(Math.Cos(angle) * tickRadius),
                                 centre.Y + (float)(Math.Sin(angle) * tickRadius));
            // The top mark is written "1G"; others are whole numbers.
            string text = mark >= MaxMbps ? "1G" : mark.ToString("0");
            Size textSize = TextRenderer.MeasureText(text, Theme.FontSmall);
            TextRenderer.DrawText(g, text, Theme.FontSmall,
                new Point((int)(tip.X - textSize.Width / 2f), (int)(tip.Y - textSize.Height / 2f)),
                Theme.TextMuted);
        }

        // Needle with a glow at its tip, then the center hub.
        double needleAngle = (StartAngle + SweepAngle * Position(_shown)) * Math.PI / 180.0;
        // The needle stops 68 px short of the arc's radius so it does not cross the tick labels.
        float needleLength = diameter / 2f - 16f - 52f;
        var tipPoint = new PointF(centre.X + (float)(Math.Cos(needleAngle) * needleLength),
                                  centre.Y + (float)(Math.Sin(needleAngle) * needleLength));
        using (var needlePen = new Pen(Theme.Accent, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(needlePen, centre, tipPoint);
        using (var dot = new SolidBrush(Color.FromArgb(70, Theme.Accent)))
            g.FillEllipse(dot, tipPoint.X - 7, tipPoint.Y - 7, 14, 14);
        using (var hub = new SolidBrush(Theme.SurfaceHover))
            g.FillEllipse(hub, centre.X - 9, centre.Y - 9, 18, 18);
        using (var hubPen = new Pen(Theme.Accent, 2f))
            g.DrawEllipse(hubPen, centre.X - 9, centre.Y - 9, 18, 18);

        // Value + caption centered below the pivot.
        string value = _shown >= 100 ? $"{_shown:0}" : $"{_shown:0.0}";
        var valueRect = new Rectangle(0, (int)(centre.Y + 30), Width, 52);
        TextRenderer.DrawText(g, value, ValueFont, valueRect, Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        var unitRect = new Rectangle(0, valueRect.Bottom - 4, Width, 20);
        // The caption, when set, is joined to the unit with a middle dot.
        string unitCaption = Caption.Length > 0 ? $"{Unit} · {Caption}" : Unit;
        TextRenderer.DrawText(g, unitCaption, Theme.FontBody, unitRect,
            Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
