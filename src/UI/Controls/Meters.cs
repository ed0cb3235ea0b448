using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>A score as a ring that fills, with the number in the middle; it can count up to its value.</summary>
internal sealed class ScoreRing : Control
{
    private double _shown;

    internal ScoreRing()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(84, 84);
    }

    /// <summary>The value of a full ring.</summary>
    internal int Maximum { get; set; } = 100;

    /// <summary>The ring's colour for a value; by default a health score's good, fair or poor.</summary>
    internal Func<int, Color>? ColorFor { get; set; }

    internal int Value { get; private set; }

    /// <summary>Counts up from where the ring stands to <paramref name="value"/>.</summary>
    internal void AnimateTo(int value, int durationMs = 900, int delayMs = 0)
    {
        Value = value;
        var from = _shown;
        Animator.Run((this, "score"), durationMs, p => { _shown = from + (value - from) * p; Invalidate(); },
            Easing.OutCubic, null, delayMs, this);
    }

    private Color Ink(int value) => ColorFor?.Invoke(value)
        ?? (value >= Maximum * 0.8 ? Theme.Success : value >= Maximum * 0.5 ? Theme.Warning : Theme.Danger);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        const float Thickness = 7f;
        var side = Math.Min(Width, Height) - Thickness - 1;
        var ring = new RectangleF(Thickness / 2 + 0.5f, Thickness / 2 + 0.5f, side, side);
        var shown = (int)Math.Round(_shown);
        using (var track = new Pen(ChatStyle.Track, Thickness)) g.DrawEllipse(track, ring);
        var share = Maximum <= 0 ? 0 : Math.Clamp(_shown / Maximum, 0, 1);
        if (share > 0.01)
            using (var arc = new Pen(Ink(shown), Thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, ring, -90f, (float)(360 * share));
        TextRenderer.DrawText(g, shown.ToString(), ChatStyle.Score, ClientRectangle, Theme.Text, ChatStyle.Centered);
    }
}

/// <summary>
/// One requirement of a game beside what this PC has: a caption over a bar with notches at the
/// minimum and the recommended tiers, filled up to the PC's share of the high tier.
/// </summary>
internal sealed class TierMeter : Control
{
    private double _minimum, _recommended, _value, _shown;

    internal TierMeter()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(160, 30);
    }

    internal string Caption { get; set; } = string.Empty;

    /// <summary>Notches and fill as shares of the high tier (1.0); the fill grows after <paramref name="delayMs"/>.</summary>
    internal void Show(double minimum, double recommended, double value, int delayMs = 0)
    {
        _minimum = minimum;
        _recommended = recommended;
        _value = value;
        Animator.Run((this, "fill"), 700, p => { _shown = value * p; Invalidate(); }, Easing.OutCubic, null, delayMs, this);
    }

    private Color Ink => _value >= 1 ? Theme.Success : _value >= _recommended ? Theme.Accent
        : _value >= _minimum ? Theme.Warning : Theme.Danger;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        TextRenderer.DrawText(g, Caption, ChatStyle.Tiny, new Rectangle(0, 0, Width, 16), ChatStyle.Soft, ChatStyle.OneLine);
        var track = new Rectangle(0, Height - 9, Width - 1, 6);
        using (var path = ChatStyle.Round(track, 3))
        using (var fill = new SolidBrush(ChatStyle.Track))
            g.FillPath(fill, path);
        var width = (int)Math.Round(track.Width * Math.Clamp(_shown, 0, 1));
        if (width >= 6)
            using (var path = ChatStyle.Round(new Rectangle(track.X, track.Y, width, track.Height), 3))
            using (var fill = new SolidBrush(Ink))
                g.FillPath(fill, path);
        using var notch = new Pen(Theme.Text, 1.5f);
        foreach (var tier in new[] { _minimum, _recommended })
        {
            var x = track.X + (int)Math.Round(track.Width * Math.Clamp(tier, 0, 1));
            g.DrawLine(notch, x, track.Y - 3, x, track.Bottom + 2);
        }
    }
}
