/*
 * Shows the assistant's lines one at a time in a bubble shaped by a window region. A line arrives
 * through Show and is either presented at once or queued, with at most three waiting. Present
 * slides the bubble up, types the text out on an animation loop and then schedules a hide, and
 * Dismiss slides it down and hands over to the next queued line. Animations are keyed by (this,
 * name), so the "type", "hide", "next" and "enter" keys each stop or replace one timer. When
 * Animator is disabled, every step happens at once.
 */
using System.Drawing.Drawing2D;
using AldaLor.Services;
using AldaLor.UI.Animation;
using Animator = AldaLor.UI.Animation.Animator;

namespace AldaLor.UI.Controls;

/// <summary>
/// The assistant's speech bubble: a portrait beside a line that types itself out,
/// with an optional action button. The tail sits on whichever side of the body
/// it has been given.
/// </summary>
internal sealed class SpeechBubble : Control
{
    private const int Gap = 16;
    private const int PortraitSize = 66;
    private const int TailSize = 13;
    private const int CharsPerSecond = 52;

    /// <summary>
    /// Child control, so its clicks are handled by its own Click handler and not by OnMouseDown.
    /// </summary>
    private readonly SoftButton _action;
    /// <summary>
    /// Lines waiting behind the shown one; Show drops new lines once three are waiting.
    /// </summary>
    private readonly Queue<AssistantLine> _queue = new();
    private AssistantLine? _line;
    private string _text = string.Empty;
    /// <summary>
    /// Number of characters of _text shown so far; the line counts as typed when this reaches
    /// _text.Length.
    /// </summary>
    private int _typed;
    private bool _closeHot;
    private bool _tailOnRight;
    private Point _home;

    internal SpeechBubble()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Visible = false;
        Cursor = Cursors.Hand;

        _action = Theme.CreateSecondaryButton(string.Empty);
        _action.Height = 32;
        _action.Font = Theme.FontBody;
        _action.TabStop = false;
        _action.Visible = false;
        _action.Click += (_, _) =>
        {
            // The page is read before Dismiss, because with animations off Dismiss can present the
            // next queued line at once and replace _line.
            string? page = _line?.ActionPage;
            Dismiss();
            if (page is not null) ActionRequested?.Invoke(this, page);
        };
        Controls.Add(_action);

        Width = 470;
        Height = 120;

