using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// One entry of the chat view. Each item measures per width and paints from what that left
/// behind.
/// </summary>
internal abstract class ChatItem
{
    internal int Top;

    internal int Height;
    internal bool Leads;

    /// <summary>The painted box, relative to the item's area.</summary>
    internal Rectangle Body;

    internal ChatView? View { get; set; }

    /// <summary>
    /// Which side the bubble sits on. Fixed per instance.
    /// </summary>
    internal bool Mine { get; init; }

    internal bool Loose { get; init; }

    internal virtual bool Animating => false;
    internal virtual IEnumerable<ChatButton> Buttons => [];

    /// <summary>
    /// Returns the height measured at this width. Scrolling needs the sum before rows exist,
    /// and Paint needs the same numbers — so measuring once and painting against the result
    /// keeps the two from drifting apart.
    /// </summary>
    internal abstract int Measure(int width);

    internal abstract void Paint(ChatCanvas canvas, Rectangle area, bool leads);
}

/// <summary>Status that isn't attributed to either side — a divider, not a message.</summary>
internal sealed class ChatNote : ChatItem
{
    private readonly string _text;

    internal ChatNote(string text)
    {
        _text = text;
        Loose = true;
    }

    internal override int Measure(int width) => 18;

    internal override void Paint(ChatCanvas canvas, Rectangle area, bool leads)
    {
        var w = Math.Min(ChatStyle.WidthOf(_text, ChatStyle.Tiny) + 16, area.Width);
        // The shift binds after the subtraction, so this is (area.Width - w) / 2: Body is centred,
        // like the text drawn across the whole area.
        Body = new(area.Width - w >> 1, 0, w, area.Height);
        TextRenderer.DrawText(canvas.G, _text, ChatStyle.Tiny, area, ChatStyle.Quiet,
            ChatStyle.OneLine | TextFormatFlags.HorizontalCenter);
    }
}

internal sealed class ChatBubble : ChatItem
{
    private readonly RichText _text;
    private Size _size;

    // Vertical padding around the text; the other side's bubbles take 4 more.
    private const int Pad = 20;

    internal ChatBubble(string markup, bool mine = false)
    {
        Mine = mine;
        // Both weights use TextStrong, so bold spans in one's own messages look like the rest.
        _text = mine
            ? new RichText(markup, ChatStyle.TextStrong, ChatStyle.TextStrong, 20)
            : new RichText(markup, ChatStyle.Body, ChatStyle.BodyStrong, 22);
    }

    internal override int Measure(int width)
    {
        // 32 px of side padding (16 each side), with at least 60 px for the text.
        _size = _text.Layout(Math.Max(width - 32, 60));
        // The text sits 10 px or 12 px from the top, so this padding keeps the top and bottom
        // equal.
        return _size.Height + (Mine ? Pad : Pad + 4);
    }

    internal override void Paint(ChatCanvas canvas, Rectangle area, bool leads)
    {
        var g = canvas.G;
        // 33 = the 32 px of padding plus the pixel that the outline rectangle drops.
        var w = Math.Min(_size.Width + 33, area.Width);
        var box = Mine
            ? new Rectangle(area.Right - w, area.Y, w, area.Height)
            : new Rectangle(area.X, area.Y, w, area.Height);
        Body = new(box.X - area.X, 0, box.Width, box.Height);

        var round = new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1);
        // The 4 px corner marks the tail: top-right for one's own bubbles, top-left for the other
        // side's bubbles only when leads.
        using (var path = Mine ? ChatStyle.Round(round, 14, 4, 14, 14) : ChatStyle.Round(round, leads ? 4 : 14, 14, 14, 14))
        {
            using var brush = new SolidBrush(Mine ? Theme.Accent : ChatStyle.Card);
            g.FillPath(brush, path);
        }
        var ink = Mine ? ChatStyle.AccentInk : Theme.Text;
        _text.Draw(g, new Point(box.X + 16, box.Y + (Mine ? 10 : 12)), ink, ink);
    }
}

/// <summary>
/// The holding state between Enter and the answer. Without it the user's message
/// sits on its own while the reply could be seconds away, which reads as the button
/// having done nothing. The dots ride the view's clock; <see cref="Animating"/> keeps it
/// repainting while this shows.
/// </summary>
internal sealed class ChatThinking(string text) : ChatItem
{
    private readonly string _text = text;

    internal override bool Animating => true;
    internal override int Measure(int width) => 46;

