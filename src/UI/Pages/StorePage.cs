/*
 * Shows a key-entry row above a list of themes, one row per pack in ThemeStore.Shown, rebuilt from
 * scratch by Fill. Fill runs at construction, on every activation, and on each ThemeStore.Changed,
 * marshalled to the UI thread. Each row captures its unlocked and active state when built, so only
 * a rebuild brings it up to date. RedeemAsync checks a typed key on a worker thread, shows the
 * outcome, applies or celebrates what it opened, and then rebuilds the list.
 */
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// The themes: each one a mascot and the colours the whole app wears. A key typed in the box at the
/// top opens the locked ones; Use puts one on, and Skins changes the mascot's look within it.
/// </summary>
internal sealed class StorePage : PageBase
{
    private readonly RowList _list;
    private readonly InputBox _key;
    private readonly SoftButton _unlock;
    private readonly Label _answer;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal StorePage()
        : base(L("Themes", "Temas"), L("A theme is a mascot plus the colours of the whole app.", "Um tema é um mascote mais as cores do app inteiro."))
    {
        _list = new RowList();

        // The key row is laid out by hand: a 360-px box at x 14, the button at x 386, the answer
        // label from x 530.
        var keyRow = new CardPanel { Dock = DockStyle.Fill };
        _key = new InputBox(L("Have a key? Paste it here", "Tem uma key? Cole aqui"), null) { Location = new Point(14, 12), Width = 360 };
        _unlock = Theme.CreatePrimaryButton(L("Unlock", "Desbloquear"));
        _unlock.Size = new Size(130, 34);
        _unlock.Location = new Point(386, 14);
        _unlock.Click += async (_, _) => await RedeemAsync();
        _answer = new Label
        {
            Font = ChatStyle.Small, ForeColor = ChatStyle.Soft, AutoSize = false, AutoEllipsis = true,
            Location = new Point(530, 22), Size = new Size(300, 20), UseMnemonic = false,
        };
        keyRow.Controls.Add(_key);
        keyRow.Controls.Add(_unlock);
        keyRow.Controls.Add(_answer);
        // The answer stretches to 14 px short of the row's edge, never under 60; a 900-px row
        // gives it 356 px.
        keyRow.Resize += (_, _) => _answer.Width = Math.Max(keyRow.Width - _answer.Left - 14, 60);
        var keyHost = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Background, Padding = new Padding(0, 0, 16, 12) };
        keyHost.Controls.Add(keyRow);

        Controls.Add(_list);
        Controls.Add(keyHost);
        Controls.Add(Header);

