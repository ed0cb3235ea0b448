/*
 * Draws a rounded input frame around a borderless TextBox and a hint Label that share the same
 * bounds. The frame, field and hint all use one fill colour so they read as a single surface.
 * Focus changes on the inner field make the outer control repaint, so the frame edge and the glyph
 * can follow focus.
 */
using System.Drawing.Drawing2D;

namespace AldaLor.UI.Controls;

/// <summary>
/// A text field in a rounded frame, with an optional leading glyph and a grey hint while it is
/// empty. The frame takes the accent while the field has the focus.
/// </summary>
internal sealed class InputBox : Control
{
    private readonly string? _glyph;
    private readonly Label _hint;
    private readonly Color _fill;

    /// <param name="onCard">True when the box sits on a card, false when it sits on the page itself.</param>
    internal InputBox(string? placeholder, string? glyph, bool onCard = true)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        _glyph = glyph;
        // On a card the fill takes the page background, and on the page it takes the surface
        // colour, so the box always contrasts with what is behind it.
        _fill = onCard ? Theme.Background : Theme.Surface;
        Cursor = Cursors.IBeam;

        Field = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = _fill,
            ForeColor = Theme.Text,
            Font = ChatStyle.Text,
        };
        _hint = new Label
        {
            Text = placeholder ?? string.Empty,
            Font = ChatStyle.Text,
            ForeColor = ChatStyle.Quiet,
            BackColor = _fill,
            AutoSize = false,
            UseMnemonic = false,
            Cursor = Cursors.IBeam,
            Visible = !string.IsNullOrEmpty(placeholder),
        };
        _hint.Click += (_, _) => Field.Focus();
        // The hint shows only while the field is empty and the placeholder is not empty. Setting
        // Value also raises TextChanged, so the hint stays in step.
        Field.TextChanged += (_, _) => _hint.Visible = Field.TextLength == 0 && _hint.Text.Length > 0;
        // The outer control paints the frame and the glyph, so the field's focus changes must
        // trigger a repaint.
        Field.GotFocus += (_, _) => Invalidate();
        Field.LostFocus += (_, _) => Invalidate();
        // A new font changes PreferredHeight, so layout runs again to re-centre the field.
        Field.FontChanged += (_, _) => PerformLayout();
        Controls.Add(_hint);
        Controls.Add(Field);
        _hint.BringToFront();
        Height = 38;
    }

    /// <summary>The text box itself, for the caller's events and settings.</summary>
    internal TextBox Field { get; }

    internal string Value
    {
        get => Field.Text;
        set => Field.Text = value;
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Field.Focus();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // A 38-pixel left margin clears the glyph drawn at x 10 to 32. At height 38 with a
        // preferred height of 20, the field's top is (38-20)/2+1 = 10.
        var left = _glyph is null ? 12 : 38;
        var width = Math.Max(Width - left - 12, 10);
        Field.SetBounds(left, (Height - Field.PreferredHeight) / 2 + 1, width, Field.PreferredHeight);
        _hint.SetBounds(left, Field.Top, width, Field.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // This fills the corners outside the rounded path with the parent's colour.
        using (var under = new SolidBrush(Parent?.BackColor ?? Theme.Background)) g.FillRectangle(under, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = ChatStyle.Round(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using (var fill = new SolidBrush(_fill)) g.FillPath(fill, path);
        using (var edge = new Pen(Field.Focused ? Theme.Accent : ChatStyle.Edge)) g.DrawPath(edge, path);
        if (_glyph is not null)
            TextRenderer.DrawText(g, _glyph, Theme.FontIconSmall, new Rectangle(10, 0, 22, Height),
                Field.Focused ? Theme.Text : ChatStyle.Quiet, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