        // Passed as a function rather than a fixed rectangle, so BodyLeft is read at call time and
        // follows later TailOnRight changes.
        MascotAnimator.Attach(this, () => new Rectangle(BodyLeft, Gap, 98, 82));
    }

    /// <summary>The action button was clicked — the host navigates.</summary>
    internal event EventHandler<string>? ActionRequested;

    /// <summary>Where the bubble rests when it is not animating in or out.</summary>
    internal Point Home
    {
        get => _home;
        set
        {
            _home = value;
            // The slide-in and slide-out both run under the "enter" key, so a new home during
            // either slide does not snap the bubble out of its animation.
            if (!Animator.IsRunning((this, "enter"))) Location = value;
        }
    }

    internal void Show(AssistantLine line)
    {
        // While a line is still typing, the new one only waits; it plays after this one is
        // dismissed.
        if (Visible && Typing)
        {
            // A quote does not abandon the one being read.
            if (_queue.Count < 3) _queue.Enqueue(line);
            return;
        }
        if (Visible)
        {
            if (_queue.Count < 3) _queue.Enqueue(line);
            // A finished line gives way after 400 ms without sliding out; Present then cancels its
            // pending hide.
            Animator.Delay((this, "next"), 400, PlayNext, this);
            return;
        }
        Present(line);
    }

    internal void Dismiss()
    {
        // Typing and the hide timer are stopped even when hidden, so neither can fire on a bubble
        // that is already gone.
        Animator.Stop((this, "type"));
        Animator.Stop((this, "hide"));
        if (!Visible) return;
        if (!Animator.Enabled)
        {
            Visible = false;
            PlayNext();
            return;
        }
        Animator.Run((this, "enter"), 180, p =>
                     {
                         Point h = _home;
                         // The slide-out moves the bubble 16 px down over 180 ms, eased in and
                         // out.
                         h.Y += (int)Math.Round(16 * p);
                         Location = h;
                         Invalidate();
                     }, Easing.InOutCubic,
                     () =>
                     {
                         Visible = false;
                         Location = _home;
                         // Chains the queue: each dismissed line presents the next one, if any.
                         PlayNext();
                     }, 0, this);
    }

    private bool Typing => _typed < _text.Length;

    private void PlayNext()
    {
        if (_queue.Count == 0) return;
        Present(_queue.Dequeue());
    }

    private void Present(AssistantLine line)
    {
        // The line given way to may still have its hide pending; it must not dismiss this one.
        Animator.Stop((this, "hide"));
        // SetUpAction must run before Measure, since the height adds 42 px only when the button is
        // visible.
        _line = line;
        _text = line.Message.Value;
        _typed = Animator.Enabled ? 0 : _text.Length;
        SetUpAction(line);
        // Changing Height raises OnResize, which moves the button and rebuilds the region for the
        // new size.
        Height = Measure();
        Visible = true;
        BringToFront();
        Location = _home;

        if (Animator.Enabled)
        {
            // Starts 20 px below home and rises with OutBack easing over 420 ms, so it overshoots
            // slightly before settling.
            Location = new Point(_home.X, _home.Y + 20);
            Animator.Run((this, "enter"), 420, p =>
            {
                Point h = _home;
                h.Y += (int)Math.Round(20 * (1 - p));
                Location = h;
            }, Easing.OutBack, null, 0, this);

            Animator.Loop((this, "type"), this, seconds =>
            {
                // Characters shown follow elapsed time, not frame count: after 0.5 s, 26
                // characters are shown at 52 per second.
                int shown = Math.Min((int)(seconds * CharsPerSecond), _text.Length);
                // Skips a repaint on frames where no new character appeared.
                if (shown == _typed) return;
                _typed = shown;
                Invalidate();
                if (shown >= _text.Length) FinishTyping();
            });
        }
        else FinishTyping();
        Invalidate();
    }

    private void FinishTyping()
    {
        Animator.Stop((this, "type"));
        _typed = _text.Length;
        Invalidate();
        ScheduleHide();
    }

    /// <summary>
    /// Hold time in milliseconds: a 40-character line with an action gives 3600 + 1800 + 2500 =
    /// 7900 ms.
    /// </summary>
    private void ScheduleHide()
    {
        // The player gets enough time to read: the line, plus slack for the action.
        int hold = 3600 + _text.Length * 45
                 + (_action.Visible ? 2500 : 0);
        Animator.Delay((this, "hide"), hold, Dismiss, this);
    }

    private void SetUpAction(AssistantLine line)
    {
        if (line.ActionLabel is null || line.ActionPage is null)
        {
            _action.Visible = false;
            return;
        }
        _action.Text = line.ActionLabel.Value;
        // Text width plus 34 px of padding, capped so the button fits between the text column and
        // the right gap; at 470 px wide with a left tail the cap is 345 px.
        _action.Width = Math.Min(TextRenderer.MeasureText(_action.Text, _action.Font).Width + 34,
                                 Width - TextLeft - Gap);
        _action.Visible = true;
    }

    /// <summary>Whether the tail sits on the right edge of the body instead of the left.</summary>
    internal bool TailOnRight
    {
        get => _tailOnRight;
        set
        {
            // Assigning the current value does nothing, which avoids rebuilding the region.
            if (_tailOnRight == value) return;
            _tailOnRight = value;
            UpdateShape();
            Invalidate();
        }
    }

    /// <summary>Left edge of the bubble body (the tail occupies the far edge).</summary>
    private int BodyLeft => _tailOnRight ? 0 : TailSize;
    /// <summary>Right edge of the bubble body.</summary>
    private int BodyRight => _tailOnRight ? Width - TailSize : Width;
    /// <summary>
    /// With a left tail this is 13 + 16 + 66 + 14 = 109 px: body edge, gap, portrait, then spacing.
    /// </summary>
    private int TextLeft => BodyLeft + Gap + PortraitSize + 14;
    /// <summary>
    /// Text column width, never below 80 px; at 470 px wide it is 331 px on either tail side.
    /// </summary>
    private int TextWidth => Math.Max(BodyRight - TextLeft - Gap - 14, 80);

    private int Measure()
    {
        Size text = TextRenderer.MeasureText(_text, Theme.FontBody,
                                             new Size(TextWidth, 0),
                                             TextFormatFlags.WordBreak);
        // Header offset plus wrapped text height plus button row plus bottom gap, but at least 98
        // px so the portrait fits; 40 px of text with no button gives 92, raised to 98.
        return Math.Max(36 + text.Height + (_action.Visible ? 42 : 0) + Gap, 98);
    }

    /// <summary>
    /// The 20×20 close target sits 10 px in from the body's top right corner, whichever side the
    /// tail is on.
    /// </summary>
    private Rectangle CloseRect => new(BodyRight - 30, 10, 20, 20);

    // --- Behaviour ---

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool hot = CloseRect.Contains(e.Location);
        if (hot == _closeHot) return;
        _closeHot = hot;
        // Only the close area repaints when its hover state changes.
        Invalidate(CloseRect);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click on the body finishes the line first, then puts it away.
        if (CloseRect.Contains(e.Location) || !Typing) Dismiss();
        else FinishTyping();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Hovering holds the bubble open by cancelling the pending hide.
        Animator.Stop((this, "hide"));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _closeHot = false;
        // Leaving restarts a 2.5 s hide, but only once typing is done; FinishTyping schedules it
        // otherwise.
        if (!Typing) Animator.Delay((this, "hide"), 2500, Dismiss, this);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateShape();
    }

    private void UpdateShape()
    {
        // The guard covers a resize raised before the constructor has assigned _action.
        if (_action is null) return;
        _action.Location = new Point(TextLeft, Height - Gap - _action.Height);
        using GraphicsPath shape = Shape();
        // The region clips the control to the rounded body plus tail, so the corners outside the
        // outline are neither drawn nor clickable.
        Region = new Region(shape);
    }

    private GraphicsPath Shape()
    {
        var path = new GraphicsPath();
        using (GraphicsPath body = Theme.RoundedRect(new Rectangle(BodyLeft, 0, BodyRight - BodyLeft - 1, Height - 1), 14))
            path.AddPath(body, false);
        if (_tailOnRight)
        {
            // A right tail points out from mid-height; a left tail points out 34 px above the
            // bottom. Each is a 26 px tall triangle whose base overlaps the body edge.
            int tipY = Height / 2;
            path.AddPolygon(new[]
            {
                new Point(BodyRight - 2, tipY - TailSize),
                new Point(Width - 1, tipY),
                new Point(BodyRight - 2, tipY + TailSize)
            });
        }
        else
        {
            int tipY = Height - 34;
            path.AddPolygon(new[]
            {
                new Point(14, tipY - TailSize),
                new Point(0, tipY),
                new Point(14, tipY + TailSize)
            });
        }
        return path;
    }

    /// <summary>
    /// Happy and Alert lines get their own colour; any other mood, or no line yet, uses the accent.
    /// </summary>
    private Color MoodColor => _line?.Mood switch
    {
        AssistantMood.Happy => Theme.Success,
        AssistantMood.Alert => Theme.Warning,
        _ => Theme.Accent
    };

    // --- Drawing ---

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var backdrop = new SolidBrush(Theme.Background))
            g.FillRectangle(backdrop, ClientRectangle);

        using GraphicsPath shape = Shape();
        using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height + 1),
                                                  Theme.SurfaceTop, Theme.Surface, LinearGradientMode.Vertical))
            g.FillPath(fill, shape);
        using (var ringPen = new Pen(MoodColor, 1.6f))
            g.DrawPath(ringPen, shape);
        using (GraphicsPath innerEdge = Theme.RoundedRect(new Rectangle(BodyLeft + 5, 5, BodyRight - BodyLeft - 11, Height - 11), 10))
        using (var rim = new Pen(Color.FromArgb(40, MoodColor)))
            g.DrawPath(rim, innerEdge);

        DrawPortrait(g);

        // Who is talking, and the line itself.
        TextRenderer.DrawText(g, ThemeStore.ActiveLook.Speaker.ToUpperInvariant(), Theme.FontLabel,
                              new Rectangle(TextLeft, 14, TextWidth, 18),
                              MoodColor, TextFormatFlags.Default);

        int textTop = 34;
        // Space left for the text below the header and above the button row, kept at least 20 px
        // tall.
        int textH = Height - 32 - 18 - (_action.Visible ? 42 : 0);
        // Only the typed prefix is drawn; NoPrefix keeps an ampersand in the line from being
        // treated as a mnemonic.
        TextRenderer.DrawText(g, _text[.._typed], Theme.FontBody,
                              new Rectangle(TextLeft, textTop, TextWidth, Math.Max(textH, 20)),
                              Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);

        DrawClose(g);
        // The chevron only appears once the whole line is shown.
        if (!Typing) DrawArrow(g);
    }

    private void DrawPortrait(Graphics g)
    {
        // The portrait circle is centred vertically at the body's left gap.
        var circle = new Rectangle(BodyLeft + Gap, (Height - PortraitSize) / 2, PortraitSize, PortraitSize);
        using (var ground = new LinearGradientBrush(circle, Theme.SurfaceHover, Theme.Background,
                                                    LinearGradientMode.Vertical))
            g.FillEllipse(ground, circle);

        // The portrait blinks in step with the typing.
        MascotPose pose = Typing && _typed / 3 % 2 == 0 ? MascotPose.Blink : MascotAnimator.Pose;
        Bitmap? head = MascotArt.HeadAt(CharsPerSecond, pose);
        if (head is not null)
        {
            using var clip = new GraphicsPath();
            clip.AddEllipse(circle);
            g.SetClip(clip);
            // The head is centred horizontally, drawn 8 px below the circle top and clipped to the
            // circle.
            g.DrawImageUnscaled(head, circle.X + (circle.Width - head.Width) / 2, circle.Y + 8);
            if (MascotArt.Sparkle)
                MascotArt.PaintSparkles(g, circle, MascotAnimator.Glow * 6);
            g.ResetClip();
        }

        using var rimPen = new Pen(MoodColor, 2f);
        g.DrawEllipse(rimPen, circle.X + 1, circle.Y + 1, circle.Width - 2, circle.Height - 2);
    }

    private void DrawClose(Graphics g)
    {
        // The close glyph switches to the danger colour while the pointer is over CloseRect.
        Color color = _closeHot ? Theme.Danger : Theme.TextFaint;
        TextRenderer.DrawText(g, "\uE711", Theme.FontIconSmall, CloseRect, color,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>A quiet chevron that winks once the line is done — “click for more”.</summary>
    private void DrawArrow(Graphics g)
    {
        // The chevron is skipped while the glow is below 0.35, so it appears and disappears as the
        // glow pulses.
        if (MascotAnimator.Glow < 0.35) return;
        int x = BodyRight - 26, y = Height - 22;
        using var brush = new SolidBrush(MoodColor);
        // A downward triangle 12 px wide and 7 px tall near the bottom right of the body.
        g.FillPolygon(brush, new[] { new Point(x - 6, y), new Point(x + 6, y), new Point(x, y + 7) });
    }
}
