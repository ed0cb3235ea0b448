using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// A chat window: a bubble column that scrolls, and the trayful of answers
/// the brain is offering right now. One of these per conversational section;
/// everything on it is painted by us (ChatCanvas).
/// </summary>
internal sealed class ChatView : Control, IAmbientCanvas
{
    /// The column's sides and the gap between bubbles.
    internal const int Gutter = 14;
    /// A bubble's own indent past the column edge: room for the mascot lede.
    private const int Indent = 52;
    /// The mascot's diameter in a bubble's lede.
    private const int FaceSize = 40;
    /// The gap between the last bubble and the tray of answers.
    private const int TrayGap = 16;
    /// The reading column never grows past this.
    private const int WidestColumn = 880;

    private readonly System.Collections.Generic.List<ChatItem> _items = new System.Collections.Generic.List<ChatItem>();
    private readonly System.Collections.Generic.List<ChatButton> _chips = new System.Collections.Generic.List<ChatButton>();
    private string? _caption;
    private int _scroll;
    private int _contentHeight;
    private int _trayHeight;
    /// <summary>
    /// -1 means no bubble leads with a face.
    /// </summary>
    private int _newestFace = -1;
    private bool _dirty = true;
    private bool _stick = true;
    /// <summary>
    /// int.MaxValue means no item is appearing, so Lift returns 0 for every index.
    /// </summary>
    private int _appearFrom = int.MaxValue;
    private double _appear = 1;
    private bool _busy;
    private bool _onScreen;
    private bool _looping;
    /// <summary>
    /// -1 guarantees the first loop tick counts as a new frame.
    /// </summary>
    private int _frame = -1;
    private ChatButton? _hot;
    private ChatButton? _down;
    private double _seconds;
    private bool _dragging;
    private int _dragGrip;
    /// <summary>
    /// The newest lede face; the mascot animator repaints only this area, and only while the view
    /// is on screen.
    /// </summary>
    private Rectangle _blinker;

