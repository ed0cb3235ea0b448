/*
 * Builds the settings screen as one scrolling list of card rows: captions, toggles, action
 * buttons, a language drop-down and an accent colour picker. Rows appear in the order the
 * constructor adds them, so reordering the calls reorders the screen. Each toggle writes its value
 * into SettingsService.Current and saves at once, and some also call another service so the change
 * shows without reopening anything. Every row is built by CreateRow, which puts the right-hand
 * controls in from the right edge and gives the two labels whatever width is left.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// Settings page - where the user controls how the app behaves: showing risky tweaks, asking
/// before cleaning. These preferences are remembered locally.
/// </summary>
internal sealed class SettingsPage : PageBase
{
    private readonly RowList _list;

    /// <summary>A string that is not in the language file, given in both languages.</summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal SettingsPage()
        : base(Localization.T("settings.title"), Localization.T("settings.subtitle"))
    {
        // _list has to exist before any Add helper runs, since each of them adds its row to it.
        _list = new RowList();

        AddCaption(L("General", "Geral"));
        AddLanguagePicker();
        // Each toggle starts from the saved value, and its callback saves straight away, so there
        // is no separate save step when the page is left.
        AddToggle(Localization.T("settings.restorePoint"),
            Localization.T("settings.restorePointDesc"),
            SettingsService.Current.CreateRestorePointBeforeApplying,
            value =>
            {
                SettingsService.Current.CreateRestorePointBeforeApplying = value;
                SettingsService.Save();
            });
        AddToggle(Localization.T("settings.confirmClean"),
            Localization.T("settings.confirmCleanDesc"),
            SettingsService.Current.ConfirmBeforeCleaning,
            value =>
            {
                SettingsService.Current.ConfirmBeforeCleaning = value;
                SettingsService.Save();
            });
        AddToggle(Localization.T("settings.risky"),
            Localization.T("settings.riskyDesc"),
            SettingsService.Current.ShowRiskyTweaks,
            value =>
            {
                SettingsService.Current.ShowRiskyTweaks = value;
                SettingsService.Save();
            });

        AddCaption(L("Looks", "Aparência"));
        AddAccentPicker();
        AddToggle(Localization.T("settings.motion"),
            Localization.T("settings.motionDesc"),
            SettingsService.Current.Animations,
            value =>
            {
                SettingsService.Current.Animations = value;
                SettingsService.Save();
            });
        AddToggle(Localization.T("settings.ambient"),
            Localization.T("settings.ambientDesc"),
            SettingsService.Current.AmbientBackground,
            value =>
            {
                SettingsService.Current.AmbientBackground = value;
                SettingsService.Save();
            });
        AddActionRow(Localization.T("settings.winTheme"), Localization.T("settings.winThemeDesc"),
            Localization.T("settings.winThemeApply"), () => ApplyWindowsThemeAsync());

        AddCaption(L("Mascot", "Mascote"));
        AddToggle(Localization.T("settings.assistant"),
            Localization.T("settings.assistantDesc"),
            SettingsService.Current.Assistant,
            value =>
            {
                SettingsService.Current.Assistant = value;
                SettingsService.Save();
                // Unlike the plain toggles, this one also tells AssistantService about the change,
                // as the mascot-animation toggle below does with MascotAnimator.
                AssistantService.NotifyEnabledChanged();
            });
        AddToggle(Localization.T("settings.animate"),
            Localization.T("settings.animateDesc"),
            SettingsService.Current.AnimateMascot,
            value =>
            {
                SettingsService.Current.AnimateMascot = value;
                SettingsService.Save();
                MascotAnimator.RefreshAll();
            });
        AddToggle(L("Event costume", "Fantasia de evento"),
            L("At Halloween, Black Friday and Christmas the mascot wears a hat for a few days.",
              "No Halloween, na Black Friday e no Natal o mascote usa um chapéu por alguns dias."),
            SettingsService.Current.EventCostume,
            value =>
            {
                // This toggle does not write SettingsService itself: it goes through
                // EventService.SetCostume, then refreshes the mascot art and repaints the whole
                // form, child controls included.
                EventService.SetCostume(value);
                MascotArt.Refresh();
                FindForm()?.Invalidate(true);
            });

        AddCaption(L("This app", "Este app"));
        AddActionRow(L("See what changed", "Ver o que mudou"),
            L("The menu went from 21 screens to 8 sections. See again where everything went.",
              "O menu foi de 21 telas pra 8 seções. Veja de novo onde ficou cada coisa."),
            Localization.T("common.open"), WhatsNew.Show);
        AddActionRow(Localization.T("activate.settingsTitle"), Localization.T("activate.settingsDesc"),
            Localization.T("activate.copy"), () =>
            {
                // The confirmation task is discarded, so the click handler returns at once while
                // the popup runs.
                Clipboard.SetText(LicenseService.MachineCode);
                _ = TellAsync(L("Copied", "Copiado"), Localization.T("activate.copied"));
            });
        AddActionRow(Localization.T("settings.dataFolder"), Localization.T("settings.dataFolderDesc"),
            Localization.T("common.open"), () => CommandRunner.OpenUrl(AppPaths.DataFolder));

        AddCaption(L("Privacy", "Privacidade"));
        AddActionRow(Localization.T("access.forget"), Localization.T("access.forgetDesc"),
            Localization.T("access.forgetButton"), () =>
            {
                // The confirmation text reuses the button's own label as its title.
                AccessGate.Forget();
                _ = TellAsync(Localization.T("access.forgetButton"), Localization.T("access.forgotten"));
            });

        Controls.Add(_list);
        Controls.Add(Header);
    }

    /// <summary>
    /// Apply the app's palette to Windows - asking first, because it replaces the user's
    /// background by a picture that is generated.
    /// </summary>
    private async Task ApplyWindowsThemeAsync()
    {
        var points = new List<PopupLine>
        {
            new(PopupLineKind.Bullet, L("Windows goes dark", "O Windows fica escuro")),
            new(PopupLineKind.Bullet, L("The theme's colour becomes Windows' colour", "A cor do tema vira a cor do Windows")),
            new(PopupLineKind.Bullet, L("A new wallpaper, with your mascot", "Papel de parede novo, com o seu mascote")),
            new(PopupLineKind.Good, L("Everything is written in History first: one click there puts it back.",
                "Tudo é anotado no Histórico antes: um clique lá devolve como estava.")),
        };
        // The extra warning line is added only when WindowsThemeService reports that the wallpaper
        // is automatic.
        if (WindowsThemeService.WallpaperIsAutomatic())
        {
            points.Add(new PopupLine(PopupLineKind.Warning, Localization.T("settings.winThemeWallpaper")));
        }
        // Nothing on Windows changes unless the user confirms here; declining returns with no
        // change.
        if (!await AskAsync(L("Put the app's theme on Windows?", "Colocar o tema do app no Windows?"),
                points, L("Apply now", "Aplicar agora"), null, 460))
        {
            return;
        }
        // The page can be disposed while the question is open, and the code below still needs the
        // page to find its screen, so it stops here.
        if (IsDisposed)
        {
            return;
        }

        // The wallpaper is sized to the monitor this page is on.
        if (WindowsThemeService.Apply(Screen.FromControl(this).Bounds.Size))
        {
            // Apply's boolean result picks the message: true shows the done note, false the
            // failure warning.
            await TellAsync(L("Done", "Pronto"), Localization.T("settings.winThemeDone"));
        }
        else
        {
            await WarnAsync(L("It didn't work", "Não deu certo"), Localization.T("settings.winThemeFailed"));
        }
    }

    private void AddCaption(string text) => _list.Controls.Add(Theme.CreateCaption(text));

    private void AddLanguagePicker()
    {
        var combo = new DropDown(190);
        combo.AddRange(["English", "Português (Brasil)"]);
        // Index 1 means Portuguese (Brazil) and anything else means English; the handler below
        // maps the index back the same way.
        combo.SelectedIndex = Localization.Current == Language.PortugueseBrazil ? 1 : 0;
        combo.SelectedIndexChanged += (_, _) =>
            Localization.SetLanguage(combo.SelectedIndex == 1 ? Language.PortugueseBrazil : Language.English);

        _list.Controls.Add(CreateRow(Localization.T("settings.language"), Localization.T("settings.languageDesc"), combo));
    }

    private void AddToggle(string title, string description, bool initial, Action<bool> onChanged)
    {
        // Checked is set before the handler is attached, so the starting value does not fire a
        // save.
        var toggle = new ToggleSwitch { Checked = initial };
        toggle.CheckedChanged += (_, _) => onChanged(toggle.Checked);
        _list.Controls.Add(CreateRow(title, description, toggle));
    }

    /// <summary>
    /// A settings row with an action on the right (change colour, apply Windows' theme): where the
    /// toggles' rows had only state, this is the place that does something with the click.
    /// </summary>
    private void AddActionRow(string title, string description, string buttonText, Action onClick) =>
        _list.Controls.Add(CreateRow(title, description, CreateRowButton(buttonText, onClick)));

    /// <summary>
    /// The button a row's action hangs on: sized by its text, never narrower than 92.
    /// </summary>
    private static SoftButton CreateRowButton(string text, Action onClick)
    {
        var button = Theme.CreateSecondaryButton(text);
        // Worked numbers: text that measures 40 gives 40 + 34 = 74, raised to the minimum of 92;
        // text that measures 100 gives 134. The height is always 32.
        button.Size = new Size(Math.Max(ChatStyle.WidthOf(text, ChatStyle.SmallStrong) + 34, 92), 32);
        button.TabStop = false;
        button.Click += (_, _) => onClick();
        return button;
    }

    private void AddAccentPicker()
    {
        // Tag holds the colour the dot paints, so a colour change only has to update Tag and
        // invalidate the panel.
        var preview = new Panel { Size = new Size(24, 24), BackColor = Theme.Surface, Tag = Theme.Accent };
        preview.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush((Color)preview.Tag!);
            // The 1-pixel inset and the width and height minus 3 keep the anti-aliased edge inside
            // the 24 by 24 panel: the ellipse spans 1 to 22.
            e.Graphics.FillEllipse(brush, 1, 1, preview.Width - 3, preview.Height - 3);
        };

        var button = CreateRowButton(Localization.T("common.change"), () =>
        {
            // The dialog opens on the current accent; cancelling leaves both the theme and the
            // preview as they were.
            using var dialog = new ColorDialog { Color = Theme.Accent, FullOpen = true };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The theme takes the colour first, then the preview's Tag follows it, so the dot
            // always shows the accent now in use.
            Theme.SetAccent(dialog.Color);
            preview.Tag = dialog.Color;
            preview.Invalidate();
            _ = TellAsync(L("Colour changed", "Cor trocada"), Localization.T("settings.accentApplied"));
        });

        _list.Controls.Add(CreateRow(Localization.T("settings.accent"), Localization.T("settings.accentDesc"), button, preview));
    }

    private static CardPanel CreateRow(string title, string description, params Control[] right)
    {
        // The row is 62 high; the title label sits at y 9 (22 high) and the description at y 32
        // (20 high).
        var row = new CardPanel { Height = 62, ListRow = true };

        var name = new Label
        {
            Text = title,
            Font = ChatStyle.BodyStrong,
            ForeColor = Theme.Text,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            Location = new Point(13, 9),
            Height = 22,
        };

        var sentence = new Label
        {
            Text = description,
            Font = ChatStyle.Small,
            ForeColor = ChatStyle.Soft,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            Location = new Point(13, 32),
            Height = 20,
        };

        row.Controls.Add(name);
        row.Controls.Add(sentence);
        foreach (var control in right)
        {
            row.Controls.Add(control);
        }

        // Worked numbers for a row 500 wide with one 92-wide button: x starts at 484, the button
        // goes at 392, x then drops by the 12 gap to 380, and each label gets 380 − 17 = 363. For
        // the accent row (button, then preview), the button goes at 392, the 24-wide preview at
        // 356, and the labels get 344 − 17 = 327.
        void Layout()
        {
            var x = row.Width - 16;
            foreach (var control in right)
            {
                x -= control.Width;
                // Each control is centred on the row height less one; a 32-high button in a
                // 62-high row lands at (61 − 32) / 2 = 14.
                control.Location = new Point(x, (row.Height - 1 - control.Height) / 2);
                x -= 12;
            }

            // The labels never go narrower than 60, even when the right-hand controls leave less
            // room; AutoEllipsis then cuts their text.
            var width = Math.Max(x - 13 - 4, 60);
            name.Width = width;
            sentence.Width = width;
        }

        // Layout runs on every resize and once now, so the row is placed correctly before its
        // first resize.
        row.Resize += (_, _) => Layout();
        Layout();

        return row;
    }
}
