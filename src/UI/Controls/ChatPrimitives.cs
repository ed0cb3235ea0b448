using System.Drawing.Drawing2D;
using System.Text;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// The drawing context handed to chat items while they paint. Buttons painted through it are
/// recorded for hit testing, so rows don't have to track their own boxes.
/// </summary>
internal sealed class ChatCanvas
{
    public ChatCanvas(ChatView view, Graphics g, double seconds)
    {
        _view = view;
        G = g;
        Seconds = seconds;
    }

    internal Graphics G { get; }
    internal double Seconds { get; }

    /// <summary>
    /// The painting origin: bubbles paint into a buffer whose 0,0 is their own corner. The shift
    /// is subtracted from every box passed to <see cref="Button"/>.
    /// </summary>
    internal Point Origin { get; set; }

    /// <summary>
    /// Records a painted box for the button: the box is translated back out of the buffer,
    /// stamped, and then painted.
    /// </summary>
    internal void Button(ChatButton button, Rectangle bounds)
    {
        // Local is the box relative to Origin, so At(Origin) gives back these bounds. For example,
        // bounds at (120, 40) with Origin (100, 30) store Local at (20, 10).
        button.Local = new Rectangle(
            bounds.X - Origin.X, bounds.Y - Origin.Y, bounds.Width, bounds.Height);
        // The stamp is taken in the same call as the box, so both always describe the same paint.
        button.Stamp = _view.Stamp;
        ChatStyle.PaintButton(G, button, bounds, _view.IsHot(button), _view.IsDown(button),
            _view.Usable(button), Seconds);
    }

    private readonly ChatView _view;
}

/// <summary>
/// A clickable token, painted by <see cref="ChatStyle.PaintButton"/>.
/// <see cref="Local"/> holds the relative box for hit testing, so rows don't re-measure.
/// </summary>
internal sealed class ChatButton
{
    private string _text;
    private bool _busy;
    private int _width;

    internal Rectangle Local;
    internal int Stamp;

    public ChatButton(string text, ChatButtonStyle style, Action? click = null)
    {
        _text = text;
        // -1 marks the width as not measured yet; the Text and Busy setters reset it because both
        // change the width.
        _width = -1;
        Style = style;
        Click = click;
        Enabled = true;
        Visible = true;
        // -1 until the button is first painted through ChatCanvas.Button.
        Stamp = -1;
    }

    internal string Text { get => _text; set { _text = value; _width = -1; } }
    internal ChatButtonStyle Style { get; }
    internal Action? Click { get; set; }
    internal bool Enabled { get; set; }
    internal bool Visible { get; set; }
    internal bool Busy { get => _busy; set { _busy = value; _width = -1; } }

    /// <summary>
    /// Whether clicks still land while a command is pending.
    /// </summary>
    internal bool WorksWhileBusy { get; init; }

    /// <summary>Screen box: the painting origin plus the element's local box.</summary>
    internal Rectangle At(Point origin) =>
        new(
            origin.X + Local.X, origin.Y + Local.Y, Local.Width, Local.Height);

    // Mirrored from ChatStyle so the element can measure itself before it is first painted.
    internal Font Font => Style switch
    {
        ChatButtonStyle.SmallFilled or ChatButtonStyle.Quiet => ChatStyle.SmallStrong,
        ChatButtonStyle.Chip => ChatStyle.Text,
        _ => ChatStyle.TextStrong,
    };

    internal int Height => Style switch
    {
        ChatButtonStyle.Text => 36,
        ChatButtonStyle.SmallFilled or ChatButtonStyle.Quiet => 32,
        _ => 40,
    };

    internal int Width
    {
        get
        {
            // The cached width stays valid until Text or Busy changes, since Style is fixed at
            // construction.
            if (_width >= 0) return _width;
            var side = Style switch
            {
                ChatButtonStyle.Filled => 36,
                ChatButtonStyle.SmallFilled or ChatButtonStyle.Quiet => 24,
                _ => 28,
            };
            // The padding per side kind is added to the label width. A busy button takes 20 more
            // for the 14 px spinner and its 6 px gap, matching the offset in PaintButton. For
            // example, a Filled label 80 px wide gives 116, or 136 while busy.
            return _width = ChatStyle.WidthOf(_text, Font) + side + (_busy ? 20 : 0);
        }
    }
}

