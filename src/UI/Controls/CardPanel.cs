using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// The "soft card / flat card" surface every section composes: a rounded panel
/// that floats a pixel above the section background, with a hairline border and
/// (on demand) a 3 px left accent bar, plus motion — a hover brighten, a brief
/// accent flash when it is revealed, and a slide-in reveal.
/// </summary>
/// <remarks>
/// The card paints the parent's background under its own rounded face, so its
/// edges are anti-aliased. Where cards are meant to read as ONE panel,
/// neighbours share an edge and the inner borders drop away, so the stack edge
/// is the only line; <see cref="Join"/> says which edges still carry the hairline.
/// </remarks>
internal class CardPanel : Panel
{
    private readonly Fader _hover;
    private readonly Fader _flash;
    private Color _flashColor;
    private Padding? _revealHome;
    private RowJoin _join;

    internal int CornerRadius { get; set; } = 14;

    internal CardPanel()
    {
        SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true );
        this.BackColor = Theme.Surface;
        // The hover fade runs 170 ms; the flash decays over 900 ms.
        this._hover = new Fader( this, 170 );
        this._flash = new Fader( this, 900 );
    }

    /// <summary>
    /// Whether the panel itself brightens under the pointer. Decorative cards
    /// leave this off.
    /// </summary>
    internal bool Hoverable { get; set; }

    /// <summary>
    /// A stacked-list card. List rows never carry a reveal slide: the rows live
    /// in flow panels that relay out around each move, so sliding one shows as
    /// a gap instead of a motion. They take the accent flash instead.
    /// </summary>
    internal bool ListRow { get; init; }

    /// <summary>
    /// The edges of a stacked list this card meets its neighbours on. The joined
    /// edge loses its border, so stacked rows read as one panel.
    /// </summary>
    internal RowJoin Join
    {
        get => this._join;
        set
        {
            if ( this._join == value )
            {
                return;
            }
            this._join = value;
            Invalidate();
        }
    }

    /// <summary>If non-null, paint a left accent bar in this colour.</summary>
    internal Color? AccentBar { get; set; }

    /// <summary>Overrides the default card border when the caller needs a state-specific edge.</summary>
    internal Color? BorderOverride { get; set; }

    /// <summary>Briefly tint the card toward a colour, then fade it out.</summary>
    internal void Flash( Color color )
    {
        this._flashColor = color;
        // Snapping to full first restarts a flash that is still fading, instead of easing on from
        // where it was.
        this._flash.Snap( 1.0 );
        this._flash.To( 0 );
    }

    /// <summary>How much of <see cref="Flash"/> is still visible (0..1).</summary>
    protected double FlashAmount => this._flash.Value;

    /// <summary>The colour the flash is blending in, read next to
    /// <see cref="FlashAmount"/>.</summary>
    protected Color FlashColor => this._flashColor;

    /// <summary>
    /// The entrance for a card built mid-life: the card slides up into place and
    /// flashes the accent, so sections look assembled rather than painted all at
    /// once. Reduced motion draws the card plain.
    /// </summary>
    internal void Reveal( int delayMs = 0, int distance = 12 )
    {
        if ( !Animator.Enabled )
        {
            return;
        }
        if ( this.ListRow )
        {
            // The rows live in a flow panel that relays out around each move, so
            // they only carry the accent flash as the 'content landed' cue.
            Animator.Delay( (this, "reveal-flash"), delayMs, () => Flash( Theme.Accent ), owner: this );
            return;
        }
        // An earlier reveal that is still running left the card offset, so its saved home margin
        // is reused rather than the offset Margin.
        Padding home = this._revealHome ?? this.Margin;
        this._revealHome = home;
        // The first offset is applied at once, so the card does not sit at home for one frame
        // during the delay.
        SetRevealOffset( distance ); // the base must see it even before the first frame lands
        // Padding is a struct and Margin only raises LayoutChanged when the
        // value moves, so the move goes through SetRevealOffset.
        Animator.Run( (this, "reveal"), 260, p => SetRevealOffset( (int)Math.Round( distance * ( 1 - p ) ) ),
            Easing.OutCubic, () =>
        {
            // The completion restores the exact saved margin, whatever the last rounded frame left
            // behind.
            Margin = home;
            this._revealHome = null;
        }, delayMs, owner: this );
        // The accent flash runs on a separate clock.
        Animator.Delay( (this, "reveal-flash"), delayMs, () => Flash( Theme.Accent ), owner: this );
    }

    /// <summary>Shifts the card down by <paramref name="offset"/> pixels from its
    /// resting margin; zero or less puts it back.</summary>
    internal virtual void SetRevealOffset( int offset )
    {
        if ( this.ListRow )
        {
            return;
        }
        // While the card is offset, the home margin comes from _revealHome and not from the Margin
        // that is currently shifted.
        Padding home = this._revealHome ?? this.Margin;
        // Layout only on an actual move; the resting margin is kept in _revealHome
        // while the card is offset.
        if ( offset <= 0 )
        {
            // Already resting, so no layout pass is needed.
            if ( this._revealHome == null )
            {
                return;
            }
            this._revealHome = null;
            Margin = home;
            return;
        }
        this._revealHome = home;
        Padding next = home;
        next.Top += offset;
        // Bottom shrinks by as much as Top grows, so the card's total height in the flow stays the
        // same and neighbours do not jump; it is floored at 0. With Margin (3,3,3,3) and offset
        // 12, the result is Top 15 and Bottom 0.
        next.Bottom = Math.Max( home.Bottom - offset, 0 );
        // Assigning an equal margin is skipped, so repeated frames cause no extra layout.
        if ( Margin != next )
        {
            Margin = next;
        }
    }

    protected override void OnControlAdded( ControlEventArgs e )
    {
        base.OnControlAdded( e );
        if ( e.Control == null )
        {
            return;
        }
        if ( e.Control is Label label )
        {
            // Captions stay transparent and show the card's face underneath.
            label.BackColor = Color.Transparent;
        }
        // Children take the pointer away from the card, so their enter and leave events also drive
        // the card's hover.
        e.Control.MouseEnter += ( _, _ ) => SetHover( true );
        // Leaving a child onto the card itself or onto a sibling keeps the hover on.
        e.Control.MouseLeave += ( _, _ ) => SetHover( PointerInside() );
    }

    /// <summary>Whether the pointer is still over the card; stepping onto a child must not read as leaving.</summary>
    private bool PointerInside()
    {
        // PointToClient needs a live handle, so a disposed card or one without a handle counts as
        // outside.
        if ( this.IsDisposed || !this.IsHandleCreated )
        {
            return false;
        }
        return this.ClientRectangle.Contains( this.PointToClient( Cursor.Position ) );
    }

    private void SetHover( bool hover )
    {
        if ( !Hoverable )
        {
            return;
        }
        this._hover.To( hover ? 1 : 0 );
    }

    protected override void OnMouseEnter( EventArgs e )
    {
        base.OnMouseEnter( e );
        SetHover( true );
    }

    protected override void OnMouseLeave( EventArgs e )
    {
        base.OnMouseLeave( e );
        SetHover( PointerInside() );
    }

    /// <summary>The current card face: the panel colour, brightened toward the
    /// text colour while hovered and washed with the flash colour while a flash
    /// is decaying.</summary>
    protected Color FaceNow
    {
        get
        {
            Color face = Theme.Surface;
            double hover = this._hover.Value;
            // Below the threshold the fader counts as off, which skips blending at rest.
            if ( hover > 0.001 )
            {
                // At full hover the face moves only 4.5% toward the text colour.
                face = ColorMix.Blend( face, Theme.Text, hover * 0.045 );
            }
            if ( this._flash.Value > 0.001 )
            {
                // At full strength the flash tints the face by 14%.
                face = ColorMix.Blend( face, this._flashColor, this._flash.Value * 0.14 );
            }
            return face;
        }
    }

    protected override void OnPaint( PaintEventArgs e )
    {
        Graphics g = e.Graphics;
        // The parent's colour is painted under the anti-aliased corners so they blend into the
        // section and not into the card colour.
        using ( SolidBrush under = new SolidBrush( this.Parent?.BackColor ?? Theme.Background ) )
        {
            g.FillRectangle( under, this.ClientRectangle );
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Corners round where the list ENDS, never where two rows meet: the
        // rectangle overshoots this card's visible bounds on the joined sides
        // by more than the corner radius, so the rounding falls outside the
        // card and the stack keeps one clean outer silhouette.
        int overshoot = this.CornerRadius + 6;
        int top = this._join is RowJoin.All or RowJoin.First ? 0 : -overshoot;
        int bottom = this._join is RowJoin.All or RowJoin.Last ? this.Height - 1 : this.Height + overshoot;
        // Width - 1 and Height - 1 keep the one-pixel pen stroke inside the client area.
        Rectangle panel = new Rectangle( 0, top, this.Width - 1, bottom - top );

        Color border = this.BorderOverride ?? ColorMix.Blend(
            Theme.Border, Theme.Accent, this._hover.Value * ( this._join == RowJoin.All ? .55 : 0 ) );
        if ( this._flash.Value > 0.001 && this._join == RowJoin.All )
        {
            border = ColorMix.Blend( border, this._flashColor, this._flash.Value );
        }
        using ( GraphicsPath face = Theme.RoundedRect( panel, this.CornerRadius ) )
        {
            // Flat infill, not a gradient.
            using ( SolidBrush brush = new SolidBrush( FaceNow ) )
            {
                g.FillPath( brush, face );
            }
            using ( Pen pen = new Pen( border ) )
            {
                g.DrawPath( pen, face );
            }
        }

        // Hairline rule on the bottom edge where this row meets the next one,
        // so the stacked rows stay separated while reading as one panel.
        if ( this._join is RowJoin.First or RowJoin.Middle )
        {
            using SolidBrush divider = new SolidBrush( Theme.Line );
            // The divider spans from x = 1 to Width - 2 so it does not paint over the side
            // borders.
            g.FillRectangle( divider, 1, this.Height - 1, this.Width - 2, 1 );
        }

        if ( this.AccentBar is Color bar )
        {
            using GraphicsPath barPath = Theme.RoundedRect( new Rectangle( 1, 10, 3, Math.Max( this.Height - 21, 6 ) ), 1 );
            using SolidBrush barBrush = new SolidBrush( bar );
            g.FillPath( barBrush, barPath );
        }
    }
}
