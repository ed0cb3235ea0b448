using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// One tab of a page's own mode bar: a label that sits on a soft pill while active and
/// underlines in the accent. The page sets <see cref="Active"/> on the bar's buttons itself.
/// </summary>
internal sealed class TabButton : Control
{
    private readonly Fader _hover;
    private bool _active;

    internal TabButton(string text, bool active)
    {
        // With UserPaint and AllPaintingInWmPaint no background is painted for the control, so
        // OnPaint fills it itself.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Text = text;
        _active = active;
        Font = ChatStyle.TextStrong;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 6, 0);
        // 16 px on each side of the text. OnTextChanged follows the same rule.
        Size = new Size(ChatStyle.WidthOf(text, Font) + 32, 34);
        _hover = new Fader(this, 150);
        AccessibleRole = AccessibleRole.PageTab;
    }

    internal bool Active
    {
        get => _active;
        set
        {
            // The repaint is skipped when nothing changes, since the strip sets every tab on each
            // change.
            if (_active == value) return;
            _active = value;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Width = ChatStyle.WidthOf(Text, Font) + 32;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover.To(1); }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover.To(0); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var back = Parent?.BackColor ?? Theme.Background;
        // Filling with the parent's colour lets the rounded pill's corners blend into whatever the
        // tab sits on.
        using (var under = new SolidBrush(back)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The active tab gets the full pill, and hover fades it up to 60%. Below 0.001 the pill is
        // skipped, so an idle tab draws no faint fill.
        var lift = _active ? 1.0 : _hover.Value * 0.6;
        if (lift > 0.001)
        {
            using var path = ChatStyle.Round(new Rectangle(0, 0, Width - 1, Height - 1), 9);
            using var fill = new SolidBrush(ColorMix.Blend(back, ChatStyle.Well, lift));
            g.FillPath(fill, path);
        }
        // Disabled wins over active. An inactive tab's text brightens with the hover fade.
        var ink = !Enabled ? ChatStyle.Quiet : _active ? Theme.Text : ColorMix.Blend(ChatStyle.Soft, Theme.Text, _hover.Value);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height - 2), ink, ChatStyle.Centered);
        if (_active)
        {
            using var bar = new SolidBrush(Theme.Accent);
            // An 18 × 3 underline, centred and 4 px above the bottom edge.
            using var path = ChatStyle.Round(new Rectangle(Width / 2 - 9, Height - 4, 18, 3), 1);
            g.FillPath(bar, path);
        }
    }
}

/// <summary>The bar of tabs over a section with several screens; reports the tab clicked by its index.</summary>
internal sealed class TabStrip : FlowLayoutPanel
{
    internal TabStrip()
    {
        Dock = DockStyle.Top;
        Height = 48;
        BackColor = Theme.Background;
        Padding = new Padding(24, 8, 24, 6);
        WrapContents = false;
    }

    /// <summary>The index of the tab clicked.</summary>
    internal event EventHandler<int>? TabClicked;

    internal void SetTabs(IEnumerable<string> titles)
    {
        // The same index stays active across the rebuild. If the new list is shorter, no tab is
        // active.
        var active = Active;
        SuspendLayout();
        // Copied to a list first, because disposing a child removes it from Controls while the
        // loop runs.
        foreach (Control old in Controls.Cast<Control>().ToList()) old.Dispose();
        Controls.Clear();
        var index = 0;
        foreach (var title in titles)
        {
            // A copy per tab, so each click handler reports its own index and not the final count.
            var at = index++;
            var tab = new TabButton(title, at == active);
            tab.Click += (_, _) => TabClicked?.Invoke(this, at);
            Controls.Add(tab);
        }
        ResumeLayout();
    }

    /// <summary>The tab shown as current; -1 when none is.</summary>
    internal int Active
    {
        get
        {
            return Controls.OfType<TabButton>().ToList().FindIndex(tab => tab.Active);
        }
        set
        {
            var index = 0;
            // Any value outside the range, such as -1, clears every tab. Setting this raises no
            // TabClicked.
            foreach (var tab in Controls.OfType<TabButton>()) tab.Active = index++ == value;
        }
    }
}

