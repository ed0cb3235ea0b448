/*
 * Owner-drawn selector that shows the chosen text, a chevron and a rounded outline. A left click
 * opens a context menu built from the current items, and picking an entry routes through
 * SelectedIndex. That setter keeps the index in range, repaints and raises SelectedIndexChanged
 * only on a real change. Hover state is kept in a field and drives the fill and ring colours in
 * OnPaint.
 */
using System.Drawing.Drawing2D;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>
/// Owner-drawn selector that reads like the button beside it, so a row offering a
/// handful of choices stays one calm line instead of becoming a dropdown List. The
/// options open in a context menu beneath it.
/// </summary>
internal sealed class DropDown : Control
{
    private readonly List<string>_items=[];
    /// <summary>
    /// -1 means nothing is chosen, and SelectedText then returns an empty string.
    /// </summary>
    private int _selectedIndex=-1;
    private bool _hover;

    internal DropDown(int width)
    {
        // ResizeRedraw repaints the whole control after any size change, because the rounded
        // outline and the chevron position both depend on Width and Height.
        SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
        Width=width;
        Height=36;
        Cursor=Cursors.Hand;
        BackColor=Theme.Background;
    }

    internal event EventHandler? SelectedIndexChanged;

    internal IReadOnlyList<string>Items=>_items;

    internal int SelectedIndex
    {
        get=>_selectedIndex;
        set
        {
            // Out-of-range values and the current value are ignored silently, so the event fires
            // only on a real change. With three items, 3 is dropped and -1 clears the selection.
            if(_selectedIndex==value||value<-1||value>=_items.Count)return;
            _selectedIndex=value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this,EventArgs.Empty);
        }
    }

    internal string SelectedText=>_selectedIndex<0?string.Empty:_items[_selectedIndex];

    /// <summary>
    /// Appends after the existing items and leaves the selected index as it was.
    /// </summary>
    internal void AddRange(IEnumerable<string>items)
    {
        _items.AddRange(items);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover=true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover=false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Right clicks, and clicks on an empty list, open nothing.
        if(e.Button!=MouseButtons.Left||_items.Count==0)return;

        // A fresh menu is built on every click, so items added since the last open appear.
        ContextMenuStrip menu=new()
        {
            BackColor=Theme.Surface,
            ForeColor=Theme.Text,
            Font=Theme.FontBody,
            ShowImageMargin=false,
            Renderer=new ToolStripProfessionalRenderer(new DarkColors()){RoundedEdges=false},
        };

        for(int i=0;i<_items.Count;i++)
        {
            // The for variable is shared across iterations, so without this copy every handler
            // would see the final value of i.
            int index=i;
            ToolStripMenuItem item=new(_items[i])
            {
                BackColor=Theme.Surface,
                ForeColor=index==_selectedIndex?Theme.Accent:Theme.Text,
                Checked=index==_selectedIndex,
            };
            // Because the click goes through the setter, choosing the current entry raises no
            // event.
            item.Click+=(_,_)=>SelectedIndex=index;
            menu.Items.Add(item);
        }

        // Keeps the menu at least as wide as the control.
        menu.MinimumSize=new Size(Width,0);
        // Opens the menu 2 pixels below the control's bottom edge.
        menu.Show(this,new Point(0,Height+2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics;
        g.SmoothingMode=SmoothingMode.AntiAlias;

        // The parent's colour is painted first so the corners outside the rounded path match the
        // surface behind the control.
        using(SolidBrush patch=new(Parent?.BackColor??Theme.Background))
            g.FillRectangle(patch,ClientRectangle);

        using GraphicsPath body=Theme.RoundedRect(new Rectangle(0,0,Width-1,Height-1),10);

        bool lit=_hover&&Enabled;
        Color backdrop=Parent?.BackColor??Theme.Background;
        // On hover the body is tinted 7% toward the text colour over the parent backdrop.
        if(lit)
        {
            using SolidBrush fill=new(ColorMix.Blend(backdrop,Theme.Text,0.07));
            g.FillPath(fill,body);
        }
        using Pen ring=new(!Enabled?Theme.Border:lit?ColorMix.Blend(ChatStyle.Edge,Theme.Accent,0.6):ChatStyle.Edge);
        // The ring is the border colour when disabled, a 60% blend toward the accent when lit, and
        // the plain edge otherwise.
        g.DrawPath(ring,body);

        // The text starts 14 pixels in and stops 44 pixels short of the right edge, leaving room
        // for the chevron. Long text ends in an ellipsis, and NoPrefix makes an ampersand display
        // as itself.
        Rectangle label=new(14,0,Width-44,Height);
        TextRenderer.DrawText(g,SelectedText,ChatStyle.Small,label,Enabled?Theme.Text:ChatStyle.Quiet,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);
        Rectangle chevron=new(Width-30,0,22,Height);
        // The glyph is centred in a 22-pixel box that starts 30 pixels from the right edge.
        TextRenderer.DrawText(g,"\uE70D",Theme.FontIconSmall,chevron,Theme.TextMuted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Colour table that gives the menu's background, hover highlight, check and borders the
    /// theme's colours.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground=>Theme.Surface;
        public override Color MenuItemSelected=>Theme.SurfaceHover;
        public override Color MenuItemSelectedGradientBegin=>Theme.SurfaceHover;
        public override Color MenuItemSelectedGradientEnd=>Theme.SurfaceHover;
        public override Color MenuItemBorder=>Theme.Border;
        public override Color MenuBorder=>Theme.Border;
        public override Color ImageMarginGradientBegin=>Theme.Surface;
        public override Color ImageMarginGradientMiddle=>Theme.Surface;
        public override Color ImageMarginGradientEnd=>Theme.Surface;
        public override Color CheckBackground=>Theme.SurfaceHover;
        public override Color CheckSelectedBackground=>Theme.SurfaceHover;
    }
}
