using System.Drawing.Drawing2D;
using AldaLor.Services;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// The supporting column on the chat home: a score card whose ring counts up to the PC score,
/// the four things a person watches (processor, graphics card, memory, system drive) with a bar
/// and a short reading each, and the Game Mode switch with an optional note under it.
///
/// The panel paints its own background; only the card areas (and the note, when shown) are solid.
/// </summary>
internal sealed class HomeSidePanel : Control, IAmbientCanvas
{
    internal const int Lead = 10, CardWidth = 264;

    /// <summary>Height kept free at the bottom of the column; the note is only shown above it.</summary>
    private const int MascotRoom = 180;

    private readonly Fader _knob;
    private Rectangle _scoreCard, _liveCard, _gameCard;
    private Rectangle _noteBox;

    private bool _compact;
    private bool _switchHot;

    // State the painter reads.
    private int? _score;
    private double _ring;
    private readonly Meter[] _meters;
    private bool _gameOn, _gameBusy;
    private string _word = "", _line = "", _gameLine = "", _note = "";

    internal HomeSidePanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // Theme.Background, not Color.Transparent: the panel draws its own background.
        BackColor = Theme.Background;
        // A fixed column: the card width plus the lead.
        Width = CardWidth + Lead;
        _meters = new[]
        {
            new Meter(new Text("Processor", "Processador").Value),
            new Meter(new Text("Graphics card", "Placa de vídeo").Value),
            new Meter(new Text("Memory", "Memória").Value),
            new Meter(new Text("Drive " + HomeAdvisor.SystemDrive, "Disco " + HomeAdvisor.SystemDrive).Value),
        };
        _knob = new(this, 200);
    }

    /// <summary>Clicking the Game Mode switch. The panel only raises this; nothing here touches
    /// the system.</summary>
    internal event EventHandler? GameSwitchClicked;

    // ----------------------------------------------------------------------------------------
    // State in.

    /// <summary>The PC-score card: the ring counts up to <paramref name="score"/> (from zero the
    /// first time), with <paramref name="word"/> and <paramref name="line"/> beside it.</summary>
    internal void SetScore(int? score, string word, string line)
    {
        _word = word; _line = line;
        if (score is { } target && target != _score)
        {
            // The first score counts up from zero over 1000 ms; later changes start from the
            // ring's current value, even mid-animation, over 700 ms.
            double from = _score is null ? 0 : _ring;
            // The key (this, "ring") identifies this panel's ring animation, and every call here
            // passes that same key.
            Animator.Run((this, "ring"), _score is null ? 1000 : 700,
                p => { _ring = from + (target - from) * p; Invalidate(_scoreCard); },
                Easing.OutCubic, null, 0, this);
        }
        // A null score is stored without starting an animation, so the ring keeps its last value
        // while the card shows an ellipsis.
        _score = score;
        Invalidate(_scoreCard);
    }

    /// <summary>One of the four live meters. <paramref name="percent"/> null draws the reading in
    /// the quiet color with an empty bar; <paramref name="words"/> is the reading shown at the
    /// right of the label. <paramref name="tight"/> paints the reading and the bar in the warning
    /// color. Nothing repaints when the values didn't change.</summary>
    internal void SetMeter(int index, double? percent, string words, bool tight = false)
    {
        var m = _meters[index];
        // Percentages less than half a point apart count as the same, so small jitter in the
        // readings doesn't repaint the card.
        if (m.Words == words && m.Tight == tight && Same(m.Percent, percent)) return;
        (m.Percent, m.Words, m.Tight) = (percent, words, tight);
        Invalidate(_liveCard);
    }

    /// <summary>
    /// Null only equals null; a null and a number always count as different.
    /// </summary>
    private static bool Same(double? a, double? b) => a is null ? b is null : b is not null && Math.Abs(a.Value - b.Value) < 0.5;

    /// <summary>The Game Mode toggle. <paramref name="line"/> is shown under the title; while
    /// <paramref name="busy"/> the switch takes no clicks. The switch animates only when the
    /// panel is visible.</summary>
    internal void SetGameMode(bool on, string line, bool busy = false)
    {
        if (_gameOn == on && _gameLine == line && _gameBusy == busy) return;
        _gameOn = on; _gameLine = line; _gameBusy = busy;
        // Before the handle exists, or while the panel is hidden, the knob jumps straight to its
        // end state instead of animating.
        if (IsHandleCreated && Visible) _knob.To(on ? 1 : 0); else _knob.Snap(on ? 1 : 0);
        Invalidate(_gameCard);
    }

    /// <summary>The footnote under the game card.</summary>
    internal void SetNote(string note)
    {
        if (_note == note) return;
        // The note's height depends on its text, so layout is redone and the whole panel
        // repainted.
        _note = note; Arrange(); Invalidate();
    }

    // ----------------------------------------------------------------------------------------
    // Layout. Called on every resize and when the note changes.

    private void Arrange()
    {
        int x = Lead;
        // Width never goes below 120 px, even when the control is narrower.
        int w = Math.Max(Width - Lead, 120);
        var mascotTop = Height - MascotRoom;
        // Tighter spacing when the room above the reserved bottom band is short.
        _compact = 420 > mascotTop;
        int gap = _compact ? Lead : 12;

        int y = 0;
        _scoreCard = new(x, y, w, _compact ? 96 : 104);
        y = _scoreCard.Bottom + gap;
        _liveCard = new(x, y, w, _compact ? 198 : 224);
        y = _liveCard.Bottom + gap;
        _gameCard = new(x, y, w, _compact ? 62 : 68);
        y = _gameCard.Bottom + 14;
        int noteH = _note.Length == 0 ? 0 : ChatStyle.HeightOf(_note, ChatStyle.Tiny, w - 4);
        // The note is shown only when all of it fits above the reserved bottom band; otherwise its
        // box is empty and it is neither painted nor reported as solid.
        _noteBox = noteH > 0 && y + noteH <= mascotTop ? new(x + 2, y, w - 4, noteH) : Rectangle.Empty;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }

    /// <summary>The three cards, and the note when it is shown.</summary>
    public IEnumerable<Rectangle> SolidAreas()
    { yield return _scoreCard; yield return _liveCard; yield return _gameCard;
        if (!_noteBox.IsEmpty) yield return _noteBox; }

    /// <summary>
    /// The switch is 46 by 26 px, right-aligned 16 px inside the game card and centred vertically.
    /// </summary>
    private Rectangle SwitchBox => new(_gameCard.Right - 16 - 46, _gameCard.Y + (_gameCard.Height - 26) / 2, 46, 26);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The hit area is the switch grown by 8 px each side and 10 px above and below; while
        // busy, the switch never turns hot.
        bool hot = !_gameBusy && Rectangle.Inflate(SwitchBox, 8, Lead).Contains(e.Location);
        Cursor = hot ? Cursors.Hand : Cursors.Default;
        if (hot == _switchHot) return;
        _switchHot = hot; Invalidate(_gameCard);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (!_switchHot) return;
        _switchHot = false; Invalidate(_gameCard);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a left-button release inside the same inflated box counts, and busy state blocks
        // it.
        if (e.Button != MouseButtons.Left || _gameBusy) return;
        if (Rectangle.Inflate(SwitchBox, 8, Lead).Contains(e.Location))
            GameSwitchClicked?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The whole clip is filled with the theme background because the control paints every
        // pixel itself.
        using (var bg = new SolidBrush(Theme.Background)) g.FillRectangle(bg, e.ClipRectangle);
        Ambient.Paint(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_scoreCard.IntersectsWith(e.ClipRectangle)) PaintScore(g);
        if (_liveCard.IntersectsWith(e.ClipRectangle)) PaintLive(g);
        if (_gameCard.IntersectsWith(e.ClipRectangle)) PaintGame(g);
        if (!_noteBox.IsEmpty && _noteBox.IntersectsWith(e.ClipRectangle))
            TextRenderer.DrawText(g, _note, ChatStyle.Tiny, _noteBox, ChatStyle.Quiet, ChatStyle.TopLeft);
    }

    private static void PaintCard(Graphics g, Rectangle card)
    {
        using var path = ChatStyle.Round(new Rectangle(card.X, card.Y, card.Width - 1, card.Height - 1), 14);
        using var fill = new SolidBrush(ChatStyle.Card);
        using var edge = new Pen(ChatStyle.CardEdge);
        g.FillPath(fill, path);
        g.DrawPath(edge, path);
    }

    private void PaintScore(Graphics g)
    {
        PaintCard(g, _scoreCard);
        int pad = _compact ? 12 : 16;
        const int d = 72;
        var knob = new Rectangle(_scoreCard.X + pad, _scoreCard.Y + (_scoreCard.Height - d) / 2, d, d);
        // The ring is a reading of a number you can see, not decoration: an accent arc winding up
        // from twelve o'clock, on a track.
        var arc = new RectangleF(knob.X + 6, knob.Y + 6, d - 12, d - 12);
        using (var track = new Pen(ChatStyle.Track, 6f)) g.DrawEllipse(track, arc);
        // The ring value maps to a sweep fraction clamped between 0 and 1, so a ring of 45 draws
        // 162°.
        double sweep = Math.Clamp(_ring / 100.0, 0, 1);
        // Sweeps of 0.004 or less are skipped, since a round-capped arc that short would draw as a
        // dot.
        if (_score is not null && sweep > 0.004)
        {
            using var arcPen = new Pen(Theme.Accent, 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(arcPen, arc, -90, (float)(360 * sweep));
        }
        TextRenderer.DrawText(g, _score is null ? "…" : $"{Math.Round(_ring):0}", ChatStyle.Score,
            knob, _score is null ? ChatStyle.Quiet : Theme.Text, ChatStyle.Center);

        int x = knob.Right + 16, width = _scoreCard.Right - pad - x, top = _scoreCard.Y + (_scoreCard.Height - 66) / 2;
        TextRenderer.DrawText(g, new Text("PC score", "Nota do PC").Value, ChatStyle.Small,
            new Rectangle(x, top, width, 18), ChatStyle.Soft, ChatStyle.LeftEnd);
        // The verdict is the card's large line; an empty word leaves the slot blank.
        TextRenderer.DrawText(g, _word, ChatStyle.Verdict, new Rectangle(x, top + 19, width, 28),
            Theme.Text, ChatStyle.LeftEnd);
        TextRenderer.DrawText(g, _line, ChatStyle.Small, new Rectangle(x, top + 48, width, 18),
            ChatStyle.Soft, ChatStyle.LeftEnd);
    }

    private void PaintLive(Graphics g)
    {
        PaintCard(g, _liveCard);
        int pad = _compact ? 14 : 16, gap = _compact ? 9 : 14;
        var inner = new Rectangle(_liveCard.X + 16, _liveCard.Y + pad, _liveCard.Width - 32, 0);
        TextRenderer.DrawText(g, new Text("Right now on this PC", "Agora no PC").Value, ChatStyle.TextStrong,
            new Rectangle(inner.X, inner.Y, inner.Width, 20), Theme.Text, ChatStyle.LeftEnd);
        int y = inner.Y + 20 + gap;
        foreach (var m in _meters)
        {
            const int labelH = 18, barH = 5, rowH = 29;
            var ink = m.Tight ? Theme.Warning : Theme.Text;
            var label = new Rectangle(inner.X, y, inner.Width, labelH);
            TextRenderer.DrawText(g, m.Label, ChatStyle.Small, label, ChatStyle.Soft, ChatStyle.LeftEnd);
            TextRenderer.DrawText(g, m.Words, ChatStyle.SmallStrong, label,
                m.Percent is null ? ChatStyle.Quiet : ink,
                TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            var bar = new Rectangle(inner.X, y + labelH + 6, inner.Width, barH);
            using (var track = ChatStyle.Round(bar, barH / 2))
            using (var b = new SolidBrush(ChatStyle.Track)) g.FillPath(b, track);
            // For example, 50% on a 232 px bar fills 116 px; readings are clamped to 0–100.
            int fill = m.Percent is { } p ? (int)Math.Round(inner.Width * Math.Clamp(p, 0, 100) / 100.0) : 0;
            // A fill narrower than the bar height would give a rounded path with a radius larger
            // than half its width, so it is skipped.
            if (fill >= barH)
                using (var arc = ChatStyle.Round(new Rectangle(bar.X, bar.Y, fill, barH), barH / 2))
                using (var b = new SolidBrush(m.Tight ? Theme.Warning : Theme.Accent)) g.FillPath(b, arc);
            y += rowH + gap;
        }
    }

    private void PaintGame(Graphics g)
    {
        PaintCard(g, _gameCard);
        var sw = SwitchBox;
        var inner = new Rectangle(_gameCard.X + 16, _gameCard.Y + (_gameCard.Height - 40) / 2,
            sw.X - (12 + _gameCard.X + 16), 40);
        TextRenderer.DrawText(g, new Text("Game Mode", "Modo Jogo").Value, ChatStyle.TextStrong,
            new Rectangle(inner.X, inner.Y, inner.Width, 20), Theme.Text, ChatStyle.LeftEnd);
        TextRenderer.DrawText(g, _gameLine, ChatStyle.Small, new Rectangle(inner.X, inner.Y + 22, inner.Width, 18),
            ChatStyle.Soft, ChatStyle.LeftEnd);

        double k = _knob.Value;
        var track = _switchHot ? ColorMix.Blend(ChatStyle.Edge, Theme.Text, 0.12) : ChatStyle.Edge;
        using (var path = ChatStyle.Round(new Rectangle(sw.X, sw.Y, sw.Width - 1, sw.Height - 1), 13))
        using (var b = new SolidBrush(ColorMix.Blend(track, Theme.Accent, k))) g.FillPath(b, path);
        // The knob is 20 px wide with a 3 px inset on each side, so it travels 46 − 20 − 6 = 20
        // px.
        int travel = sw.Width - 20 - 6;
        using var knob = new SolidBrush(ColorMix.Blend(
            ColorMix.Blend(Theme.Background, Theme.Text, 0.80),
            Color.White, k));
        // The knob's colour and position both follow the same animated value k, from 0 for off to
        // 1 for on.
        g.FillEllipse(knob, sw.X + 3 + (float)(travel * k), sw.Y + 3, 20, 20);
    }

    /// <summary>One of the four meters: the measured thing's name, its reading at the right of
    /// the label, and a bar for the percentage.</summary>
    private sealed class Meter(string label)
    {
        internal string Label { get; } = label;
        internal double? Percent { get; set; }
        internal string Words { get; set; } = "—";
        internal bool Tight { get; set; }
    }
}
