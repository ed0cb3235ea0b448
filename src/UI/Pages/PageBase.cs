using AldaLor.UI.Controls;
using AppTexts = AldaLor.Services.Text;

namespace AldaLor.UI.Pages;

/// <summary>
/// A page with a header, an optional footer and a full-width body.
///
/// Every question a page asks is NOT a modal dialog. It is an
/// <see cref="InfoPopup"/> that floats over the page that asked it: the page's
/// own controls are disabled until the card is answered.
/// </summary>
internal abstract class PageBase : UserControl
{
    protected const int FooterHeight = 56;

    private readonly Label _title;
    private Panel? _footer;
    // Set by a screen without a footer that wants a low bottom padding when embedded.
    private bool _lowFoot;
    private InfoPopup? _popup;
    private TaskCompletionSource<bool>? _answer;
    private List<Control>? _held;

    protected PageBase(string title, string subtitle)
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        Padding = new Padding(28, 24, 28, 20);

        Header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Background };

        _title = new Label
        {
            Text = title,
            Font = Theme.FontTitle,
            ForeColor = Theme.Text,
            AutoSize = true,
            Location = new Point(0, 0),
        };

        Subtitle = new Label
        {
            Text = subtitle,
            Font = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(2, 32),
            UseMnemonic = false,
        };

        Header.Controls.Add(_title);
        Header.Controls.Add(Subtitle);
    }

    protected Panel Header { get; }

    protected Label Subtitle { get; }

    /// <summary>
    /// True once the page is shown as a screen of the chat panel: the title is
    /// hidden, the subtitle becomes a small grey note and the margins change.
    /// </summary>
    protected bool Embedded { get; private set; }

    internal void Embed()
    {
        if (Embedded) return;
        Embedded = true;

        // The bottom padding is 12 with a footer and 5 for a screen that asked for a low footer,
        // and 20 otherwise. A footer created after Embed does not change it.
        Padding = new Padding(24, 16, 24, _footer is not null ? 12 : _lowFoot ? 5 : 20);
        _title.Visible = false;
        Subtitle.Location = new Point(-2, 0);
        Subtitle.Font = ChatStyle.Small;
        Subtitle.ForeColor = ChatStyle.Soft;
        Header.Height = 34;

        // Let the note wrap and size it to the text it holds.
        Subtitle.AutoSize = false;
        Subtitle.AutoEllipsis = true;
        // These handlers are attached only once, because the Embedded check above makes this
        // method run a single time.
        Header.Resize += (_, _) => FitSubtitle();
        Subtitle.TextChanged += (_, _) => FitSubtitle();
        FitSubtitle();

        OnEmbedded();
    }

    /// <summary>Size the note by words actually rendered at the width it has.</summary>
    private void FitSubtitle()
    {
        // The width is never below 60 pixels. This keeps the measurement meaningful before the
        // header has been laid out.
        int w = Math.Max(Header.Width + 2, 60);
        int lineH = TextRenderer.MeasureText("Ág", Subtitle.Font).Height;
        var wrapped = TextRenderer.MeasureText(Subtitle.Text, Subtitle.Font,
            new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        // A second line is assumed once the wrapped height passes one and a half lines. This
        // tolerates rounding while still catching a real wrap.
        bool two = wrapped.Height > lineH + lineH / 2;   // wraps into a second line
        var size = new Size(w, two ? lineH * 2 : lineH);
        // A one-line note keeps the header at 34 pixels. Two lines give the note's height plus 10,
        // but never less than 34.
        int header = two ? Math.Max(34, size.Height + 10) : 34;
        if (Subtitle.Size != size) Subtitle.Size = size;
        if (Header.Height != header) Header.Height = header;
    }

    protected virtual void OnEmbedded() { }

    /// <summary>Called when the screen comes back into view.</summary>
    internal virtual void OnActivated() { }

    /// <summary>Called when another screen is about to take over.</summary>
    internal virtual void OnDeactivated() { }

    /// <summary>
    /// A screen that is about to be replaced closes any open question before it goes.
    /// </summary>
    internal void LeaveScreen()
    {
        // Settles any open question with "no" first, so a caller awaiting it is released before
        // the screen goes.
        Answer(false);
        OnDeactivated();
    }

    /// <summary>
    /// Replays the entrance cascade of every row list on the page, for screens
    /// that are built once and shown again.
    /// </summary>
    internal void PlayEntrance()
    {
        foreach (var list in Descendants(this).OfType<RowList>())
            list.ReplayCascade(60, 22, 10);
    }

    /// <summary>Every control below <paramref name="root"/>, depth first.</summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        // Lazily recursive, so controls added or removed while iterating this enumeration can
        // throw.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control c in Descendants(child)) yield return c;
        }
    }

    /// <summary>
    /// A screen without a footer asks for a low bottom padding when embedded.
    /// </summary>
    protected void RestFooterLow() => _lowFoot = true;

    /// <summary>Lay a footer with its buttons across the full width of the body.</summary>
    protected Panel CreateFooter(Label? status, params Control[] buttons)
    {
        var footer = new Panel { Dock = DockStyle.Bottom, Height = FooterHeight, BackColor = Theme.Background };
        _footer = footer;

        if (status is not null)
        {
            status.AutoSize = false;
            status.AutoEllipsis = true;
            status.UseMnemonic = false;
            status.Font = ChatStyle.Small;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Height = 22;
            footer.Controls.Add(status);
        }
        foreach (var button in buttons) footer.Controls.Add(button);

        // The layout is redone whenever the footer resizes or a button is shown, hidden or
        // resized, because every button's position depends on the ones to its right.
        footer.Resize += (_, _) => Position(footer, status, buttons);
        foreach (var button in buttons)
        {
            button.VisibleChanged += (_, _) => Position(footer, status, buttons);
            button.SizeChanged += (_, _) => Position(footer, status, buttons);
        }
        Position(footer, status, buttons);
        return footer;
    }

    private static string Words(string en, string pt) => new AppTexts(en, pt).Value;

    /// <summary>
    /// Ask a yes/no question from a popup that floats over the page. The plan
    /// underneath stays put, and the page's own controls are locked
    /// until the card is answered — so the question cannot be overtaken.
    /// </summary>
    protected Task<bool> AskAsync(string heading, IEnumerable<PopupLine> lines, string yes, string? no = null, int width = 460) =>
        Open(heading, lines, width,
             new ChatButton(yes, ChatButtonStyle.Filled, () => Answer(true)),
             new ChatButton(no ?? Words("Not now", "Agora não"), ChatButtonStyle.Outline, () => Answer(false)));

    /// <summary>Show an explanation — one button, "Entendi" / "Got it".</summary>
    protected Task TellAsync(string heading, IEnumerable<PopupLine> lines, int width = 460) =>
        Open(heading, lines, width,
             new ChatButton(Words("Got it", "Entendi"), ChatButtonStyle.Filled, () => Answer(true)));

    /// <summary>Show an explanation as one sentence.</summary>
    protected Task TellAsync(string heading, string sentence) =>
        TellAsync(heading, new[] { new PopupLine(PopupLineKind.Text, sentence, null) });

    /// <summary>Show a warning with one button to close it.</summary>
    protected Task WarnAsync(string heading, string sentence) =>
        TellAsync(heading, new[] { new PopupLine(PopupLineKind.Warning, sentence, null) });

    protected bool PopupOpen => _answer is not null;

    /// <summary>
    /// Put the popup up over this page's body and wait for an answer.
    /// The page's own controls are disabled until it is answered.
    /// </summary>
    private Task<bool> Open(string heading, IEnumerable<PopupLine> lines, int width, params ChatButton[] buttons)
    {
        // Settling the previous question also re-enables the controls it locked, so the lock below
        // starts from the page's real state.
        Answer(false);   // one question at a time — a second ask supersedes the first

        if (_popup is null)
        {
            _popup = new InfoPopup();
            _popup.Closed += (_, _) => Answer(false);
            Controls.Add(_popup);
        }

        // Continuations run asynchronously, so code awaiting the answer does not run inside Answer
        // while the page is still being released.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _answer = answer;

        // Lock only the page's own controls. The popup and the header stay usable.
        _held = new List<Control>();
        foreach (Control c in Controls)
        {
            if (c == _popup || c == Header) continue;
            // Only controls that were enabled are recorded. Answer then leaves alone those that
            // were already disabled for other reasons.
            if (c.Enabled) { c.Enabled = false; _held.Add(c); }
        }

        int fit = Width - Padding.Horizontal - 64;
        // The popup width is the requested width, capped by the room available on the page, and
        // never less than 320. For example, asking 460 on a page with 400 pixels of room gives
        // 400.
        _popup.Prepare(heading, lines, buttons, Math.Clamp(fit, 320, Math.Max(width, 320)), false, true, null);
        PlacePopup(show: true);
        _popup.Focus();

        return answer.Task;
    }

    /// <summary>Close the open popup and release the page. Idempotent.</summary>
    private void Answer(bool value)
    {
        var answer = _answer;
        if (answer is null) return;      // nothing is asking
        // The field is cleared before the popup closes. The Closed handler then calls back into
        // Answer and finds nothing to settle.
        _answer = null;

        if (_held is not null)
        {
            foreach (Control c in _held) if (!c.IsDisposed) c.Enabled = true;
            _held = null;
        }

        _popup?.Close();
        answer.TrySetResult(value);
    }

    /// <summary>Keep the popup centred over the page's own body (not the header).</summary>
    private void PlacePopup(bool show)
    {
        var popup = _popup;
        if (popup is null || (!popup.Visible && !show)) return;

        int topInset  = Padding.Top + (Header.Visible ? Header.Height : 0);
        int bottomInset = Padding.Bottom;
        var body = new Rectangle(Padding.Left, topInset,
                                 Math.Max(Width - Padding.Horizontal - 20, 100),
                                 Math.Max(Height - topInset - bottomInset, 100));

        // Centred horizontally; vertically a little above the middle of the body,
        // and never more than 90 pixels below its top.
        var at = new Point(
            body.Left + Math.Max((body.Width - popup.Width) / 2, 0),
            body.Top  + Math.Max(Math.Min((body.Height - popup.Height) / 2 - 10, 90), 4));

        if (show) popup.PopAt(at); else popup.Location = at;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlacePopup(show: false);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape answers "no" while a card is up — the same exit as closing it.
        if (keyData == Keys.Escape && _answer is not null) { Answer(false); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the waiting task is settled here. The held controls and the popup are disposed
        // together with the page.
        if (disposing) _answer?.TrySetResult(false);   // never leave a caller waiting on a screen that is gone
        base.Dispose(disposing);
    }

    private static void Position(Panel footer, Label? status, Control[] buttons)
    {
        int x = footer.Width;
        // Buttons are laid out from the right edge leftward, 8 pixels apart, and hidden ones take
        // no room.
        for (int i = buttons.Length - 1; i >= 0; i--)
        {
            var button = buttons[i];
            if (!button.Visible) continue;
            x -= button.Width;
            button.Location = new Point(x, footer.Height - button.Height);
            x -= 8;
        }

        if (status is not null)
        {
            // Centred on the BUTTONS, not the footer: the footer is taller than any
            // button, so centring on it pushed the status below the buttons' own tops.
            int btnH = buttons.Length > 0 ? buttons.Max(b => b.Height) : 40;
            status.Location = new Point(-2, footer.Height - btnH + (btnH - status.Height) / 2);
            // The status fills the space left of the leftmost visible button, but never less than
            // 60 pixels wide.
            status.Width = Math.Max(x - 6, 60);
        }
    }
}
