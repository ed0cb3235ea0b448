namespace AldaLor.UI.Controls;

/// <summary>
/// The card over the tweak list with what is recommended for this PC: a title, the advice, and
/// up to two buttons, one to see which tweaks they are and one to switch them on.
/// </summary>
internal sealed class RecommendCard : CardPanel
{
    private const int Pad = 16;

    private readonly SoftButton _see = Theme.CreateSecondaryButton(string.Empty);
    private readonly SoftButton _go = Theme.CreatePrimaryButton(string.Empty);
    private string _title = string.Empty;
    private string _text = string.Empty;
    private bool _busy;
    private int _textHeight;

    internal RecommendCard()
    {
        Dock = DockStyle.Top;
        Height = 84;
        _see.Height = _go.Height = 34;
        _see.Visible = _go.Visible = false;
        _see.Click += (_, _) => SeeClicked?.Invoke(this, EventArgs.Empty);
        _go.Click += (_, _) => GoClicked?.Invoke(this, EventArgs.Empty);
        Controls.Add(_see);
        Controls.Add(_go);
    }

    internal event EventHandler? SeeClicked;
    internal event EventHandler? GoClicked;

    /// <summary>Marks the card while the list shows only what it recommends.</summary>
    internal bool Highlight
    {
        get => AccentBar is not null;
        set
        {
            AccentBar = value ? Theme.Accent : null;
            Invalidate();
        }
    }

    /// <summary>While work runs, its buttons take no clicks.</summary>
    internal bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            _see.Enabled = _go.Enabled = !value;
        }
    }

    /// <summary>What the card says; a null label leaves its button out.</summary>
    internal void Say(string title, string text, string? see, string? go)
    {
        _title = title;
        _text = text;
        _see.Text = see ?? string.Empty;
        _see.Visible = see is not null;
        _go.Text = go ?? string.Empty;
        _go.Visible = go is not null;
        _see.Width = see is null ? 0 : ChatStyle.WidthOf(see, ChatStyle.SmallStrong) + 32;
        _go.Width = go is null ? 0 : ChatStyle.WidthOf(go, ChatStyle.SmallStrong) + 32;
        PerformLayout();
    }

    private void Arrange()
    {
        var x = Width - Pad;
        foreach (var button in new[] { _go, _see })
        {
            if (!button.Visible) continue;
            x -= button.Width;
            button.Location = new Point(x, 0);
            x -= 8;
        }
        _textHeight = ChatStyle.HeightOf(_text, ChatStyle.Small, TextWidth(x));
        var height = Math.Max(64, 14 + 20 + 4 + _textHeight + 14);
        if (Height != height) Height = height;
        foreach (var button in new[] { _go, _see }) button.Top = (Height - button.Height) / 2;
        Invalidate();
    }

    private static int TextWidth(int right) => Math.Max(right - 12 - Pad, 120);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // After the base layout, which would otherwise move the buttons back by their anchors.
        base.OnLayout(levent);
        Arrange();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var right = _see.Visible ? _see.Left : _go.Visible ? _go.Left : Width - Pad;
        var top = (Height - 20 - 4 - _textHeight) / 2;
        TextRenderer.DrawText(e.Graphics, _title, ChatStyle.BodyStrong, new Rectangle(Pad, top, TextWidth(right), 20), Theme.Text, ChatStyle.OneLine);
        TextRenderer.DrawText(e.Graphics, _text, ChatStyle.Small, new Rectangle(Pad, top + 24, TextWidth(right), _textHeight),
            ChatStyle.Soft, ChatStyle.Wrapped);
    }
}
