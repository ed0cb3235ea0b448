namespace AldaLor.UI.Controls;

/// <summary>
/// The Games page's whole state, drawn once and drawn big: a controller in a quiet well,
/// then a line that says what is true in a heading any eye catches, then a sentence of
/// detail. Same surface, same edge, no border: this is a <see cref="PaintedCard"/> like
/// every other card on the page, only taller, because this banner is the one thing the
/// page is about. The button it ends with grows wider when its label needs that room.
/// </summary>
internal sealed class GameHero:PaintedCard
{
    private const int Pad=20;
    private const int Tile=60;
    private const int Gap=20;
    private const int ButtonHeight=44;

    private readonly ChatButton _go=new(string.Empty,ChatButtonStyle.Filled);
    private readonly ChatButton _stop=new(string.Empty,ChatButtonStyle.Outline);

    private bool _on;
    private bool _busy;
    private string _state=string.Empty;
    private string _title=string.Empty;
    private string _detail=string.Empty;

    private Rectangle _tileBox,_stateBox,_titleBox,_detailBox,_buttonBox;
    private double _seconds;

    internal GameHero()
    {
        AccessibleRole=AccessibleRole.Grouping;
        Ready();
    }

    internal event EventHandler? ButtonClicked;

    private ChatButton Button=>_on?_stop:_go;

    /// <summary>
    /// The one place the banner reads; a repaint the state does not force is a repaint the
    /// reader sees as a tremble. <c>Busy</c> is a button state, not a page state, so it is
    /// set here rather than written at every call site.
    /// </summary>
    internal void Say(bool on,string state,string title,string detail,string button,bool busy=false)
    {
        // Returns early when nothing changed, so repeated calls cause no relayout or repaint. The
        // text is compared against the button for the current state.
        if(_on==on&&_busy==busy&&_state==state&&_title==title&&_detail==detail&&Button.Text==button)return;

        _on=on;
        _busy=busy;
        _state=state;
        _title=title;
        _detail=detail;

        // Read after _on is updated, so the label and busy state go to the button for the new
        // state.
        ChatButton b=Button;
        b.Text=button;
        b.Busy=busy;
        b.Enabled=!busy;

        // While busy, a loop keyed on this control repaints only the button box with the elapsed
        // seconds. Otherwise the same key stops it.
        if(busy)
            AldaLor.UI.Animation.Animator.Loop((this,"spin"),this,seconds=>{_seconds=seconds;Invalidate(_buttonBox);});
        else
            AldaLor.UI.Animation.Animator.Stop((this,"spin"));

        AccessibleName=title;
        AccessibleDescription=state+". "+detail;
        Rearrange();
    }

    protected override int Arrange(int width)
    {
        ChatButton button=Button;
        // Text width plus 36 px padding, plus 20 px for the spinner when busy.
        int buttonWidth=ChatStyle.WidthOf(button.Text,button.Font)+36+(button.Busy?20:0);
        int textLeft=Pad+Tile+Gap;
        // Room for text between tile and button. For example, width 600 and a 100 px label give a
        // button of 136, a text left of 100, and 600-20-136-20-100 = 324.
        int textWidth=width-Pad-buttonWidth-Gap-textLeft;

        // If the title cannot fit in one line beside the button, the button moves below it and the
        // text takes the full width. Either way the column is at least 120 px.
        bool button_below=ChatStyle.WidthOf(_title,ChatStyle.Score)>textWidth;
        int textColumn=Math.Max(button_below?width-Pad-textLeft:textWidth,120);

        int titleH=Math.Max(ChatStyle.HeightOf(_title,ChatStyle.Score,textColumn),30);
        int detailH=Math.Max(ChatStyle.HeightOf(_detail,ChatStyle.Small,textColumn),17);

        int y=18;
        _stateBox=new Rectangle(textLeft,y,textColumn,16);y+=16+2;
        _titleBox=new Rectangle(textLeft,y,textColumn,titleH);y+=titleH+3;
        _detailBox=new Rectangle(textLeft,y,textColumn,detailH);y+=detailH;

        int height;
        if(button_below)
        {
            _buttonBox=new Rectangle(textLeft,y+14,buttonWidth,ButtonHeight);
            height=_buttonBox.Bottom+Pad;
            _tileBox=new Rectangle(Pad,Pad,Tile,Tile);
        }
        else
        {
            // At least Pad*2+Tile = 100 px tall, so the tile fits. The tile and button are centred
            // in that height.
            height=Math.Max(y+Pad-2,Pad*2+Tile);
            _buttonBox=new Rectangle(width-Pad-buttonWidth,(height-ButtonHeight)/2,buttonWidth,ButtonHeight);
            _tileBox=new Rectangle(Pad,(height-Tile)/2,Tile,Tile);
        }

        // A disabled (busy) button gets no click zone, so clicks during work never raise
        // ButtonClicked.
        if(button.Enabled)Zone(_buttonBox,button);
        return height;
    }

    protected override void OnZoneClicked(object? key)=>ButtonClicked?.Invoke(this,EventArgs.Empty);

    protected override void PaintContent(Graphics g,int dy)
    {
        PaintCard(g,new Rectangle(0,0,Width,Height));
        Rectangle tile=Shift(_tileBox,dy);
        PaintWell(g,tile,16);
        LineIcons.Draw(g,LineIcon.Controller,new Rectangle(tile.X+15,tile.Y+15,30,30),_on?Theme.Accent:ChatStyle.Soft,1.7f);
        TextRenderer.DrawText(g,_state,StateFont,Shift(_stateBox,dy),_on?Theme.Accent:ChatStyle.Quiet,TextFormatFlags.NoPadding|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g,_title,ChatStyle.Score,Shift(_titleBox,dy),Theme.Text,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
        TextRenderer.DrawText(g,_detail,ChatStyle.Small,Shift(_detailBox,dy),ChatStyle.Soft,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
        PaintButton(g,Button,_buttonBox,dy,_seconds);
    }

    private static readonly Font StateFont=new("Segoe UI Semibold",9.0f);
}