    internal override void Paint(ChatCanvas canvas, Rectangle area, bool leads)
    {
        var g = canvas.G;
        var w = Math.Min(60 + ChatStyle.WidthOf(_text, ChatStyle.Small) + 17, area.Width);
        var box = new Rectangle(area.X, area.Y, w, area.Height);
        Body = new(0, 0, w, area.Height);
        using (var path = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), leads ? 4 : 14, 14, 14, 14))
        {
            using var brush = new SolidBrush(ChatStyle.Card);
            g.FillPath(brush, path);
        }
        for (var dot = 0; dot < 3; dot++)
        {
            // Staggered phases, so the eye reads a travelling wave rather than blinking.
            var phase = Math.Sin((canvas.Seconds * 1.5 - dot * 0.16) * Math.PI * 2);
            // The negative half of the wave is clamped, so each dot rests at 0.25 for half a
            // cycle. The blend then ranges from 0.35 to 0.8.
            var bright = 0.25 + 0.75 * Math.Max(phase, 0);
            using var brush = new SolidBrush(ColorMix.Blend(ChatStyle.Card, Theme.Text, 0.2 + 0.6 * bright));
            // 7 px dots 12 px apart, 20 px down a 46 px item, so they sit on its middle.
            g.FillEllipse(brush, box.X + 16 + dot * 12, box.Y + 20, 7, 7);
        }
        TextRenderer.DrawText(g, _text, ChatStyle.Small,
            new Rectangle(box.X + 60, box.Y, box.Width - 76, box.Height),
            ChatStyle.Soft, ChatStyle.OneLine);
    }
}

/// <summary>
/// A suggestion's answer: one rounded surface holding a stack of parts.
///
/// Parts stack in order with a hairline between them
/// (<see href="https://learn.microsoft.com/en-us/windows/win32/uxguide/ctrl-group-box">Group Box</see>),
/// unless a part is <see cref="CardPart.Seamless"/>. <see cref="CardPart.Measure"/> is the single
/// measurement, and <see cref="Paint"/> consumes the heights it recorded.
/// </summary>
internal sealed class ChatCard : ChatItem
{
    private readonly List<CardPart> _parts;
    private int[] _heights = [];

    internal ChatCard(params CardPart[] parts) => _parts = [.. parts];

    internal void Add(CardPart part) => _parts.Add(part);

    /// <summary>
    /// Disables every button and asks the view to lay out again, so an offer that was taken
    /// back can no longer fire.
    /// </summary>
    internal void Retire()
    {
        foreach (var part in _parts)
            foreach (var button in part.Buttons)
                button.Enabled = false;
        // Without a view, only the buttons are disabled. Hidden parts are included too, so showing
        // them later brings back no live button.
        View?.Relayout();
    }

    /// <summary>
    /// Hidden parts neither keep the view animating nor offer buttons for hit testing.
    /// </summary>
    internal override bool Animating => _parts.Any(part => part.Visible && part.Animating);
    internal override IEnumerable<ChatButton> Buttons => _parts.Where(part => part.Visible).SelectMany(part => part.Buttons);

    internal override int Measure(int width)
    {
        _heights = new int[_parts.Count];
        var total = 0;
        for (var i = 0; i < _parts.Count; i++)
        {
            // Hidden parts take no height, and the card adds no padding of its own.
            _heights[i] = _parts[i].Visible ? _parts[i].Measure(width) : 0;
            total += _heights[i];
        }
        return total;
    }

    internal override void Paint(ChatCanvas canvas, Rectangle area, bool leads)
    {
        var g = canvas.G;
        Body = new(0, 0, area.Width, area.Height);
        using var path = ChatStyle.Round(new Rectangle(area.X, area.Y, area.Width - 1, area.Height - 1), leads ? 4 : 14, 14, 14, 14);
        using (var brush = new SolidBrush(ChatStyle.Card)) g.FillPath(brush, path);

        var top = area.Y;
        var first = true;
        // A part added after the last Measure has no height yet and isn't painted until the next
        // one.
        for (var i = 0; i < _parts.Count && i < _heights.Length; i++)
        {
            var part = _parts[i];
            // A skipped part doesn't count as first, so no divider is drawn for it.
            if (!part.Visible || _heights[i] == 0) continue;
            var slot = new Rectangle(area.X, top, area.Width, _heights[i]);
            if (part.Tinted)
            {
                // A tinted part still reads as part of the card it sits in, not a card of
                // its own: it clips to the rounded shell rather than a rectangle over it.
                var saved = g.Save();
                g.SetClip(path, CombineMode.Intersect);
                using var tint = new SolidBrush(ChatStyle.Foot);
                g.FillRectangle(tint, slot);
                g.Restore(saved);
            }
            if (!first && !part.Seamless)
                using (var line = new Pen(Theme.Line)) g.DrawLine(line, area.X + 1, top, area.Right - 2, top);
            part.Paint(canvas, slot);
            top += _heights[i];
            first = false;
        }
        // The outline is drawn last so part fills and tints can't cover it.
        using var pen = new Pen(ChatStyle.CardEdge);
        g.DrawPath(pen, path);
    }
}

/// <summary>
/// One part of a card. <see cref="Seamless"/>, <see cref="Tinted"/>, <see cref="Animating"/> and
/// <see cref="Buttons"/> keep their defaults until a part actually needs them.
/// </summary>
internal abstract class CardPart
{
    internal bool Visible { get; set; } = true;
    internal bool Seamless { get; init; }
    internal virtual bool Tinted => false;
    internal virtual bool Animating => false;
    internal virtual IEnumerable<ChatButton> Buttons => [];

    /// <summary>The height painted here. The slot passed to <see cref="Paint"/> derives from this.</summary>
    internal abstract int Measure(int width);

    internal abstract void Paint(ChatCanvas canvas, Rectangle slot);
}
