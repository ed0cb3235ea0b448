namespace AldaLor.UI.Controls;

/// <summary>
/// The scrolling column every list page stacks its rows in: each row takes the full width,
/// rows arrive as a cascade, and placeholder cards shimmer while results are on the way.
/// When there is room below the rows the mascot rests there as a faint watermark.
/// </summary>
internal sealed class RowList : FlowLayoutPanel
{
    private bool _stripped;

    internal RowList()
    {
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        BackColor = Theme.Background;
        DoubleBuffered = true;
        ResizeRedraw = true;
        // The watermark floats and blinks with the other mascots.
        MascotAnimator.Attach(this, () => ShowWatermark ? MascotArt.WatermarkBounds(this, ContentBottom) : Rectangle.Empty, 4);
    }

    /// <summary>Whether the mascot watermark shows under short lists.</summary>
    internal bool ShowWatermark { get; set; } = true;

    /// <summary>
    /// Adds the rows, each one arriving a little after the one above it: <paramref name="perRowMs"/>
    /// apart for the first rows, then <paramref name="cadenceMs"/> apart, so a long list does not
    /// keep the reader waiting.
    /// </summary>
    internal void AddCascade(IEnumerable<Control> rows, int perRowMs = 40, int cadenceMs = 12)
    {
        var list = rows.ToList();
        SuspendLayout();
        foreach (var row in list) Controls.Add(row);
        ResumeLayout();
        Cascade(list, perRowMs, cadenceMs);
    }

    /// <summary>
    /// Plays the arrival again for the rows already in the list: each rises <paramref name="overshoot"/>
    /// pixels into place, <paramref name="stagger"/> ms after the one above.
    /// </summary>
    internal void ReplayCascade(int delayMs = 0, int overshoot = 12, int stagger = 40)
    {
        var rows = Controls.Cast<Control>().Where(c => c.Visible).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i] is CardPanel card) card.Reveal(delayMs + i * stagger, overshoot);
            else if (rows[i] is PaintedCard painted) painted.Reveal(delayMs + i * stagger, overshoot);
        }
    }

    private static void Cascade(List<Control> rows, int perRowMs, int cadenceMs)
    {
        const int Slow = 8;
        for (var i = 0; i < rows.Count; i++)
        {
            var delay = Math.Min(i, Slow) * perRowMs + Math.Max(i - Slow, 0) * cadenceMs;
            if (rows[i] is CardPanel card) card.Reveal(delay);
            else if (rows[i] is PaintedCard painted) painted.Reveal(delay);
        }
    }

    /// <summary>Replaces what is shown with shimmering placeholders.</summary>
    internal void ShowSkeletons(int rows = 4, int height = 62)
    {
        SuspendLayout();
        foreach (Control old in Controls.Cast<Control>().ToList())
            if (old is SkeletonCard) old.Dispose();
        Controls.Clear();
        for (var i = 0; i < rows; i++) Controls.Add(new SkeletonCard(height) { Offset = i * 0.12 });
        ResumeLayout();
    }

    /// <summary>Puts the children back in the given order; those not listed keep their place after them.</summary>
    internal void KeepOrder(IEnumerable<Control> order)
    {
        var index = 0;
        foreach (var control in order)
            if (Controls.Contains(control)) Controls.SetChildIndex(control, index++);
    }

    /// <summary>The room a row may take: the client width less the padding and its margins.</summary>
    private int RowWidth(Control row) => Math.Max(Inner - Padding.Horizontal - row.Margin.Horizontal, 40);

    /// <summary>The client width without the vertical scrollbar, which Mono leaves inside ClientSize.</summary>
    private int Inner => VerticalScroll.Visible && ClientSize.Width >= Width - 4
        ? ClientSize.Width - SystemInformation.VerticalScrollBarWidth
        : ClientSize.Width;

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control is { } row) row.Width = RowWidth(row);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Rows follow the width left once a scrollbar comes or goes, which the base layout decides;
        // where a row changed, the list is laid out again so its scrollbars follow the rows.
        base.OnLayout(levent);
        var changed = false;
        foreach (Control row in Controls)
            if (row.Width != RowWidth(row)) { row.Width = RowWidth(row); changed = true; }
        if (changed) base.OnLayout(levent);
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // The thin strip beside the native scrollbar, added once the list has a parent to sit in.
        if (!_stripped && Parent is not null) _stripped = ScrollStrip.For(this) is not null;
    }

    /// <summary>The lowest edge the rows reach, in client coordinates.</summary>
    private int ContentBottom => Controls.Cast<Control>().Where(c => c.Visible)
        .Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (ShowWatermark) MascotArt.PaintWatermark(this, e.Graphics, ContentBottom);
    }
}

/// <summary>A scrolling grid of tiles that wrap to the width.</summary>
internal sealed class TileGrid : FlowLayoutPanel
{
    internal TileGrid()
    {
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        AutoScroll = true;
        BackColor = Theme.Background;
        DoubleBuffered = true;
    }

    /// <summary>Puts the tiles back in the given order.</summary>
    internal void KeepOrder(IEnumerable<Control> order)
    {
        var index = 0;
        foreach (var control in order)
            if (Controls.Contains(control)) Controls.SetChildIndex(control, index++);
    }
}
