using System.Drawing.Imaging;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// One raster image scaled to the control with high-quality scaling. It holds no state about where
/// the image came from: setting <see cref="Image"/> to null simply leaves the view empty.
///
/// <see cref="PlayAppear"/> runs the icon's first appearance — it grows from 70% to full size
/// while fading in.
/// </summary>
internal sealed class IconView : Control
{
    private Image? _image;
    private double _appear = 1;

    internal IconView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
    }

    /// <summary>Which image to show, or none. Setting a different image replays the appearance
    /// motion.</summary>
    internal Image? Image
    {
        get => _image;
        set
        {
            // Assigning the same image again does not replay the appearance.
            if (ReferenceEquals(_image, value)) return;
            _image = value;
            PlayAppear();
        }
    }

    /// <summary>Restart the appearance, optionally after <paramref name="delayMs"/>.</summary>
    internal void PlayAppear(int delayMs = 0)
    {
        _appear = 0;
        Invalidate();
        // OutBack can overshoot past 1, so the scale briefly goes above full size; the alpha is
        // clamped below.
        Animator.Run((this, "appear"), 420, p => { _appear = p; Invalidate(); },
                     Easing.OutBack, null, delayMs, this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_image is null) return;
        var g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // 70%→100% while it fades up.
        double k = 0.7 + 0.3 * _appear;
        // At the start the image is 70% of the control; at a 100 px control that is 70 px, centred
        // with 15 px on each side.
        int w = (int)(Width * k), h = (int)(Height * k);
        var dst = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
        float a = (float)Math.Clamp(_appear, 0, 1);
        // At full strength the plain draw is enough.
        if (a >= 0.999f) { g.DrawImage(_image, dst); return; }
        // While fading, the image's alpha is scaled through a color matrix.
        using var attrs = new ImageAttributes();
        // Only the alpha channel is scaled; the colour channels pass through unchanged.
        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = a });
        g.DrawImage(_image, dst, 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, attrs);
    }
}