/// <summary>
/// The type scale and the ink of the chat window, in one place. A stray <c>new Font</c>
/// silently forks the layout: measurement and paint land on different fonts. Sizes step
/// in quarter points, because a whole point is too coarse a step for a window of ~11 pt.
/// </summary>
internal static class ChatStyle
{
    internal static readonly Font Body = new("Segoe UI", 10.75f);
    internal static readonly Font BodyStrong = new("Segoe UI Semibold", 10.75f);
    internal static readonly Font Text = new("Segoe UI", 10.5f);
    internal static readonly Font TextStrong = new("Segoe UI Semibold", 10.5f);
    internal static readonly Font Small = new("Segoe UI", 9.75f);
    internal static readonly Font SmallStrong = new("Segoe UI Semibold", 9.75f);
    internal static readonly Font Tiny = new("Segoe UI", 9.25f);

    internal static readonly Font Verdict = new("Segoe UI Semibold", 14.25f);

    internal static readonly Font Score = new("Segoe UI Semibold", 18f);
    internal static readonly Font Glyph = new(Theme.IconFamily, 15f);

    /// <summary>
    /// Ink for reading text: soft for secondary text, muted for captions and disabled labels.
    /// </summary>
    internal static Color Soft => Theme.TextSoft;
    internal static Color Quiet => Theme.TextMuted;

    internal static Color Card => Theme.Surface;
    internal static Color CardEdge => Theme.Border;
    internal static Color Well => Theme.SurfaceHover;
    internal static Color Foot => Theme.SurfaceTop;
    /// <summary>
    /// Border pulled 14% toward the text ink, a little firmer than CardEdge, for button outlines.
    /// </summary>
    internal static Color Edge => ColorMix.Blend(Theme.Border, Theme.Text, 0.14);

    /// <summary>The caption strip's own tinting — matches the sidebar it sits over.</summary>
    internal static Color Tray => Theme.Sidebar;

    internal static Color Track => Theme.Border;

    /// <summary>Ink for anything drawn on <see cref="Theme.Accent"/>.</summary>
    internal static Color AccentInk => Theme.InkOn(Theme.Accent);

    // Mnemonics stay off: "&" is far more common in these labels ("Add E&xclusions")
    // than an Alt+X accelerator that would be worth the missing space.
    private const TextFormatFlags Measuring = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    /// <summary>
    /// Built on Measuring, so a painted one-line label uses the same flags that WidthOf measured it
    /// with. EndEllipsis only cuts in when the box is narrower than that width.
    /// </summary>
    internal const TextFormatFlags OneLine = Measuring | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;

    internal const TextFormatFlags OneLineRight = OneLine | TextFormatFlags.Right;
    /// <summary>
    /// WordBreak replaces SingleLine; HeightOf measures with these flags.
    /// </summary>
    internal const TextFormatFlags Wrapped = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
    internal const TextFormatFlags Centered = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
        TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

    /// <summary>The names the painted cards use for the same flags.</summary>
    internal const TextFormatFlags LeftEnd = OneLine;
    internal const TextFormatFlags Center = Centered;
    internal const TextFormatFlags TopLeft = Wrapped;

