using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>An on/off switch as a control of its own; a click flips it.</summary>
internal sealed class ToggleSwitch : Control
{
    private readonly PaintedSwitch _switch;
    private bool _hot;

    internal ToggleSwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = PaintedSwitch.Size;
        Cursor = Cursors.Hand;
        _switch = new PaintedSwitch(this, false);
    }

    /// <summary>Raised whenever <see cref="Checked"/> changes, by a click or by code.</summary>
    internal event EventHandler? CheckedChanged;

    internal bool Checked
    {
        get => _switch.On;
        set
        {
            if (_switch.On == value) return;
            _switch.Set(value);
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Checked = !Checked;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            e.Graphics.FillRectangle(under, ClientRectangle);
        _switch.Box = new Rectangle(0, (Height - PaintedSwitch.Size.Height) / 2, Math.Min(Width, PaintedSwitch.Size.Width), PaintedSwitch.Size.Height);
        _switch.Paint(e.Graphics, 0, _hot && Enabled);
    }
}

/// <summary>
/// One row of a list that can be switched on or off: title, a sentence under it, an optional
/// badge and icon, and the switch at the right. A staged row only records the wish; the page
/// applies what <see cref="HasChanged"/> later, and the row carries the accent bar meanwhile.
/// </summary>
internal sealed class SwitchRow : CardPanel
{
    private const int Pad = 16;
    private const int IconSize = 24;

    private readonly string _title;
    private readonly string _description;
    private readonly string? _badge;
    private readonly Color _badgeColor;
    private readonly ToggleSwitch _switch;
    private bool _silent;
    private int _textHeight;

    internal SwitchRow(string title, string description, bool initialState, string? badge = null, Color? badgeColor = null)
    {
        _title = title;
        _description = description;
        _badge = badge;
        _badgeColor = badgeColor ?? Theme.Warning;
        InitialState = initialState;
        ListRow = true;
        Hoverable = true;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, 8);
        AccessibleName = title;

        _switch = new ToggleSwitch { Checked = initialState, Anchor = AnchorStyles.Right };
        _switch.CheckedChanged += (_, _) => OnSwitched();
        Controls.Add(_switch);
        Height = 64;
    }

    /// <summary>Raised when the user flips the row; <see cref="SetChecked"/> does not raise it.</summary>
    internal event EventHandler? StateChanged;

    /// <summary>What the row stands for, for the page that built it.</summary>
    internal object? Item { get; set; }

    internal Image? Icon { get; set; }

    /// <summary>True (the default) when flipping only stages a change for the page to apply.</summary>
    internal bool Staged { get; set; } = true;

    internal bool InitialState { get; }

    internal bool DesiredState => _switch.Checked;

    internal bool HasChanged => DesiredState != InitialState;

    internal bool ToggleEnabled
    {
        get => _switch.Enabled;
        set => _switch.Enabled = value;
    }

    /// <summary>Puts the switch where the caller says, without raising <see cref="StateChanged"/>.</summary>
    internal void SetChecked(bool on)
    {
        _silent = true;
        try { _switch.Checked = on; }
        finally { _silent = false; }
        ShowStaged();
    }

    private void OnSwitched()
    {
        ShowStaged();
        if (!_silent) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStaged()
    {
        AccentBar = Staged && HasChanged ? Theme.Accent : null;
        Invalidate();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // The whole row is the switch's label: a click anywhere on it flips the switch.
        if (ToggleEnabled) _switch.Checked = !_switch.Checked;
    }

    private int TextLeft => Pad + (Icon is null ? 0 : IconSize + 12);

    private int TextWidth => Math.Max(Width - TextLeft - Pad - PaintedSwitch.Size.Width - 16, 60);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _textHeight = ChatStyle.HeightOf(_description, ChatStyle.Small, TextWidth);
        var height = Math.Max(64, 14 + 20 + 2 + _textHeight + 14);
        if (Height != height) Height = height;
        _switch.Location = new Point(Width - Pad - _switch.Width, (Height - _switch.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var top = (Height - 20 - 2 - _textHeight) / 2;
        if (Icon is not null)
            g.DrawImage(Icon, new Rectangle(Pad, (Height - IconSize) / 2, IconSize, IconSize));

        var titleWidth = Math.Min(ChatStyle.WidthOf(_title, ChatStyle.BodyStrong) + 2, TextWidth);
        TextRenderer.DrawText(g, _title, ChatStyle.BodyStrong, new Rectangle(TextLeft, top, titleWidth, 20), Theme.Text, ChatStyle.OneLine);
        if (_badge is not null)
        {
            var width = ChatStyle.WidthOf(_badge, ChatStyle.Tiny) + 14;
            var pill = new Rectangle(TextLeft + titleWidth + 8, top + 1, width, 18);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = ChatStyle.Round(pill, 9))
            using (var fill = new SolidBrush(ColorMix.Blend(FaceNow, _badgeColor, 0.18)))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, _badge, ChatStyle.Tiny, pill, _badgeColor, ChatStyle.Centered);
        }
        TextRenderer.DrawText(g, _description, ChatStyle.Small, new Rectangle(TextLeft, top + 22, TextWidth, _textHeight),
            ChatStyle.Soft, ChatStyle.Wrapped);
    }
}

/// <summary>A round radio mark: an empty ring, or the accent with a dot when selected.</summary>
internal sealed class MoonDot : Control
{
    private bool _selected;

    internal MoonDot()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(22, 22);
    }

    internal bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var ring = new Rectangle(1, 1, Width - 3, Height - 3);
        if (_selected)
        {
            using var fill = new SolidBrush(Theme.Accent);
            using var dot = new SolidBrush(ChatStyle.AccentInk);
            g.FillEllipse(fill, ring);
            g.FillEllipse(dot, Rectangle.Inflate(ring, -ring.Width / 3, -ring.Height / 3));
        }
        else
        {
            using var pen = new Pen(ChatStyle.Edge, 1.6f);
            g.DrawEllipse(pen, ring);
        }
    }
}