/// <summary>
/// A row of rounded filter pills; the page fits it into the width it can spare and learns
/// which pill was clicked by its index.
/// </summary>
internal sealed class PillStrip : Control
{
    private const int Gap = 8;
    private const int PillHeight = 32;

    private readonly List<(string Text, Rectangle Box)> _pills = [];
    private int _active = -1;
    private int _hot = -1;

    internal PillStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Height = 40;
        Cursor = Cursors.Hand;
    }

    internal event EventHandler<int>? PillClicked;

    internal void SetPills(IEnumerable<string> names)
    {
        _pills.Clear();
        foreach (var name in names) _pills.Add((name, Rectangle.Empty));
        // The choice is kept while it is still in range. An empty list leaves -1.
        _active = Math.Min(_active, _pills.Count - 1);
        // Before the strip has a width, every pill is laid out.
        Fit(Width > 0 ? Width : int.MaxValue);
    }

    /// <summary>The pill shown as chosen; -1 for none.</summary>
    internal int Active
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            Invalidate();
        }
    }

    /// <summary>Lays the pills out in at most <paramref name="width"/> and returns the width used.</summary>
    internal int Fit(int width)
    {
        var x = 0;
        var font = ChatStyle.SmallStrong;
        // Pills that do not fit are left out of view rather than squeezed.
        for (var i = 0; i < _pills.Count; i++)
        {
            var w = ChatStyle.WidthOf(_pills[i].Text, font) + 28;
            // x moves only when a pill fits, so a narrower pill after a skipped one can still get
            // in.
            var fits = x + w <= width;
            // Pills left out get Rectangle.Empty. Paint skips them and it contains no point, so
            // they can be neither hot nor clicked.
            _pills[i] = (_pills[i].Text, fits ? new Rectangle(x, (Height - PillHeight) / 2, w, PillHeight) : Rectangle.Empty);
            if (fits) x += w + Gap;
        }
        // The gap after the last pill is dropped: pills 60 and 80 wide give x = 156 and 148 used.
        // Width stays at least 1 even with no pills.
        var used = Math.Max(x - Gap, 0);
        Width = Math.Max(used, 1);
        Invalidate();
        return used;
    }

    /// <summary>
    /// -1 when the point is on no pill, including the gaps between pills.
    /// </summary>
    private int PillAt(Point point) => _pills.FindIndex(pill => pill.Box.Contains(point));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = PillAt(e.Location);
        if (hot == _hot) return;
        _hot = hot;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = -1; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var index = PillAt(e.Location);
        // Clicks are not reported while the strip is disabled.
        if (index >= 0 && Enabled) PillClicked?.Invoke(this, index);
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var back = Parent?.BackColor ?? Theme.Background;
        using (var under = new SolidBrush(back)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (var i = 0; i < _pills.Count; i++)
        {
            var (text, box) = _pills[i];
            if (box.IsEmpty) continue;
            var active = i == _active;
            var hot = i == _hot && Enabled;
            // One pixel less each way keeps the edge pen inside the box. A radius of half the
            // height makes the ends fully round.
            using var path = ChatStyle.Round(new Rectangle(box.X, box.Y, box.Width - 1, box.Height - 1), PillHeight / 2);
            using (var fill = new SolidBrush(active ? Theme.Accent : hot ? ChatStyle.Well : ChatStyle.Card))
                g.FillPath(fill, path);
            // The active pill draws no edge, because its accent fill marks it.
            if (!active)
                using (var edge = new Pen(ChatStyle.CardEdge))
                    g.DrawPath(edge, path);
            var ink = !Enabled ? ChatStyle.Quiet : active ? ChatStyle.AccentInk : hot ? Theme.Text : ChatStyle.Soft;
            TextRenderer.DrawText(g, text, ChatStyle.SmallStrong, box, ink, ChatStyle.Centered);
        }
    }
}
