using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// The sidebar's wordmark — the mascot head beside the app name — and the
/// thing the window's drag strip starts from.
/// </summary>
/// <remarks>
/// When the mascot head is not available, a gradient rounded square with a
/// glyph stands in for it. Dragging the mark moves the window; double-click
/// maximises/restores like a native window.
/// </remarks>
internal sealed class BrandMark : Control
{
    /// <summary>
    /// Height of the strip; the head is centred on MiddleY, which sits just past half of it.
    /// </summary>
    internal const int MarkHeight = 58;
    private const int HeadSize = 26;
    private const int HeadLeft = 19;
    private const int MiddleY = 30;
    private readonly Form _form;

    internal BrandMark( Form form )
    {
        this._form = form;
        SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true );
        Dock = DockStyle.Top;
        Height = MarkHeight;
        BackColor = Theme.Sidebar;

        // The mascot animator repaints this rectangle, which covers the head drawn at HeadLeft
        // with some margin around it.
        MascotAnimator.Attach( this, () => new Rectangle( 15, 15, 42, 30 ) );
    }

    protected override void OnMouseDown( MouseEventArgs e )
    {
        base.OnMouseDown( e );
        if ( e.Button == MouseButtons.Left )
        {
            // Only the left button starts a window drag; other buttons fall through to the base
            // handling.
            TitleBar.Drag( this._form );
        }
    }

    protected override void OnMouseDoubleClick( MouseEventArgs e )
    {
        base.OnMouseDoubleClick( e );
        TitleBar.ToggleMaximize( this._form );
    }

    protected override void OnPaint( PaintEventArgs e )
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Fills the sidebar colour first, because UserPaint with AllPaintingInWmPaint skips the
        // background erase.
        using ( SolidBrush under = new SolidBrush( Theme.Sidebar ) )
        {
            g.FillRectangle( under, this.ClientRectangle );
        }

        int textLeft;
        Bitmap? head = MascotArt.HeadAt( HeadSize, MascotAnimator.Pose );
        if ( head != null )
        {
            // Centred vertically on MiddleY: a 26 px head is drawn from y = 30 - 13 = 17.
            g.DrawImageUnscaled( head, HeadLeft, MiddleY - head.Height / 2 );
            // The name then follows the head's actual width, not HeadSize, so it stays correct
            // whatever size of bitmap comes back.
            textLeft = HeadLeft + head.Width;
        }
        else
        {
            // Fallback when the mascot asset is not in the payload.
            Rectangle mark = new Rectangle( 20, 18, 24, 24 );
            using ( GraphicsPath path = Theme.RoundedRect( mark, 7 ) )
            using ( LinearGradientBrush fill = new LinearGradientBrush( mark, Theme.Accent, Theme.Accent2, LinearGradientMode.ForwardDiagonal ) )
            {
                g.FillPath( fill, path );
            }
            TextRenderer.DrawText( g, "\uE945", Theme.FontIconSmall, mark, Theme.InkOn( Theme.Accent ),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter );
            textLeft = mark.Right;
        }

        // The width is floored at zero so a very narrow sidebar gives an empty box rather than a
        // negative one; EndEllipsis trims the name before it can overrun.
        Rectangle textBox = new Rectangle( textLeft + 10, 16, Math.Max( this.Width - textLeft - 14, 0 ), 28 );
        TextRenderer.DrawText( g, "AldaLor", Theme.FontHeading, textBox, Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.NoPadding );
    }
}