        ThemeStore.Changed += OnThemeChanged;
        // The store outlives the page, so a disposed page is unhooked.
        Disposed += (_, _) => ThemeStore.Changed -= OnThemeChanged;
        Fill();
    }

    internal override void OnActivated() => Fill();

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // Checked again inside, because the page can be disposed between posting and running.
        BeginInvoke(() => { if (!IsDisposed) Fill(); });
    }

    /// <summary>One row per theme listed: its colour, name, level and what can be done with it.</summary>
    private void Fill()
    {
        // Layout is suspended while the rows are cleared and re-added, then run once at the end.
        _list.SuspendLayout();
        _list.Controls.Clear();
        var shown = ThemeStore.Shown.ToList();
        // The caption counts unlocked themes against the number listed.
        _list.Controls.Add(Theme.CreateCaption(L($"{ThemeStore.UnlockedCount} of {shown.Count} themes open",
                                                 $"{ThemeStore.UnlockedCount} de {shown.Count} temas liberados")));
        foreach (var pack in shown) _list.Controls.Add(CreateRow(pack));
        _list.ResumeLayout();
    }

    private static CardPanel CreateRow(ThemePack pack)
    {
        var row = new CardPanel { Height = 62, ListRow = true };
        // Captured once per build; the button texts and click actions rely on these values until
        // the next Fill.
        bool open = ThemeStore.IsUnlocked(pack);
        bool active = ThemeStore.Active == pack;

        // The swatch paints the theme's accent as a circle inset 1 px on a surface-coloured
        // square.
        var swatch = new Panel { Size = new Size(24, 24), Location = new Point(13, 19), BackColor = Theme.Surface };
        swatch.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(ThemeStore.ColorsOf(pack).Accent);
            e.Graphics.FillEllipse(brush, 1, 1, swatch.Width - 3, swatch.Height - 3);
        };
        var name = new Label
        {
            Text = pack.Name.Value + (open ? "" : L("  ·  locked", "  ·  trancado")),
            Font = ChatStyle.BodyStrong, ForeColor = open ? Theme.Text : Theme.TextMuted,
            AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Location = new Point(48, 9), Height = 22,
        };
        var sentence = new Label
        {
            Text = pack.Tagline.Value + L($"  ·  level {LevelService.ThemeLevel(pack)}", $"  ·  nível {LevelService.ThemeLevel(pack)}"),
            Font = ChatStyle.Small, ForeColor = ChatStyle.Soft,
            AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Location = new Point(48, 32), Height = 20,
        };

        var buttons = new List<SoftButton>();
        // Three cases: an open, unused theme gets a primary Use; the active one gets a disabled In
        // use; a locked one gets How to open, which asks the assistant to explain instead of
        // applying.
        var use = open && !active ? Theme.CreatePrimaryButton(L("Use", "Usar"))
            : Theme.CreateSecondaryButton(active ? L("In use", "Em uso") : L("How to open", "Como abrir"));
        use.Enabled = !active;
        use.Click += (_, _) =>
        {
            if (!open) AssistantService.ExplainTheme(pack);
            else ThemeStore.Apply(pack);
        };
        buttons.Add(use);

        // Only skins that have art and are unlocked count, and the Skins button appears only for
        // an open theme with at least one.
        var skins = pack.SkinsWithArt.Where(skin => ThemeStore.IsSkinUnlocked(pack, skin)).ToList();
        if (open && skins.Count > 0)
        {
            var next = Theme.CreateSecondaryButton("Skins");
            // Each click puts the next skin on, and after the last one the theme's own look again.
            next.Click += (_, _) =>
            {
                var worn = ThemeStore.SkinOf(pack);
                // With skins A, B, C: none worn gives A, B gives C, C gives null. A worn skin not
                // in the list also gives null, since SkipWhile passes everything.
                var skin = worn is null ? skins[0] : skins.SkipWhile(s => s.Id != worn.Id).Skip(1).FirstOrDefault();
                // The celebration runs only when ApplySkin reports the change took.
                if (ThemeStore.ApplySkin(pack, skin)) AssistantService.CelebrateSkin(pack, skin);
            };
            buttons.Add(next);
        }

        row.Controls.Add(swatch);
        row.Controls.Add(name);
        row.Controls.Add(sentence);
        foreach (var button in buttons)
        {
            // Each button is its text's width plus 34 px, at least 92 px wide and 32 px tall.
            button.Size = new Size(Math.Max(ChatStyle.WidthOf(button.Text, ChatStyle.SmallStrong) + 34, 92), 32);
            button.TabStop = false;
            row.Controls.Add(button);
        }

        row.Resize += (_, _) =>
        {
            // Buttons sit right to left from 16 px off the edge; the texts end before them.
            var x = row.Width - 16;
            foreach (var button in buttons)
            {
                x -= button.Width;
                button.Location = new Point(x, (row.Height - 1 - button.Height) / 2);
                x -= 12;
            }
            // On an 800-px row with buttons of 92 and 100 px, x ends at 568, so the texts get 516
            // px and stop 16 px before the leftmost button.
            name.Width = sentence.Width = Math.Max(x - 48 - 4, 60);
        };
        return row;
    }

    /// <summary>Tries the key off the UI thread, since checking one takes a moment, then says what it opened.</summary>
    private async Task RedeemAsync()
    {
        var typed = _key.Value;
        // A blank entry returns with no message; otherwise the untrimmed text is what Redeem
        // receives.
        if (typed.Trim().Length == 0) return;
        _unlock.Busy = true;
        var result = await Task.Run(() => ThemeStore.Redeem(typed));
        // A page closed during the check returns before touching any control.
        if (IsDisposed) return;
        _unlock.Busy = false;

        // Invalid, wrong-PC and locked-out results show in the danger colour, every other result
        // in the success colour.
        _answer.ForeColor = result.Status is RedeemStatus.Invalid or RedeemStatus.WrongPc or RedeemStatus.LockedOut ? Theme.Danger : Theme.Success;
        _answer.Text = result.Status switch
        {
            RedeemStatus.Invalid => L("That key doesn't open anything.", "Essa key não abre nada."),
            RedeemStatus.WrongPc => L("That key was made for another PC.", "Essa key foi feita pra outro PC."),
            RedeemStatus.LockedOut => L($"Too many wrong keys. Try again in {ThemeStore.LockRemaining:m\\:ss}.",
                                        $"Muitas keys erradas. Tente de novo em {ThemeStore.LockRemaining:m\\:ss}."),
            RedeemStatus.Already => L($"“{result.Pack!.Name.En}” is already yours.", $"O “{result.Pack!.Name.Pt}” já é seu."),
            _ => L("Key accepted.", "Key aceita."),
        };
        // Theme and AllMedals put result.Pack on, AllThemes passes its counts on, Everything only
        // celebrates; Already and the rest do nothing further.
        switch (result.Status)
        {
            case RedeemStatus.Theme:
                ThemeStore.Apply(result.Pack!);
                AssistantService.CelebrateTheme(result.Pack!);
                break;
            case RedeemStatus.AllThemes: AssistantService.CelebrateAllThemes(result.Count, result.Skins); break;
            case RedeemStatus.AllMedals:
                ThemeStore.Apply(result.Pack!);
                AssistantService.CelebrateAllMedals();
                break;
            case RedeemStatus.Everything: AssistantService.CelebrateEverything(); break;
        }
        // Invalid and locked-out keys stay in the box so they can be corrected; every other result
        // clears it.
        if (result.Status is not (RedeemStatus.Invalid or RedeemStatus.LockedOut)) _key.Value = string.Empty;
        // Rebuilt here because an unlock changes the caption count, the locked marks and the
        // buttons.
        Fill();
    }
}
