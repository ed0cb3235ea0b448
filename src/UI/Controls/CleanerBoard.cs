/*
 * A painted card for a disk cleanup page. It shows a summary card with the amount that can be
 * freed, a disk bar and a Clean button, a list of categories with tick boxes and measured sizes,
 * and a mascot face with a speech bubble below. Callers push state in through SetPhase, SetDisk,
 * SetFound, MarkCleaned and Forget. Arrange computes every rectangle for a given width and
 * registers click zones, and the Paint methods only read those rectangles, shifted by dy. Clicks
 * come back through OnZoneClicked as CleanClicked, AgainClicked or a toggled row raising Toggled,
 * and Going drives the caption, the big figure, the button and the bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AldaLor.Services;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>The page's middle, with nothing around it to watch.</summary>
/// <remarks>
/// One card says what there is to free and carries the button, and the list beside it says
/// what it is. Nothing here is deleted until Clean is pressed, and what is left unticked is
/// left unticked: tap what to throw out.
/// </remarks>
internal sealed class CleanerBoard : PaintedCard, IAmbientCanvas
{
    private static readonly Font BigFont = new("Segoe UI Semibold", 45F);
    private static readonly Font WordsFont = new("Segoe UI Semibold", 22.5F);
    private static readonly Font ButtonFont = new("Segoe UI Semibold", 11.25F);
    /// <summary>
    /// Width of the summary card only when it sits beside the list; when stacked it takes the whole
    /// width.
    /// </summary>
    private const int SummaryWidth = 340;
    private const int Between = 16;
    /// <summary>
    /// Below 760 px of width the list moves under the summary card instead of beside it.
    /// </summary>
    private const int StackBelow = 760;
    private const int Pad = 24;
    private const int ListPad = 16;
    private const int HeaderHeight = 46;
    private const int Tick = 22;
    private const int SizeColumn = 78;
    private const int BigHeight = 70;
    private const int ButtonHeight = 48;
    private const int Head = 40;
    /// <summary>
    /// A row's sentence is given at most three lines of height; longer text is cut with an ellipsis
    /// when painted.
    /// </summary>
    private const int MaxLines = 3;
    /// <summary>
    /// Room kept to the right of the bubble, and only when the control is at least 640 px wide.
    /// </summary>
    private const int MascotColumn = 150;
    private const TextFormatFlags BigText = TextFormatFlags.SingleLine | TextFormatFlags.NoClipping
        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private readonly List<CleanLine> _lines;
    private readonly string _heading, _again, _note, _say;
    /// <summary>
    /// Plain objects used as zone keys and compared by reference in OnZoneClicked; rows use their
    /// own CleanLine as key.
    /// </summary>
    private readonly object _cleanKey = new(), _againKey = new();
    private CleanPhase _phase;
    private string _drive = "C:";
    private long _diskUsed, _diskTotal;
    private double _seconds;
    /// <summary>
    /// Static, so it is measured once and shared by every board; zero means not measured yet.
    /// </summary>
    private static int _lineHeight;
    /// <summary>
    /// Layout rectangles in unscrolled coordinates, filled in by Arrange and moved by dy only when
    /// painted.
    /// </summary>
    private Rectangle _summaryBox, _listBox, _captionBox, _bigBox, _diskBox, _barBox, _legendBox,
        _buttonBox, _noteBox, _headingBox, _countBox, _againBox, _faceBox, _bubbleBox, _sayBox;
    private int _headerRule;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>
    /// The rows are copied into a private list, and the fixed strings are resolved once here, while
    /// Caption, ButtonText and the other texts call L again on each paint.
    /// </summary>
    internal CleanerBoard(IEnumerable<CleanLine> lines)
    {
        _lines = new List<CleanLine>();
        _lines.AddRange(lines);
        _heading = L("What goes", "O que vai sair");
        _again = L("Look again", "Olhar de novo");
        _note = L("What is deleted here doesn't come back. Photos, games and documents are never on this list.",
                  "O que for apagado aqui não volta. Fotos, jogos e documentos nunca entram nesta lista.");
        _say = L("I only ticked what is safe to delete. What may be yours, I leave for you to decide.",
                 "Marquei só o que é seguro apagar. O que pode ter coisa sua, eu deixo você decidir.");
        AccessibleName = L("Cleanup", "Limpeza");
        AccessibleRole = AccessibleRole.Grouping;
        // A lambda rather than a rectangle, so the animator always reads the face box from the
        // latest layout.
        MascotAnimator.Attach(this, () => _faceBox);
        Ready();
    }

    internal event Action<CleanLine>? Toggled;
    internal event EventHandler? CleanClicked, AgainClicked;

    internal IReadOnlyList<CleanLine> Lines => _lines;
    internal CleanPhase Phase => _phase;

    /// <summary>What is ticked, counted the way Clean would count it.</summary>
    internal long Going => _lines.Where(line => line.Ticked && !line.Cleaned && line.Bytes > 0).Sum(line => line.Bytes);
    internal Rectangle ButtonBox => _buttonBox;

    /// <summary>
    /// Returns Rectangle.Empty for an unknown id; with duplicate ids only the first row is found.
    /// </summary>
    internal Rectangle TickBoxOf(string id) => _lines.FirstOrDefault(line => line.Id == id)?.TickBox ?? Rectangle.Empty;
    /// <summary>
    /// Gates both the Clean zone in Arrange and the enabled look of the button.
    /// </summary>
    private bool CanClean => _phase == CleanPhase.Ready && Going > 0;
    /// <summary>
    /// Counts rows not marked Yours that still hold bytes, ticked or not, so the page can say space
    /// is there even when nothing is ticked.
    /// </summary>
    private bool LeftoversFound => _lines.Any(line => !line.Yours && !line.Cleaned && line.Bytes > 0);

    /// <summary>
    /// Any phase but Ready starts one looping animation under the key (this, "spin") that stores
    /// the elapsed time and repaints only the big figure and the button, the two places a spinner
    /// is drawn. Rearrange follows because the row zones and the Look again link exist only in
    /// Ready.
    /// </summary>
    internal void SetPhase(CleanPhase phase)
    {
        _phase = phase;
        if (phase == CleanPhase.Ready) Animator.Stop((this, "spin"));
        else Animator.Loop((this, "spin"), this, seconds =>
        {
            _seconds = seconds;
            if (!_bigBox.IsEmpty) Invalidate(_bigBox);
            if (!_buttonBox.IsEmpty) Invalidate(_buttonBox);
        });
        Rearrange();
    }

    /// <summary>Puts the page back to asking, with nothing measured yet.</summary>
    internal void Forget(bool keepCleaned = false)
    {
        foreach (var line in _lines)
        {
            // -1 marks a row as unmeasured: it is left out of Going and painted as "…" while
            // Looking, "—" otherwise.
            line.Bytes = -1;
            if (!keepCleaned) line.Cleaned = false;
        }
        // Only a repaint: clearing sizes does not change any row's height.
        Invalidate();
    }

    internal void SetDisk(string drive, long used, long total)
    {
        _drive = drive;
        _diskUsed = used;
        _diskTotal = total;
        Invalidate();
    }

    /// <summary>What one category weighs has been counted, one row at a time.</summary>
    /// <remarks>
    /// A sentence is passed only when it has changed, and the rows are laid out again then:
    /// going from "nothing" to "2 thumbnail folders" makes the line wrap to a second row,
    /// and the sizes the list was arranged for are no longer true. Changing a number down
    /// the column is free.
    /// </remarks>
    internal void SetFound(string id, long bytes, string? sentence = null)
    {
        var line = _lines.FirstOrDefault(candidate => candidate.Id == id);
        if (line == null) return;
        line.Bytes = bytes;
        // A cleaned row stays cleaned only if the new count is zero or unmeasured; a positive
        // count, say 5 MB found again, makes it a normal row.
        line.Cleaned = line.Cleaned && !(bytes > 0);
        if (sentence != null && sentence != line.Sentence)
        {
            line.Sentence = sentence;
            Rearrange();
        }
        else Invalidate();
    }

    /// <summary>One row has been taken off the disk, and its size is off the bill.</summary>
    internal void MarkCleaned(string id)
    {
        var line = _lines.FirstOrDefault(candidate => candidate.Id == id);
        if (line == null) return;
        line.Cleaned = true;
        Invalidate();
    }

    /// <summary>
    /// The three opaque regions; the round face is not among them.
    /// </summary>
    public IEnumerable<Rectangle> SolidAreas()
    {
        yield return _summaryBox;
        yield return _listBox;
        yield return _bubbleBox;
    }

    private static int LineHeight
    {
        get
        {
            // The same height every row is measured at
            if (_lineHeight == 0) _lineHeight = Math.Max(ChatStyle.HeightOf("Ág", ChatStyle.Small, 400), 14);
            return _lineHeight;
        }
    }

    /// <summary>What the card has to say, as the pass goes.</summary>
    private string Caption => _phase switch
    {
        CleanPhase.Looking => L("Seeing what can go", "Vendo o que dá pra liberar"),
        CleanPhase.Cleaning => L("Freeing up now", "Liberando agora"),
        _ => Going > 0 || LeftoversFound ? L("Can be freed right now", "Dá pra liberar agora") : L("I found nothing left over", "Não achei nada sobrando"),
    };

    private string ButtonText => _phase switch
    {
        CleanPhase.Looking => L("Clean", "Limpar"),
        CleanPhase.Cleaning => L("Cleaning…", "Limpando…"),
        _ => Going > 0 ? L("Clean " + HomeAdvisor.Size(Going), "Limpar " + HomeAdvisor.Size(Going))
            : LeftoversFound ? L("Tick what should go", "Marque o que quer limpar") : L("Nothing to clean", "Nada pra limpar"),
    };

    private string CountText
    {
        get
        {
            var ticked = _lines.Count(line => line.Ticked);
            return L($"{ticked} of {_lines.Count} ticked", $"{ticked} de {_lines.Count} marcados");
        }
    }

    private string UsedText
    {
        get
        {
            // Empty until SetDisk has given a positive total.
            if (_diskTotal <= 0) return string.Empty;
            // Bytes to GiB (2^30), rounded with Math.Round's default half-to-even, so 2.5 GiB
            // shows as 2.
            var used = (long)Math.Round(_diskUsed / 1_073_741_824.0);
            var total = (long)Math.Round(_diskTotal / 1_073_741_824.0);
            return L($"{used} of {total} GB used", $"{used} de {total} GB usados");
        }
    }

    protected override int Arrange(int width)
    {
        var stacked = width < StackBelow;
        var summaryWidth = stacked ? width : SummaryWidth;
        // ButtonHeight equals twice Pad, so this leaves a 24 px margin on each side: 340 − 48 =
        // 292 px when side by side.
        var inner = summaryWidth - ButtonHeight;

        // Fixed rows from the top: caption at 24, big figure at 44, disk line at 128, bar at 154
        // and legend at 173, ending at 189.
        var y = Pad;
        _captionBox = new Rectangle(Pad, y, inner, 18); y += 20;
        _bigBox = new Rectangle(Pad, y, inner, BigHeight); y += 84;
        _diskBox = new Rectangle(Pad, y, inner, 18); y += 26;
        _barBox = new Rectangle(Pad, y, inner, 10); y += 10 + 9;
        _legendBox = new Rectangle(Pad, y, inner, 16); y += 16;
        // What the list names, kept on the card rather than along the page
        var noteHeight = ChatStyle.HeightOf(_note, ChatStyle.Tiny, inner);
        // The card's bottom: a 22 px gap, the button, 10 px, the note and the bottom margin.
        var noteEnd = y + Tick + ButtonHeight + 10 + noteHeight + Pad;

        var listLeft = stacked ? 0 : SummaryWidth + Between;
        var listTop = stacked ? noteEnd + Between : 0;
        var listWidth = width - listLeft;
        var listHeight = ArrangeList(listLeft, listTop, listWidth);
        // Side by side, both cards take the taller of the two heights so their bottoms line up.
        if (!stacked) noteEnd = listHeight = Math.Max(noteEnd, listHeight);

        _summaryBox = new Rectangle(0, 0, summaryWidth, noteEnd);
        _listBox = new Rectangle(listLeft, listTop, listWidth, listHeight);
        // The note and the button are placed up from the card's bottom, so height added to match
        // the list opens between the legend and the button.
        _noteBox = new Rectangle(Pad, noteEnd - Pad - noteHeight, inner, noteHeight);
        _buttonBox = new Rectangle(Pad, _noteBox.Top - 10 - ButtonHeight, inner, ButtonHeight);
        // No zone when Clean can't run, so a dimmed button does not react; a toggle rearranges,
        // which brings the zone back when Going turns positive.
        if (CanClean) Zone(_buttonBox, _cleanKey);

        // The mascot line sits 20 px under whichever card ends lower.
        var talkTop = Math.Max(_summaryBox.Bottom, _listBox.Bottom) + 20;
        // 52 is the bubble's left edge and 32 its inner padding; the text width never goes below
        // 160.
        var talkWidth = Math.Max(width - 52 - 32 - (width >= 640 ? MascotColumn : 0), 160);
        // The bubble shrinks to the sentence when it fits on one line.
        var sayWidth = Math.Min(ChatStyle.WidthOf(_say, ChatStyle.Body) + 2, talkWidth);
        var sayHeight = ChatStyle.HeightOf(_say, ChatStyle.Body, sayWidth);
        _faceBox = new Rectangle(0, talkTop, Head, Head);
        // At least as tall as the 40 px face.
        _bubbleBox = new Rectangle(52, talkTop, sayWidth + 32, Math.Max(sayHeight + Tick, Head));
        _sayBox = new Rectangle(_bubbleBox.X + 16, talkTop + (_bubbleBox.Height - sayHeight) / 2, sayWidth, sayHeight);

        return Math.Max(_faceBox.Bottom, _bubbleBox.Bottom) + 2;
    }

    /// <summary>
    /// Lays out the list header and each row from top, and returns the list card's height.
    /// </summary>
    private int ArrangeList(int left, int top, int width)
    {
        var right = left + width - ListPad;
        var ready = _phase == CleanPhase.Ready;
        var againWidth = ChatStyle.WidthOf(_again, ChatStyle.SmallStrong) + 2;
        // The Look again link exists only in Ready, and its click zone reaches 8 px beyond the
        // text on every side.
        _againBox = ready ? new Rectangle(right - againWidth, top + 13, againWidth, 20) : Rectangle.Empty;
        if (ready) Zone(Rectangle.Inflate(_againBox, 8, 8), _againKey);

        var countWidth = ChatStyle.WidthOf(CountText, ChatStyle.Small) + 10;
        // The count sits 18 px left of the link, or against the right margin when there is no
        // link.
        var countRight = ready ? _againBox.Left - 18 : right;
        _countBox = new Rectangle(countRight - countWidth, top, countWidth, HeaderHeight);
        _headingBox = new Rectangle(left + ListPad, top, Math.Max(_countBox.Left - 8 - left - ListPad, Head), HeaderHeight);

        var y = top + HeaderHeight;
        // The header rule is drawn at this y, and one pixel is kept for it.
        _headerRule = y;
        y += 1;

        // Title column starts after the margin, the 22 px tick box and a 14 px gap.
        var titleX = left + ListPad + Tick + 14;
        // Leaves the 78 px size column plus a gap, never narrower than 80 px.
        var titleWidth = Math.Max(right - SizeColumn - 14 - titleX, 80);
        var lineHeight = LineHeight;
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            // Ceiling division of the measured height by one line: 40 px at a 17 px line gives (40
            // + 16) / 17 = 3 lines, then clamped to 1..3.
            var wraps = Math.Clamp((ChatStyle.HeightOf(line.Sentence, ChatStyle.Small, titleWidth) + lineHeight - 1)
                                   / lineHeight, 1, MaxLines);
            var block = wraps * lineHeight;
            // Block is never below one line, so this is 12 + 22 + block + 12; the 22 holds the
            // title above the sentence. Two 17 px lines make an 80 px row.
            var height = 12 + Math.Max(Tick, Tick + block) + 12;

            line.Box = new Rectangle(left, y, width, height);
            line.TickBox = new Rectangle(left + ListPad, y + (height - Tick) / 2, Tick, Tick);
            line.TitleBox = new Rectangle(titleX, y + 12, titleWidth, 20);
            line.SentenceBox = new Rectangle(titleX, y + 12 + 22, titleWidth, block);
            line.SizeBox = new Rectangle(right - SizeColumn, y, SizeColumn, height);
            // Row zones exist only in Ready, inset 1 px from the card's sides.
            if (_phase == CleanPhase.Ready) Zone(new Rectangle(left + 1, y, width - 2, height), line);
            // One pixel between rows for their rule, none after the last.
            y += height + (i < _lines.Count - 1 ? 1 : 0);
        }
        // The extra pixel covers the card's bottom edge.
        return y - top + 1;
    }

    protected override void OnZoneClicked(object key)
    {
        if (key == _cleanKey) CleanClicked?.Invoke(this, EventArgs.Empty);
        else if (key == _againKey) AgainClicked?.Invoke(this, EventArgs.Empty);
        else if (key is CleanLine line)
        {
            // Rearrange after the toggle because Going changes the button zone and the count text;
            // Toggled is raised last, so handlers see the new layout and state.
            line.Ticked = !line.Ticked;
            Rearrange();
            Toggled?.Invoke(line);
        }
    }

    private static Color StaysColor => ColorMix.Blend(ChatStyle.Card, Theme.TextMuted, 0.8);

    protected override void PaintContent(Graphics g, int dy)
    {
        PaintSummary(g, dy);
        PaintList(g, dy);
        PaintTalk(g, dy);
    }

    private void PaintSummary(Graphics g, int dy)
    {
        PaintCard(g, _summaryBox);
        // Read once, since Going walks every row each time it is read.
        var going = Going;
        TextRenderer.DrawText(g, Caption, ChatStyle.Small, Shift(_captionBox, dy), ChatStyle.Soft, ChatStyle.OneLine);

        var big = Shift(_bigBox, dy);
        if (_phase == CleanPhase.Looking)
        {
            // Nothing is being measured with a stale figure in the meantime
            ChatStyle.DrawSpinner(g, new Rectangle(big.X, big.Y + (big.Height - Tick) / 2 + 1, Tick, Tick),
                ChatStyle.Soft, _seconds);
            TextRenderer.DrawText(g, L("Looking at the disk…", "Olhando o disco…"), ChatStyle.Score,
                new Rectangle(big.X + 32, big.Y, big.Width - 32, big.Height), ChatStyle.Soft, ChatStyle.OneLine);
        }
        else if (going > 0 || LeftoversFound || _phase == CleanPhase.Cleaning)
        {
            TextRenderer.DrawText(g, going > 0 ? HomeAdvisor.Size(going) : "0 MB", BigFont,
                new Rectangle(big.X - 3, big.Y, big.Width + 6, big.Height), Theme.Text, BigText);
        }
        else TextRenderer.DrawText(g, L("All clean", "Tudo limpo"), WordsFont, big, Theme.Text, BigText);

        var disk = Shift(_diskBox, dy);
        TextRenderer.DrawText(g, L("Disk " + _drive, "Disco " + _drive), ChatStyle.SmallStrong, disk,
                              Theme.Text, ChatStyle.OneLine);
        TextRenderer.DrawText(g, UsedText, ChatStyle.Small, disk, ChatStyle.Soft,
                              ChatStyle.OneLine | TextFormatFlags.Right);
        // While Looking no part of the bar is shown as about to go.
        PaintBar(g, Shift(_barBox, dy), _phase == CleanPhase.Looking ? 0 : going);
        PaintLegend(g, Shift(_legendBox, dy));
        PaintBigButton(g, Shift(_buttonBox, dy));
        TextRenderer.DrawText(g, _note, ChatStyle.Tiny, Shift(_noteBox, dy), ChatStyle.Quiet,
                              TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Paints the track, then the used part ending with the ticked part at its right end. With a
    /// 292 px bar, 400 of 500 GB used and 2 GB ticked: used is 234 px, the clean part rounds to 1
    /// and is raised to 5, and the stays part gets 234 − 5 − 2 = 227 px.
    /// </summary>
    private void PaintBar(Graphics g, Rectangle bar, long going)
    {
        var radius = bar.Height / 2;
        using (var track = ChatStyle.Round(bar, radius))
        using (var brush = new SolidBrush(ChatStyle.Track))
            g.FillPath(brush, track);
        // Without a known total only the empty track shows.
        if (_diskTotal <= 0) return;

        var used = Math.Clamp(_diskUsed, 0, _diskTotal);
        var ticked = Math.Clamp(going, 0, used);
        var usedWidth = Math.Clamp( (int)Math.Round(bar.Width * (used / (double)_diskTotal)), 0, bar.Width);
        var cleanWidth = ticked <= 0 ? 0 : Math.Max((int)Math.Round(bar.Width * (ticked / (double)_diskTotal)), 5);
        cleanWidth = Math.Min(cleanWidth, usedWidth);
        var stayWidth = usedWidth - cleanWidth - (cleanWidth > 0 ? 2 : 0);
        // Full when the used part reaches within a pixel of the track's end, where its right side
        // must round like the track.
        var full = usedWidth >= bar.Width - 1;

        // A stays part narrower than the 10 px bar height is not drawn.
        if (stayWidth >= radius * 2)
        {
            // Only a full disk with nothing ticked rounds all four corners; otherwise two are
            // square where it meets the free track or the clean part.
            var squareOff = full && cleanWidth == 0;
            using var path = ChatStyle.Round(new Rectangle(bar.X, bar.Y, stayWidth, bar.Height), radius,
                squareOff ? radius : 0, squareOff ? radius : 0, radius);
            using var brush = new SolidBrush(StaysColor);
            g.FillPath(brush, path);
        }

        if (cleanWidth <= 0) return;
        var part = new Rectangle(bar.X + usedWidth - cleanWidth, bar.Y, cleanWidth, bar.Height);
        using var accent = new SolidBrush(Theme.Accent);
        // At the end of a full bar and wide enough, two corners are rounded to match the track.
        if (full && cleanWidth >= radius * 2)
        {
            using var path = ChatStyle.Round(part, 0, radius, radius, 0);
            g.FillPath(accent, path);
            return;
        }
        // Too thin to be worth rounding, so drawn with hard edges
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.None;
        g.FillRectangle(accent, part);
        g.SmoothingMode = smoothing;
    }

    /// <summary>
    /// The keys run left to right, each starting where PaintKey says the last one ended.
    /// </summary>
    private static void PaintLegend(Graphics g, Rectangle box)
    {
        var x = box.X;
        x = PaintKey(g, x, box, StaysColor, Color.Empty, L("Stays", "Fica"));
        x = PaintKey(g, x, box, Theme.Accent, Color.Empty, L("Goes now", "Sai agora"));
        PaintKey(g, x, box, ChatStyle.Track, ColorMix.Blend(Theme.Border, Theme.Text, 0.30), L("Free", "Livre"));
    }

    private static int PaintKey(Graphics g, int x, Rectangle box, Color fill, Color edge, string word)
    {
        var dot = new Rectangle(x, box.Y + (box.Height - 8) / 2 + 1, 8, 8);
        // A dot with an outline uses a 7×7 path instead of 8×8.
        using (var path = ChatStyle.Round(edge.IsEmpty ? dot : new Rectangle(dot.X, dot.Y, 7, 7), 2))
        {
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            if (!edge.IsEmpty) using (var pen = new Pen(edge)) g.DrawPath(pen, path);
        }
        var width = ChatStyle.WidthOf(word, ChatStyle.Tiny);
        TextRenderer.DrawText(g, word, ChatStyle.Tiny, new Rectangle(x + 14, box.Y, width + 4, box.Height),
                              ChatStyle.Soft, ChatStyle.OneLine);
        // 14 px for the dot, then the word, then a 14 px gap before the next key.
        return x + 14 + width + 14;
    }

    private void PaintBigButton(Graphics g, Rectangle bounds)
    {
        var ready = CanClean;
        var cleaning = _phase == CleanPhase.Cleaning;
        var hot = IsHot(_cleanKey);
        // The pressed look, 1 px smaller each way, only shows when Clean can run.
        if (IsDown(_cleanKey) && ready) bounds = Rectangle.Inflate(bounds, -1, -1);
        var fill = ready
            ? (hot ? Theme.AccentHover : Theme.Accent)
            : ColorMix.Blend(ChatStyle.Card, Theme.Accent, 0.30);
        var ink = ready ? ChatStyle.AccentInk : ChatStyle.Quiet;
        // Width and height shortened by one so the rounded fill stays inside the bounds.
        using (var path = ChatStyle.Round(new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), 12))
        using (var brush = new SolidBrush(fill))
            g.FillPath(brush, path);

        var text = ButtonText;
        if (!cleaning)
        {
            TextRenderer.DrawText(g, text, ButtonFont, bounds, ink,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            return;
        }
        // While cleaning, a 16 px spinner and the text are centred together; the spinner gets a 22
        // px column before the text.
        var spinner = 16;
        var width = ChatStyle.WidthOf(text, ButtonFont);
        var startX = bounds.X + (bounds.Width - width - Tick) / 2;
        ChatStyle.DrawSpinner(g, new Rectangle(startX, bounds.Y + (bounds.Height - spinner) / 2, spinner, spinner), ink, _seconds);
        TextRenderer.DrawText(g, text, ButtonFont, new Rectangle(startX + Tick, bounds.Y, width + 8, bounds.Height),
                              ink, ChatStyle.OneLine);
    }

    private void PaintList(Graphics g, int dy)
    {
        PaintCard(g, _listBox);
        TextRenderer.DrawText(g, _heading, ChatStyle.BodyStrong, Shift(_headingBox, dy), Theme.Text, ChatStyle.OneLine);
        TextRenderer.DrawText(g, CountText, ChatStyle.Small, Shift(_countBox, dy), ChatStyle.Soft,
                              ChatStyle.OneLine | TextFormatFlags.Right);
        if (!_againBox.IsEmpty)
        {
            var hot = IsHot(_againKey);
            var box = Shift(_againBox, dy);
            var color = hot ? Theme.Text : ColorMix.Blend(Theme.Accent, Theme.Text, 0.35);
            TextRenderer.DrawText(g, _again, ChatStyle.SmallStrong, box, color, ChatStyle.OneLine);
            using var pen = new Pen(hot ? color : ColorMix.Blend(Face, color, 0.55));
            // The underline sits 9 px below the link's middle, and is drawn fainter unless
            // hovered.
            var under = box.Y + box.Height / 2 + 9;
            g.DrawLine(pen, box.X, under, box.Right - 3, under);
        }
        PaintedCard.PaintRule(g, _listBox.X + 1, _headerRule, _listBox.Width - 2);

        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            // The last row gets no rule, since the card edge closes it.
            if (i < _lines.Count - 1) PaintedCard.PaintRule(g, _listBox.X + 1, line.Box.Bottom, _listBox.Width - 2);
            PaintTick(g, Shift(line.TickBox, dy), line.Ticked, IsHot(line));
            TextRenderer.DrawText(g, line.Title, ChatStyle.BodyStrong, Shift(line.TitleBox, dy), Theme.Text, ChatStyle.OneLine);
            TextRenderer.DrawText(g, line.Sentence, ChatStyle.Small, Shift(line.SentenceBox, dy),
                                  ChatStyle.Soft, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
                                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            string size;
            Color color;
            // Cleaned wins over any size; unmeasured rows show a waiting mark; unticked sizes are
            // greyed.
            if (line.Cleaned) { size = L("cleaned", "limpo"); color = Theme.Success; }
            else if (line.Bytes < 0) { size = _phase == CleanPhase.Looking ? "…" : "—"; color = ChatStyle.Quiet; }
            else if (line.Bytes == 0) { size = L("nothing", "nada"); color = ChatStyle.Quiet; }
            else { size = HomeAdvisor.Size(line.Bytes); color = line.Ticked ? Theme.Text : ChatStyle.Quiet; }
            TextRenderer.DrawText(g, size, ChatStyle.BodyStrong, Shift(line.SizeBox, dy), color,
                                  ChatStyle.OneLine | TextFormatFlags.Right);
        }
    }

    private static void PaintTick(Graphics g, Rectangle box, bool ticked, bool hot)
    {
        // Shortened by one like the button, so the fill and pen stay inside the 22 px box.
        using var round = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), 6);
        if (ticked)
        {
            using (var brush = new SolidBrush(hot ? Theme.AccentHover : Theme.Accent)) g.FillPath(brush, round);
            ChatStyle.DrawCheck(g, new Rectangle(box.X + 4, box.Y + 4, 14, 14), ChatStyle.AccentInk, 2F);
            return;
        }
        // Unticked boxes are outlined, darker when hovered.
        using var pen = new Pen(ColorMix.Blend(Theme.Border, Theme.Text, hot ? 0.62 : 0.36), 1.5F);
        g.DrawPath(pen, round);
    }

    private void PaintTalk(Graphics g, int dy)
    {
        var face = Shift(_faceBox, dy);
        using (var bed = new SolidBrush(ChatStyle.Well)) g.FillEllipse(bed, face);
        // A 28 px head is clipped to the round face and lowered by a pixel.
        var head = MascotArt.HeadAt(28, MascotAnimator.Pose);
        if (head != null)
        {
            using var clip = new GraphicsPath();
            clip.AddEllipse(face);
            // Saving and restoring the state keeps the clip from reaching the bubble painted next.
            var saved = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            g.DrawImageUnscaled(head, face.X + (face.Width - head.Width) / 2,
                                face.Y + (face.Height - head.Height) / 2 + 1);
            g.Restore(saved);
        }

        var bubble = Shift(_bubbleBox, dy);
        // One corner of the bubble gets a smaller 4 px radius, the other three 14 px.
        using (var path = ChatStyle.Round(new Rectangle(bubble.X, bubble.Y, bubble.Width - 1, bubble.Height - 1), 4, 14, 14, 14))
        using (var brush = new SolidBrush(ChatStyle.Card)) g.FillPath(brush, path);
        TextRenderer.DrawText(g, _say, ChatStyle.Body, Shift(_sayBox, dy), Theme.Text,
                              TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