    internal ChatView()
    {
        SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true );
        this.BackColor = Theme.Background;
        MascotAnimator.Attach( this, () => this._onScreen ? this._blinker : Rectangle.Empty );
    }

    /// Bumped on every layout pass; a button carrying an older number is not hit-tested.
    internal int Stamp { get; private set; }

    /// The section is waiting on the brain: every clickable answer goes still.
    internal bool Busy
    {
        get => this._busy;
        set
        {
            if ( this._busy == value )
            {
                return;
            }
            this._busy = value;
            Invalidate();
        }
    }

    /// Whether this conversation is the section on screen. An off-screen animated
    /// bubble must not keep the shared clock running.
    internal bool OnScreen
    {
        get => this._onScreen;
        set
        {
            if ( this._onScreen == value )
            {
                return;
            }
            this._onScreen = value;
            SyncLoop();
            if ( value )
            {
                Invalidate();
            }
        }
    }

    internal bool IsHot( ChatButton button ) => ReferenceEquals( this._hot, button );

    internal bool IsDown( ChatButton button ) => ReferenceEquals( this._down, button );

    /// <summary>
    /// Busy disables every chip except those marked WorksWhileBusy.
    /// </summary>
    internal bool Usable( ChatButton button ) => button.Enabled && ( !this._busy || button.WorksWhileBusy );

    internal T Add<T>( T item )
        where T : ChatItem
    {
        item.View = this;
        this._items.Add( item );
        Appear( this._items.Count - 1 );
        this._stick = true;
        Relayout();
        return item;
    }

    /// Takes a bubble out of the column.
    internal void Remove( ChatItem item )
    {
        int at = this._items.IndexOf( item );
        if ( at < 0 )
        {
            return;
        }
        this._items.RemoveAt( at );
        // Removing an item above the appearing range moves the range's start up one, so the same
        // items keep their fade.
        if ( this._appearFrom != int.MaxValue && at < this._appearFrom )
        {
            this._appearFrom--;
        }
        Relayout();
    }

    /// Replaces the tray of answers. A tray identical to the one already shown
    /// (by caption and by every chip's words, in order) is left alone: a
    /// repaint must never replace the button under a pointer that is about to
    /// click it, and the conversation's own idempotent repaint calls this on
    /// every pass.
    internal void SetTray( string? caption, params ChatButton[] chips )
    {
        // Chips are compared by their text only, so a new tray with the same words keeps the old
        // button objects.
        if ( caption == this._caption
            && chips.Select( c => c.Text ).SequenceEqual( this._chips.Select( c => c.Text ) ) )
        {
            return;
        }
        this._caption = caption;
        this._chips.Clear();
        this._chips.AddRange( chips );
        // The hot chip may belong to the tray just replaced, so it is cleared.
        this._hot = null;
        Relayout();
    }

    /// Opens the conversation at its beginning instead of at the newest bubble:
    /// stops sticking to the bottom and scrolls to the top.
    internal void ShowFromTop()
    {
        this._stick = false;
        this._scroll = 0;
        Invalidate();
    }

    /// Something in the column changed size: lay it out again on the next paint.
    internal void Relayout()
    {
        this._dirty = true;
        Invalidate();
        SyncLoop();
    }

    /// A newly added thing fades in, rising into the place it stands in the column.
    /// Nothing already in it moves.
    private void Appear( int from )
    {
        if ( !Animator.Enabled || !this._onScreen )
        {
            this._appear = 1;
            this._appearFrom = int.MaxValue;
            return;
        }
        // If a fade is still running, the range widens to include the earlier start, so items
        // still fading in do not jump to full.
        this._appearFrom = this._appear < 1 ? Math.Min( this._appearFrom, from ) : from;
        this._appear = 0;
        Animator.Run( (this, "appear"), 240, p =>
        {
            this._appear = p;
            Invalidate();
        }, Easing.OutCubic, () => this._appearFrom = int.MaxValue, owner: this );
    }

    /// Runs the shared clock exactly while something is actually moving.
    private void SyncLoop()
    {
        // The loop runs only while the view is visible and at least one item is animating.
        bool wanted = this._onScreen && !IsDisposed && this._items.Any( item => item.Animating );
        if ( wanted == this._looping )
        {
            return;
        }
        this._looping = wanted;
        if ( !wanted )
        {
            Animator.Stop( (this, "loop") );
            return;
        }
        Animator.Loop( (this, "loop"), this, seconds =>
        {
            // Time is quantised to 16 frames a second; ticks within the same frame do nothing.
            int frame = (int)( seconds * 16 );
            if ( frame == this._frame )
            {
                return;
            }
            this._frame = frame;
            this._seconds = seconds;
            bool moving = false;
            int view = ViewHeight;
            for ( int i = 0; i < this._items.Count; i++ )
            {
                ChatItem item = this._items[i];
                if ( !item.Animating )
                {
                    continue;
                }
                moving = true;
                int y = item.Top - this._scroll;
                // Only animating items that are inside the viewport are invalidated.
                if ( y < view && y + item.Height > 0 )
                {
                    Invalidate( new Rectangle( 0, y, Width, item.Height ) );
                }
            }
            if ( !moving )
            {
                // Once nothing is moving, SyncLoop finds it is no longer wanted and stops the
                // loop.
                SyncLoop();
            }
        } );
    }

    /// <summary>
    /// The column is 160 to 880 px wide; on a 1000 px view that gives min(986, 880) = 880.
    /// </summary>
    private int ColumnWidth => Math.Clamp( Width - Gutter, 160, WidestColumn );

    /// <summary>
    /// Centres the column: (1000 - 14 - 880) / 2 = 53.
    /// </summary>
    private int ColumnLeft => Math.Max( ( Width - Gutter - ColumnWidth ) / 2, 0 );

    /// <summary>
    /// Never less than FaceSize, so a tall tray still leaves room for one face row.
    /// </summary>
    private int ViewHeight => Math.Max( Height - this._trayHeight - ( this._trayHeight > 0 ? TrayGap : 0 ), FaceSize );

    private int MaxScroll => Math.Max( this._contentHeight - ViewHeight, 0 );

    private Rectangle TrayBox => new Rectangle( ColumnLeft, Height - this._trayHeight, ColumnWidth, this._trayHeight );

    /// Where one thing stands on the page: loose entries sit flush at the column
    /// edge and take its full width, the others start past the indent.
    private Rectangle AreaOf( ChatItem item, int y )
    {
        return item.Loose
            ? new Rectangle( ColumnLeft, y, ColumnWidth, item.Height )
            : new Rectangle( ColumnLeft + Indent, y, ColumnWidth - Indent, item.Height );
    }

    /// The slide-up a just-added thing shows: it rises into where it stands.
    private int Lift( int index ) => index < this._appearFrom
        ? 0
        : (int)Math.Round( ( 1 - this._appear ) * 14 );

    /// Lays the column out top to bottom, measures the tray and, when the view
    /// sticks to the bottom, scrolls to the end.
    private void Arrange()
    {
        this._dirty = false;
        this.Stamp++;
        this._trayHeight = MeasureTray();
        this._newestFace = -1;
        int y = 2;
        ChatItem? prev = null;
        for ( int i = 0; i < this._items.Count; i++ )
        {
            ChatItem item = this._items[i];
            // A mascot bubble is one that is neither the user's nor loose.
            bool mascot = !item.Mine && !item.Loose;
            bool prevMascot = prev != null && !prev.Mine && !prev.Loose;
            // Consecutive mascot bubbles sit closer together, and only the
            // first of such a run leads with the mascot's face.
            if ( prev != null )
            {
                y += mascot && prevMascot ? 10 : Gutter;
            }
            item.Leads = mascot && !prevMascot;
            if ( item.Leads )
            {
                this._newestFace = i;
            }
            item.Top = y;
            item.Height = item.Measure( item.Loose ? ColumnWidth : ColumnWidth - Indent );
            y += item.Height;
            prev = item;
        }
        this._contentHeight = y + 6;
        // When sticking to the bottom it scrolls to the end; otherwise the old offset is clamped
        // into the new content height.
        this._scroll = this._stick ? MaxScroll : Math.Clamp( this._scroll, 0, MaxScroll );
    }

    /// The tray's height: the chips in rows, wrapping once a chip does not fit.
    /// The caption, when there is one, heads the tray — it is what that trayful
    /// of answers is answering.
    private int MeasureTray()
    {
        if ( this._chips.Count == 0 )
        {
            return 0;
        }
        int room = ColumnWidth - 32;
        int width = 0;
        int rows = 1;
        foreach ( ChatButton chip in this._chips )
        {
            // The first chip on a row always fits, however wide it is; after it, a chip that would
            // pass room starts a new row.
            if ( width > 0 && width + chip.Width > room )
            {
                rows++;
                width = 0;
            }
            width += chip.Width + 8;
        }
        // This has to match PaintTray: a 42 px head with a caption (14 padding + 28 for the
        // caption) or 12 without, 40 px rows with 8 px gaps, and then the bottom padding. With a
        // caption and two rows: 42 + 80 + 8 + 14 = 144. PaintTray steps rows by 48, which is the
        // same 40 + 8.
        return ( this._caption == null ? 12 : 42 )
            + rows * FaceSize + ( rows - 1 ) * 8 + ( this._caption == null ? 12 : Gutter );
    }

    /// The scroller's own track, down the column's right-hand edge.
    private Rectangle ThumbTrack => new Rectangle( ColumnLeft + ColumnWidth + 6, 2, 4, ViewHeight - 4 );

    private Rectangle Thumb
    {
        get
        {
            int scroll = MaxScroll;
            if ( scroll <= 0 )
            {
                return Rectangle.Empty;
            }
            Rectangle track = ThumbTrack;
            // Thumb height is proportional to the visible fraction, kept between 28 px and the
            // full track.
            int height = Math.Clamp( (int)( track.Height * ( (double)ViewHeight / Math.Max( this._contentHeight, 1 ) ) ), 28, track.Height );
            int top = track.Y + (int)( ( track.Height - height ) * ( (double)this._scroll / scroll ) );
            return new Rectangle( track.X, top, track.Width, height );
        }
    }

    private void ScrollTo( int value )
    {
        int v = Math.Clamp( value, 0, MaxScroll );
        // Sticking is on again when the view is within 1 px of the bottom, so new bubbles keep it
        // pinned.
        this._stick = v >= MaxScroll - 1;
        if ( v == this._scroll )
        {
            return;
        }
        this._scroll = v;
        Invalidate();
    }

    public System.Collections.Generic.IEnumerable<Rectangle> SolidAreas()
    {
        int view = ViewHeight;
        for ( int i = 0; i < this._items.Count; i++ )
        {
            ChatItem item = this._items[i];
            int y = item.Top - this._scroll;
            if ( y >= view || y + item.Height <= 0 )
            {
                continue;
            }
            Rectangle area = AreaOf( item, y );
            Rectangle body = item.Body.IsEmpty ? area : new Rectangle( area.X + item.Body.X, area.Y + item.Body.Y, item.Body.Width, item.Body.Height );
            // Clipped to the viewport, so no area extends into the tray band.
            yield return Rectangle.Intersect( body, new Rectangle( 0, 0, Width, view ) );
            if ( item.Leads )
            {
                yield return new Rectangle( ColumnLeft, y, FaceSize, Math.Min( FaceSize, view - y ) );
            }
        }
        if ( this._trayHeight > 0 )
        {
            yield return TrayBox;
        }
    }

    private ChatButton? ButtonAt( Point point )
    {
        // Stale layout means stale positions, so no hit is reported until the next paint arranges
        // again.
        if ( this._dirty )
        {
            return null;
        }
        // The painter decides where a button stands; hit testing walks the same layout and
        // asks the same questions, or a click lands where nothing was drawn.
        if ( this._trayHeight > 0 && point.Y >= Height - this._trayHeight )
        {
            Rectangle box = TrayBox;
            Point o = box.Location;
            foreach ( ChatButton chip in this._chips )
            {
                // A chip from an older layout pass has no valid position.
                if ( chip.Stamp != this.Stamp )
                {
                    continue;
                }
                Rectangle cell = chip.At( o );
                if ( cell.Contains( point ) )
                {
                    return chip;
                }
            }
            return null;
        }
        int view = ViewHeight;
        if ( point.Y >= view )
        {
            return null;
        }
        for ( int i = this._items.Count - 1; i >= 0; i-- )
        {
            ChatItem item = this._items[i];
            // Hit testing adds the same appear lift as painting.
            int y = item.Top - this._scroll + Lift( i );
            if ( point.Y < y || point.Y >= y + item.Height )
            {
                continue;
            }
            Rectangle area = AreaOf( item, y );
            Point o = area.Location;
            foreach ( ChatButton button in item.Buttons )
            {
                if ( !button.Visible || button.Stamp != this.Stamp )
                {
                    continue;
                }
                Rectangle cell = button.At( o );
                if ( cell.Contains( point ) )
                {
                    return button;
                }
            }
            // Only the topmost item under the point is checked; its buttons miss, so there is no
            // hit.
            return null;
        }
        return null;
    }

    /// Whether the point is on the scroll track, with a few pixels of slack either side.
    private bool OverThumb( Point point )
    {
        Rectangle track = ThumbTrack;
        return MaxScroll > 0 && point.X >= track.X - 5 && point.X <= track.Right + 5 && point.Y < ViewHeight;
    }

    protected override void OnMouseMove( MouseEventArgs e )
    {
        base.OnMouseMove( e );
        if ( this._dragging )
        {
            Rectangle track = ThumbTrack;
            Rectangle thumb = Thumb;
            int room = Math.Max( track.Height - thumb.Height, 1 );
            // Maps the thumb top, less the grip offset, onto the scroll range; room is at least 1
            // to avoid dividing by zero.
            ScrollTo( (int)( ( e.Y - this._dragGrip - track.Y ) / (double)room * MaxScroll ) );
            return;
        }
        ChatButton? over = ButtonAt( e.Location );
        if ( over != null && !Usable( over ) )
        {
            over = null;
        }
        Cursor = over != null ? Cursors.Hand : Cursors.Default;
        if ( ReferenceEquals( over, this._hot ) )
        {
            return;
        }
        this._hot = over;
        Invalidate();
    }

    protected override void OnMouseLeave( EventArgs e )
    {
        base.OnMouseLeave( e );
        if ( this._hot == null && this._down == null )
        {
            return;
        }
        this._hot = null;
        this._down = null;
        Invalidate();
    }

    protected override void OnMouseDown( MouseEventArgs e )
    {
        base.OnMouseDown( e );
        if ( e.Button != MouseButtons.Left )
        {
            return;
        }
        if ( OverThumb( e.Location ) )
        {
            // Grab the thumb where it is held, or jump it to the click and grab it there.
            Rectangle thumb = Thumb;
            this._dragging = true;
            // Only the Y coordinate is tested, against the thumb's own X. A click on the thumb
            // keeps its grip point; a click on the track centres the thumb under the pointer.
            this._dragGrip = thumb.Contains( new Point( thumb.X, e.Y ) ) ? e.Y - thumb.Y : thumb.Height / 2;
            Capture = true;
            // Applies the jump at once, without waiting for the first move.
            OnMouseMove( e );
            return;
        }
        ChatButton? button = ButtonAt( e.Location );
        this._down = button != null && Usable( button ) ? button : null;
        if ( this._down != null )
        {
            Invalidate();
        }
    }

    protected override void OnMouseUp( MouseEventArgs e )
    {
        base.OnMouseUp( e );
        if ( this._dragging )
        {
            this._dragging = false;
            Capture = false;
            return;
        }
        ChatButton? pressed = this._down;
        this._down = null;
        if ( pressed == null )
        {
            return;
        }
        Invalidate();
        // A click fires only if the release is on the same button that was pressed and that button
        // is still usable.
        if ( ReferenceEquals( ButtonAt( e.Location ), pressed ) && Usable( pressed ) )
        {
            pressed.Click?.Invoke();
        }
    }

    protected override void OnMouseWheel( MouseEventArgs e )
    {
        base.OnMouseWheel( e );
        // One wheel notch (120) scrolls 84 px; a negative delta scrolls down.
        ScrollTo( this._scroll - e.Delta * 84 / 120 );
    }

    protected override void OnResize( EventArgs e )
    {
        base.OnResize( e );
        // Only marks the layout stale; ResizeRedraw supplies the repaint that runs Arrange.
        this._dirty = true;
    }

    protected override void OnPaint( PaintEventArgs e )
    {
        // Layout only runs when something marked it stale.
        if ( this._dirty )
        {
            Arrange();
        }
        Graphics g = e.Graphics;
        Rectangle clip = e.ClipRectangle;
        using ( SolidBrush bg = new SolidBrush( Theme.Background ) )
        {
            g.FillRectangle( bg, clip );
        }
        Ambient.Paint( this, g );
        g.SmoothingMode = SmoothingMode.AntiAlias;
        ChatCanvas canvas = new ChatCanvas( this, g, this._seconds );
        int view = ViewHeight;
        this._blinker = Rectangle.Empty;
        for ( int i = 0; i < this._items.Count; i++ )
        {
            ChatItem item = this._items[i];
            int y = item.Top - this._scroll + Lift( i );
            if ( y >= view || y + item.Height <= 0 )
            {
                continue;
            }
            if ( item.Leads )
            {
                // The mascot's lede: its face beside the first bubble of a run.
                Rectangle face = new Rectangle( ColumnLeft, y, FaceSize, FaceSize );
                bool newest = i == this._newestFace;
                if ( newest )
                {
                    // The blink rectangle is kept even when it falls outside the clip, so the
                    // animator targets the current face.
                    this._blinker = face;
                }
                if ( face.IntersectsWith( clip ) )
                {
                    // Only the newest face animates; older ledes stay idle.
                    PaintFace( g, face, newest ? MascotAnimator.Pose : MascotPose.Idle );
                }
            }
            Rectangle area = AreaOf( item, y );
            if ( area.IntersectsWith( clip ) )
            {
                canvas.Origin = area.Location;
                item.Paint( canvas, area, item.Leads );
            }
        }
        // The tray of answers, below the column.
        Rectangle trayBand = new Rectangle( 0, view, Width, Height - view );
        if ( this._trayHeight > 0 && trayBand.IntersectsWith( clip ) )
        {
            using ( SolidBrush under = new SolidBrush( Theme.Background ) )
            {
                g.FillRectangle( under, trayBand );
            }
            PaintTray( canvas );
        }
        // The thumb, overlapping the tray, is drawn last.
        PaintThumb( g );
    }

    /// The mascot's lede: its head on a dim round well, clipped to the circle.
    private static void PaintFace( Graphics g, Rectangle circle, MascotPose pose )
    {
        using ( SolidBrush well = new SolidBrush( ChatStyle.Well ) )
        {
            g.FillEllipse( well, circle );
        }
        Bitmap? head = MascotArt.HeadAt( 30, pose );
        if ( head == null )
        {
            return;
        }
        using GraphicsPath path = new GraphicsPath();
        path.AddEllipse( circle );
        System.Drawing.Drawing2D.GraphicsState saved = g.Save();
        g.SetClip( path, CombineMode.Intersect );
        // The +1 nudges the head down inside the well.
        g.DrawImageUnscaled( head, circle.X + ( circle.Width - head.Width ) / 2, circle.Y + ( circle.Height - head.Height ) / 2 + 1 );
        g.Restore( saved );
    }

    /// The tray of answers: its own little card, then its chips. The caption, when
    /// there is one, says what the trayful is answering.
    private void PaintTray( ChatCanvas canvas )
    {
        Graphics g = canvas.G;
        Rectangle box = TrayBox;
        using ( GraphicsPath path = ChatStyle.Round( new Rectangle( box.X, box.Y, box.Width - 1, box.Height - 1 ), Gutter ) )
        using ( SolidBrush fill = new SolidBrush( ChatStyle.Tray ) )
        using ( Pen rule = new Pen( Theme.Line ) )
        {
            g.FillPath( fill, path );
            g.DrawPath( rule, path );
        }
        canvas.Origin = box.Location;
        int x = box.X + TrayGap;
        int cx = x;
        int yp = box.Y + ( this._caption == null ? 12 : Gutter );
        if ( this._caption != null )
        {
            TextRenderer.DrawText( g, this._caption, ChatStyle.Small, new Rectangle( cx, yp, box.Width - 32, 18 ), ChatStyle.Soft,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding );
            yp += 28;
        }
        foreach ( ChatButton chip in this._chips )
        {
            // Wrap onto a row of their own once a chip would run off the tray.
            if ( cx > x && cx + chip.Width > box.Right - TrayGap )
            {
                cx = x;
                // 48 is a 40 px row plus the 8 px gap, matching MeasureTray.
                yp += 48;
            }
            canvas.Button( chip, new Rectangle( cx, yp, chip.Width, FaceSize ) );
            cx += chip.Width + 8;
        }
    }

    /// The thumb: a quiet rounded bar, darker while it is dragged.
    private void PaintThumb( Graphics g )
    {
        Rectangle thumb = Thumb;
        if ( thumb.IsEmpty )
        {
            return;
        }
        using GraphicsPath path = ChatStyle.Round( thumb, 2 );
        using SolidBrush brush = new SolidBrush( ColorMix.Blend( Theme.Border, Theme.Text, this._dragging ? .4 : .18 ) );
        g.FillPath( brush, path );
    }
}