    /// <summary>The laid-out width of a label.</summary>
    internal static int WidthOf(string text, Font font) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font, Size.Empty, Measuring).Width;

    /// <summary>
    /// Empty text is 0 high without measuring. The width is floored at 20 so a zero or negative
    /// width still measures, and a height of 0 leaves the height unbounded.
    /// </summary>
    internal static int HeightOf(string text, Font font, int width) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font, new Size(Math.Max(width, 20), 0), Wrapped).Height;

    /// <summary>
    /// Filled on first use per font by SpaceOf; entries are never removed.
    /// </summary>
    private static readonly Dictionary<Font, int> Spaces = [];

    /// <summary>
    /// What one space is worth in a font. Measured as "a a" against "aa" rather than as a bare
    /// space, because <see cref="TextRenderer"/> eats leading and trailing blanks.
    /// </summary>
    internal static int SpaceOf(Font font) =>
        Spaces.TryGetValue(font, out var gap)
            ? gap
            : Spaces[font] = Math.Max(WidthOf("a a", font) - WidthOf("aa", font), 2);

    /// <summary>
    /// A capsule when the radius is half the height, so the same call gives both shapes.
    /// </summary>
    internal static GraphicsPath Round(Rectangle box, int radius) =>
        Round(box, radius, radius, radius, radius);

    /// <summary>A rectangle with its own radius per corner; a zero radius leaves a square corner.</summary>
    internal static GraphicsPath Round(Rectangle box, int topLeft, int topRight, int bottomRight, int bottomLeft)
    {
        // An arc's box is twice its radius, so each radius has to fit within half of the box's
        // width and height for the corners to meet.
        var path = new GraphicsPath();
        // Corners are added clockwise from the top-left. A zero-length line still places the
        // corner point, so the straight edges run into it.
        if (topLeft > 0) path.AddArc(box.X, box.Y, topLeft * 2, topLeft * 2, 180f, 90f);
        else path.AddLine(box.X, box.Y, box.X, box.Y);
        if (topRight > 0) path.AddArc(box.Right - topRight * 2, box.Y, topRight * 2, topRight * 2, 270f, 90f);
        else path.AddLine(box.Right, box.Y, box.Right, box.Y);
        if (bottomRight > 0) path.AddArc(box.Right - bottomRight * 2, box.Bottom - bottomRight * 2, bottomRight * 2, bottomRight * 2, 0f, 90f);
        else path.AddLine(box.Right, box.Bottom, box.Right, box.Bottom);
        if (bottomLeft > 0) path.AddArc(box.X, box.Bottom - bottomLeft * 2, bottomLeft * 2, bottomLeft * 2, 90f, 90f);
        else path.AddLine(box.X, box.Bottom, box.X, box.Bottom);
        // Closing draws the left edge from the bottom-left corner back to the start.
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Paints one button: filled kinds on the accent, the others outlined, with a spinner ahead
    /// of the label while the button is busy.
    /// </summary>
    internal static void PaintButton(Graphics g, ChatButton button, Rectangle bounds, bool hot, bool down,
        bool usable, double seconds)
    {
        // Only a usable button sinks by 1 px on every side when pressed; a disabled one doesn't
        // react.
        if (down && usable) bounds = Rectangle.Inflate(bounds, -1, -1);
        // One pixel off the right and bottom keeps the outline's stroke inside bounds.
        var box = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        var radius = button.Style switch
        {
            ChatButtonStyle.SmallFilled or ChatButtonStyle.Quiet => 9,
            ChatButtonStyle.Chip => box.Height / 2,
            _ => 10,
        };
        using var path = Round(box, radius);

        Color ink;
        if (button.Style is ChatButtonStyle.Filled or ChatButtonStyle.SmallFilled)
        {
            // A disabled fill is the card blended 30% toward the accent.
            using var fill = new SolidBrush(!usable ? ColorMix.Blend(Card, Theme.Accent, 0.3) : hot ? Theme.AccentHover : Theme.Accent);
            g.FillPath(fill, path);
            ink = usable ? AccentInk : Quiet;
        }
        else
        {
            // Outlined kinds other than Chip get no fill unless hot; Color.Empty skips the fill
            // below.
            var back = button.Style == ChatButtonStyle.Chip
                ? (hot && usable ? Well : Card)
                : (hot && usable ? ColorMix.Blend(Card, Theme.Text, 0.07) : Color.Empty);
            if (!back.IsEmpty)
            {
                using var fill = new SolidBrush(back);
                g.FillPath(fill, path);
            }
            using var pen = new Pen(!usable ? Theme.Border : hot ? ColorMix.Blend(Edge, Theme.Accent, 0.6) : Edge);
            g.DrawPath(pen, path);
            ink = usable ? Theme.Text : Quiet;
        }

        var label = bounds;
        if (button.Busy)
        {
            var textWidth = WidthOf(button.Text, button.Font);
            // Spinner and label are centred as one group: 14 px spinner, 6 px gap, then text. For
            // example, width 120 with text 70 gives x = 15 and the label at 35.
            var x = bounds.X + (bounds.Width - textWidth - 20) / 2;
            DrawSpinner(g, new Rectangle(x, bounds.Y + (bounds.Height - 14) / 2, 14, 14), ink, seconds);
            // The label is already placed, so it is drawn with left-aligned OneLine; the 8 spare
            // pixels absorb rounding.
            label = new Rectangle(x + 20, bounds.Y, textWidth + 8, bounds.Height);
        }
        TextRenderer.DrawText(g, button.Text, button.Font, label, ink, button.Busy ? OneLine : Centered);
    }

    /// <summary>A tick on a 24-unit grid scaled to the box.</summary>
    internal static void DrawCheck(Graphics g, Rectangle box, Color color, float weight = 2.2f)
    {
        // Only the width sets the unit, so the tick keeps its shape only in a square box.
        var unit = box.Width / 24f;
        using var pen = new Pen(color, weight)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        g.DrawLines(pen,
        [
            new PointF(box.X + 5f * unit, box.Y + 12.5f * unit),
            new PointF(box.X + 9.5f * unit, box.Y + 17f * unit),
            new PointF(box.X + 19f * unit, box.Y + 7.5f * unit),
        ]);
    }

    /// <summary>A tick inside a circle, on the same 24-unit grid.</summary>
    internal static void DrawCheckCircle(Graphics g, Rectangle box, Color color)
    {
        var unit = box.Width / 24f;
        using var pen = new Pen(color, 2f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        g.DrawEllipse(pen, box.X + 3f * unit, box.Y + 3f * unit, 18f * unit, 18f * unit);
        g.DrawLines(pen,
        [
            new PointF(box.X + 8f * unit, box.Y + 12.3f * unit),
            new PointF(box.X + 10.8f * unit, box.Y + 15f * unit),
            new PointF(box.X + 16f * unit, box.Y + 9.5f * unit),
        ]);
    }

    /// <summary>A three-quarter arc turning with the clock.</summary>
    internal static void DrawSpinner(Graphics g, Rectangle box, Color color, double seconds)
    {
        // The arc is inset one sixth on each side. A 14 px box gives a circle about 9.3 px across.
        var unit = box.Width / 6f;
        using var pen = new Pen(color, 2.2f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        // 420° per second is one turn in about 0.86 s; the modulo keeps the start angle in 0–360.
        g.DrawArc(pen, box.X + unit, box.Y + unit, box.Width - unit * 2f, box.Height - unit * 2f,
            (float)(seconds * 420d % 360d), 270f);
    }

    /// <summary>An empty circle on the 24-unit grid.</summary>
    internal static void DrawRing(Graphics g, Rectangle box, Color color)
    {
        var unit = box.Width / 24f;
        using var pen = new Pen(color, 2f);
        // 14 units wide, starting at unit 5, so the ring is centred on the 24-unit grid.
        g.DrawEllipse(pen, box.X + 5f * unit, box.Y + 5f * unit, 14f * unit, 14f * unit);
    }
}

/// <summary>
/// Body copy with inline <c>**strong**</c> spans, laid out once per width.
///
/// Painting goes through <see cref="TextRenderer"/> (GDI, no mnemonics), the same call that
/// measures the words, so layout and paint agree.
/// </summary>
internal sealed class RichText
{
    // Markdown's bold token. The text is split into words once, where the bubble is built, and
    // the layout per width is cached, so repainting costs nothing.
    internal RichText(string markup, Font plain, Font strong, int lineHeight)
    {
        _plain = plain;
        _strong = strong;
        _lineHeight = lineHeight;

        // Odd entries lie between markers and are bold. "a **b** c" splits into "a ", "b", " c". A
        // marker left unclosed bolds everything after it.
        var spans = markup.Split("**");
        // The flag carries across spans, so a blank before a marker still gives a gap to the first
        // bold word.
        var glued = false;
        for (var span = 0; span < spans.Length; span++)
        {
            var body = spans[span];
            var bold = span % 2 == 1;
            var start = -1;
            for (var i = 0; i <= body.Length; i++)
            {
                var end = i == body.Length;
                var c = end ? ' ' : body[i];
                // Only ' ' and '\n' end a word. Any other whitespace, such as '\t' or '\r', stays
                // inside it.
                if (!end && c != ' ' && c != '\n')
                {
                    if (start < 0) start = i;
                    continue;
                }
                // A run of blanks sets the flag once, so repeated spaces collapse to one gap.
                if (start >= 0)
                {
                    _words.Add((body[start..i], bold, glued, false));
                    glued = false;
                    start = -1;
                }
                if (end) break;
                if (c == '\n')
                {
                    // A line break is an entry of its own.
                    _words.Add((string.Empty, bold, false, true));
                    // A word right after a break starts its line with no gap.
                    glued = false;
                }
                else
                {
                    glued = true;
                }
            }
        }
    }

    private readonly Font _plain;
    private readonly Font _strong;
    private readonly int _lineHeight;

    // The width last laid out for, and the size it gave; -1 means nothing is laid out yet.
    private Size _size;
    private readonly List<(string Text, bool Strong, int X, int Y)> _runs = [];
    private readonly List<(string Text, bool Bold, bool GluedBefore, bool Break)> _words = [];
    private int _width = -1;

    // Wrap word by word, gathering neighbouring words of the same weight into one run.
    internal Size Layout(int width)
    {
        // Same width: _runs still hold that layout, so nothing is redone.
        if (width == _width) return _size;
        _width = width;
        _runs.Clear();

        var line = 0;
        var y = 0;
        var widest = 0;
        var runX = 0;
        var runStrong = false;
        StringBuilder? run = null;

        // Flush stores the current y, so it has to run before y moves to the next line.
        void Flush()
        {
            if (run is { Length: > 0 }) _runs.Add((run.ToString(), runStrong, runX, y));
            run = null;
        }
        foreach (var (text, bold, gluedBefore, isBreak) in _words)
        {
            if (isBreak)
            {
                Flush();
                widest = Math.Max(widest, line);
                line = 0;
                y += _lineHeight;
                continue;
            }
            var font = bold ? _strong : _plain;

            var w = ChatStyle.WidthOf(text, font);
            // The gap only applies mid-line, so a wrapped word starts at x 0.
            var gap = gluedBefore && line > 0 ? ChatStyle.SpaceOf(font) : 0;
            // line > 0 means a word wider than the whole width is still placed, alone on its line,
            // rather than wrapping forever.
            if (line > 0 && line + gap + w > width)
            {
                Flush();
                widest = Math.Max(widest, line);
                line = 0;
                y += _lineHeight;
                gap = 0;
            }
            if (run is null || runStrong != bold)
            {
                Flush();
                run = new StringBuilder();
                runStrong = bold;
                // The gap becomes the new run's offset instead of a space character.
                runX = line + gap;
            }
            // Re-joined at the space TextRenderer ate.
            else if (gap > 0) run.Append(' ');
            run.Append(text);
            line += gap + w;
        }
        Flush();
        widest = Math.Max(widest, line);
        // The width is capped because an overlong word can push widest past it. The height always
        // has at least one line, even for empty markup. For example, two lines at 22 give 44.
        return _size = new Size(Math.Min(widest, width), y + _lineHeight);
    }

    internal void Draw(Graphics g, Point origin, Color ink, Color strongInk)
    {
        foreach (var (text, strong, x, y) in _runs)
        {
            var font = strong ? _strong : _plain;

            // Each run is centred vertically on its line, using the font it is drawn with.
            var drop = Math.Max((_lineHeight - font.Height) / 2, 0);
            TextRenderer.DrawText(g, text, font, new Point(origin.X + x, origin.Y + y + drop),
                strong ? strongInk : ink, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }
    }
}
