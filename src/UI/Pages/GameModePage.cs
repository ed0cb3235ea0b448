using System.Collections.Immutable;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;
using AldaLor.UI.Controls;
using Text = AldaLor.Services.Text;

namespace AldaLor.UI.Pages;

/// <summary>
/// Two doors into the same thing: "make the PC play for me" (Game Mode) and "which tweaks
/// does this game actually need" (the per-game recipes). The slow work runs off the UI thread.
/// </summary>
internal sealed class GameModePage : PageBase, ITabbedPage
{
    /// <summary>Which of the two tabs is showing: Game Mode first, because it comes first.</summary>
    private enum Mode { GameMode, Recipes }

    /// <summary>
    /// How much space the mascot takes at the bottom of the list: cards scrolled into view end above it.
    /// </summary>
    private const int MascotRoom = 172;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>The tab names, in order: Game Mode first, because it comes first.</summary>
    internal static string[] TabTitles => [L("Game Mode", "Modo Jogo"), L("Recipes per game", "Receitas por jogo")];

    private readonly FlowLayoutPanel _modeBar;
    private readonly RowList _list;
    private readonly RowList _recipes;
    private readonly System.Windows.Forms.Timer _clock;

    private Mode _mode = Mode.GameMode;
    private bool _busy;
    private bool _onScreen;

    // Game Mode -----------------------------------------------------------

    private GameHero? _hero;
    private OptionTiles? _tiles;
    private AppPicker? _picker;
    private GameList? _games;
    private List<ClosableApp> _apps = [];
    private List<ClosableApp> _pickerApps = [];
    private readonly Dictionary<string, Image?> _icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Guards the slow read so a second visit while one is running waits for it instead of stacking another on top.</summary>
    private bool _reading;

    /// <summary>The recipes that really are installed here. Read once; null until the first read, so a half-finished one is never mistaken for the answer.</summary>
    private HashSet<string>? _installed;

    /// <summary>Whether Game Mode is being switched on (true) or off (false) right now, so the card says what it is doing. Null the moment the job ends.</summary>
    private bool? _flipping;

    /// <summary>What the app is doing this moment, written by the running job itself.</summary>
    private string? _progress;

    /// <summary>The most games the list shows unprompted: installed recipes first, then the games added by hand, then the rest. The others wait behind one extra row.</summary>
    private const int GamesAtRest = 3;

    /// <summary>The "show the other N" from the games list, open or shut.</summary>
    private bool _showAllGames;

    // Per-game recipes ----------------------------------------------------

    private bool _recipesBuilt;
    private bool _recipesLoading;
    private string? _focusRecipe;
    private Dictionary<string, bool>? _states;

    // ---------------------------------------------------------------------

    private InfoPopup? _popup;

    internal GameModePage()
        : base(L("Game Mode", "Modo Jogo"),
               L("One click gets the PC ready for a game. Another puts everything back the way it was.",
                 "Um clique prepara o PC pro jogo. Outro devolve tudo do jeito que estava."))
    {
        _modeBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Background, Padding = new Padding(0, 8, 0, 6), WrapContents = false };
        _modeBar.Controls.Add(CreateModeButton(TabTitles[0], Mode.GameMode));
        _modeBar.Controls.Add(CreateModeButton(TabTitles[1], Mode.Recipes));

        // Right padding keeps the panel's vertical scrollbar off the cards.
        _list = new RowList { Padding = new Padding(0, 0, 20, 8) };
        _recipes = new RowList { Padding = new Padding(0, 0, 20, 8), Visible = false };

        // Docking stacks controls in reverse order of adding: the header, added last, sits on top,
        // then the mode bar, and the two lists fill whatever is left.
        Controls.Add(_list);
        Controls.Add(_recipes);
        Controls.Add(_modeBar);
        Controls.Add(Header);   // Dock order: header and mode bar on top, list filling the rest

        // Watching the clock on the "Game Mode is on for 23 min" line. Only while the page is
        // actually on screen and the switch really is on, and off the rest of the time.
        _clock = new System.Windows.Forms.Timer { Interval = 15_000 };
        _clock.Tick += (_, _) => ShowHero();

        HomeAdvisor.GameModeChanged += OnGameModeChanged;
        Resize += (_, _) => PlacePopup();
        Disposed += (_, _) =>
        {
            HomeAdvisor.GameModeChanged -= OnGameModeChanged;
            _clock.Dispose();
            foreach (var icon in _icons.Values)
                icon?.Dispose();
        };
    }

    // ---------------------------------------------------------------------
    // Layout and lifecycle
    // ---------------------------------------------------------------------

    protected override void OnEmbedded()
    {
        // The host's tab row is the navigation here, so the page does not draw its own.
        _modeBar.Visible = false;
        Header.Visible = false;
        Padding = new Padding(24, 20, 24, 20);
    }

    /// <summary>On-demand kick: the sidebar calls this whenever the page shows (and switching its own tabs does the same).</summary>
    internal override void OnActivated()
    {
        _onScreen = true;
        if (_mode == Mode.GameMode)
            ShowGameModeAsync();
        else
            ShowRecipesAsync();
    }

    internal override void OnDeactivated()
    {
        _onScreen = false;
        _clock.Stop();
        ClosePopup();
    }

    private Controls.TabButton CreateModeButton(string text, Mode mode)
    {
        var button = new Controls.TabButton(text, _mode == mode) { Tag = mode };
        button.Click += (_, _) => SwitchTo(mode);
        return button;
    }

    private bool SwitchTo(Mode mode)
    {
        if (_mode == mode)
            return true;

        // Never behind a running job or a question that is waiting for an answer.
        if (_busy || _popup is { Visible: true, Asking: true })
            return false;

        ClosePopup();
        _mode = mode;

        foreach (var button in _modeBar.Controls.OfType<Controls.TabButton>())
            button.Active = button.Tag is Mode m && m == mode;

        Subtitle.Text = mode == Mode.GameMode
            ? L("One click gets the PC ready for a game. Another puts everything back the way it was.",
                "Um clique prepara o PC pro jogo. Outro devolve tudo do jeito que estava.")
            : L("The Windows tweaks that matter for each game, switched on with one click.",
                "Os ajustes do Windows que importam pra cada jogo, ligados com um clique.");

        _list.Visible = mode == Mode.GameMode;
        _recipes.Visible = mode == Mode.Recipes;

        if (mode == Mode.GameMode)
        {
            ShowGameModeAsync();
            _list.ReplayCascade();   // the page appears again: its blocks walk in once more
        }
        else
        {
            _clock.Stop();
            var wasBuilt = _recipesBuilt;
            ShowRecipesAsync();
            if (wasBuilt)
                _recipes.ReplayCascade();
        }
        return true;
    }

    public int CurrentTab => (int)_mode;

    public bool ShowTab(int index)
    {
        _onScreen = true;
        return SwitchTo(index == 1 ? Mode.Recipes : Mode.GameMode);
    }

    private void Ui(Action action)
    {
        // Without a handle, BeginInvoke would throw. Updates that arrive before the page is shown,
        // or after it is torn down, are simply dropped.
        if (IsDisposed || !IsHandleCreated) return;
        // This is checked again inside the posted call because the page can be disposed between
        // BeginInvoke and the moment the delegate runs.
        BeginInvoke(() => { if (!IsDisposed) action(); });
    }

    // ---------------------------------------------------------------------
    // Game Mode
    // ---------------------------------------------------------------------

    private async Task ShowGameModeAsync()
    {
        BuildGameMode();
        ShowHero();
        SyncOptions();

        // The apps and the per-game recipe states both want a fresh look whenever this tab opens.
        if (_reading) return;   // already running: it will redraw when it finishes
        _reading = true;
        try
        {
            var lookForGames = _installed is null;   // filled once; see _installed
            // The app list, the recipe states and, only on the first visit, the installed-games
            // sweep are all read together on a worker thread. The results come back to the UI
            // thread when the await resumes.
            var (apps, states, installed) = await Task.Run(() => (ReadApps(), ReadRecipeStates(), lookForGames ? ReadInstalled() : null));
            // The page can be closed while the read is running. Its results are dropped rather
            // than pushed into disposed controls.
            if (IsDisposed) return;
            _apps = apps;
            _states = states;

            // Kept even as an empty set: a half-finished sweep is not looked for again.
            if (_installed is null) _installed = installed;

            ShowApps();
            ShowGames();
        }
        catch (Exception ex) { Logger.Error("GameModePage.ShowGameModeAsync", ex); }
        finally { _reading = false; }
    }

    private void BuildGameMode()
    {
        if (_hero is not null)
            return;

        var settings = SettingsService.Current.GameMode;

        _hero = new GameHero { Margin = new Padding(0, 0, 0, 20) };
        _hero.ButtonClicked += async (_, _) => await FlipAsync();

        _tiles = new OptionTiles(L("What it does while it is on", "O que ele faz enquanto está ligado"), [
            new OptionSpec(LineIcon.Bolt,
                L("Power at maximum", "Energia no máximo"),
                L("Processor and graphics card at full power.", "Processador e placa de vídeo sem economia."),
                settings.MaxPower),
            new OptionSpec(LineIcon.CloseWindow,
                L("Close heavy programs", "Fechar programas pesados"),
                AppsSentence(),
                settings.CloseApps, L("Choose", "Escolher")),
            new OptionSpec(LineIcon.Pause,
                L("Pause Windows updates", "Pausar atualizações do Windows"),
                L("Nothing downloads or installs mid-match.", "Nada baixa nem instala no meio da partida."),
                settings.PauseUpdates),
            new OptionSpec(LineIcon.Lines,
                L("Pause background services", "Pausar serviços de fundo"),
                L("File search stops using the disk.", "A busca de arquivos para de usar o disco."),
                settings.PauseBackground),
        ]) { Margin = new Padding(0, 0, 0, 20) };
        _tiles.Toggled += OnOptionToggled;
        _tiles.LinkClicked += _ => TogglePicker();

        _games = new GameList(L("Your games", "Seus jogos"), L("Add a game", "Adicionar jogo"),
            L("Switch on by itself when I open a game", "Ligar sozinho quando eu abrir um jogo"),
            settings.Auto,
            L("With this app open (minimised is fine), Game Mode knows more than 60 games by itself and switches off when the game closes. " +
              "If yours doesn't switch it on, click “Add a game” and pick its .exe. The app only reads the program's name; it never touches the game.",
              "Com este app aberto (pode ficar minimizado), o Modo Jogo reconhece mais de 60 jogos sozinho e desliga quando o jogo fecha. " +
              "Se o seu não ligar, clique em “Adicionar jogo” e escolha o .exe dele. O app só lê o nome do programa; nunca mexe no jogo.")) { ClearBelowButtons = MascotRoom };
        _games.AddClicked += (_, _) => AddGame();
        _games.AutoToggled += on =>
        {
            SettingsService.Current.GameMode.Auto = on;
            SettingsService.Save();
            GameModeService.SyncWatcher();
        };

        _list.SuspendLayout();
        _list.Controls.Add(_hero);
        _list.Controls.Add(_tiles);
        _list.Controls.Add(_games);
        _list.ResumeLayout();

        ShowGames();   // the recipes half is here already, before the first sweep answers
    }

    // ---------------------------------------------------------------------

    private void ShowHero()
    {
        if (_hero is null || _hero.IsDisposed)
            return;

        var on = HomeAdvisor.GameModeOn;
        var keepsSaying = L("When you switch it off, everything goes back the way it was.",
                            "Quando você desligar, tudo volta do jeito que estava antes.");

        if (_flipping == true)
        {
            // While it runs the words are the job at this moment (which service, which program).
            _hero.Say(false,
                L("SWITCHING ON…", "LIGANDO…"),
                L("Getting the PC ready for the game", "Deixando o PC pronto pro jogo"),
                _progress ?? keepsSaying,
                L("Switching on…", "Ligando…"),
                busy: true);
        }
        else if (_flipping == false)
        {
            _hero.Say(true,
                L("SWITCHING OFF…", "DESLIGANDO…"),
                L("Putting everything back", "Devolvendo tudo como estava"),
                L("Power, updates, services and programs go back to what they were.",
                  "Energia, atualizações, serviços e programas voltam ao que eram."),
                L("Switching off…", "Desligando…"),
                busy: true);
        }
        else if (on)
        {
            // "Since when": the clock keeps ticking while you look at it.
            var since = HomeAdvisor.GameModeSince is { } start ? Math.Max((int)(DateTime.Now - start).TotalMinutes, 0) : 0;
            var minutes = since < 1
                ? L("JUST SWITCHED ON", "LIGADO AGORA")
                : since < 60
                    ? L($"ON FOR {since} MIN", $"LIGADO HÁ {since} MIN")
                    : L($"ON FOR {since / 60} H {since % 60:00} MIN", $"LIGADO HÁ {since / 60} H {since % 60:00} MIN");

            // A switch-on that came from a game opening versus one clicked here.
            var byAuto = !HomeAdvisor.Simulated && GameModeService.Current is { ByAuto: true };

            _hero.Say(true,
                minutes,
                L("The PC is all focused on the game", "O PC está todo focado no jogo"),
                byAuto
                    ? L("I switched it on because a game opened. When the game closes, everything goes back the way it was.",
                        "Liguei sozinho porque um jogo abriu. Quando o jogo fechar, tudo volta do jeito que estava antes.")
                    : keepsSaying,
                L("Switch off and put it all back", "Desligar e devolver tudo"));
        }
        else
        {
            // Honest about what this session can change: without administrator rights only the power
            // plan and the programs switch.
            var fullSwitch = SystemInfo.IsElevated || HomeAdvisor.Simulated;
            _hero.Say(false,
                L("OFF", "DESLIGADO"),
                L("About to play? Switch it on before the game", "Vai jogar? Ligue antes de abrir o jogo"),
                fullSwitch
                    ? keepsSaying
                    : L("The app is running without administrator rights: only the power plan and the programs will change.",
                        "O app está sem administrador: só a energia e os programas vão mudar."),
                L("Switch Game Mode on", "Ligar o Modo Jogo"));
        }

        // The "X minutes" line only has something to say while the page is on screen and the
        // switch really is on; everywhere else this timer would be waking the app up for nothing.
        if (_onScreen && _mode == Mode.GameMode && on && _flipping is null)
            _clock.Start();
        else
            _clock.Stop();
    }

    private async Task FlipAsync()
    {
        // The _flipping check also blocks a second click while the first flip is still unwinding.
        // Two overlapping switch-ons or switch-offs would each save and restore their own "before"
        // state.
        if (_busy || _flipping is not null)
            return;

        var wantOn = !HomeAdvisor.GameModeOn;
        _busy = true;
        _flipping = wantOn;
        _progress = null;   // each run starts from the honest default, not the last run's last step
        ShowHero();

        // The mascot watches while the switch runs; the way out clears it.
        MascotAnimator.SetExcited(true);
        try
        {
            if (wantOn)
            {
                // The checklist is worked out here, where the apps are still open, and handed to
                // the job: running it again afterwards would find nothing left to close.
                var plan = HomeAdvisor.GameModeSteps();

                await Task.Run(() => HomeAdvisor.TurnGameModeOn(plan, (id, changed) =>
                {
                    // A line only when that action is about to start.
                    if (changed is not null)
                        return;
                    var step = plan.FirstOrDefault(step => step.Id == id);
                    if (step is null) return;
                    // The label is read on the worker thread and only the resulting string is
                    // passed to the UI thread.
                    var doing = step.Doing.Value;
                    // A progress message can still be queued after the job has ended or has turned
                    // into a switch-off. Checking _flipping stops a stale line from showing up
                    // again.
                    Ui(() => { if (_flipping != true) return; _progress = doing; ShowHero(); });
                }));
            }
            else
            {
                await Task.Run(HomeAdvisor.TurnGameModeOff);
            }
        }
        catch (Exception ex) { Logger.Error("GameModePage.FlipAsync", ex); }
        finally
        {
            // This cleanup runs even when the switch throws. Otherwise the page would stay busy
            // for good and every other action would stay blocked.
            MascotAnimator.SetExcited(false);
            _busy = false;
            _flipping = null;
            _progress = null;
        }

        // The rest touches controls, so it stops if the page was closed during the await.
        if (IsDisposed) return;
        ShowHero();
        // The flash colour follows the actual resulting state rather than the requested one, so a
        // switch that failed does not flash as a success.
        _hero?.Flash(HomeAdvisor.GameModeOn ? Theme.Success : Theme.Accent);
    }

    private void OnGameModeChanged(object? sender, EventArgs e)
        => Ui(ShowHero);

    private void OnOptionToggled(int index, bool on)
    {
        var settings = SettingsService.Current.GameMode;

        // The indexes follow the order of the OptionSpec list in BuildGameMode. Reordering the
        // tiles means reordering these cases and the SetOn calls in SyncOptions too.
        switch (index)
        {
            case 0: settings.MaxPower = on; break;
            case 1: settings.CloseApps = on; break;
            case 2: settings.PauseUpdates = on; break;
            case 3: settings.PauseBackground = on; break;
        }

        SettingsService.Save();

        // Turning "close apps" on with nothing chosen opens the picker right away.
        if (index == 1 && on && ChosenNames().Count == 0 && _picker is null)
            TogglePicker();
    }

    private void SyncOptions()
    {
        if (_tiles is null || _tiles.IsDisposed)
            return;

        var settings = SettingsService.Current.GameMode;
        // The settings can change elsewhere while the page is hidden, so the tiles are re-read
        // from them on every visit.
        _tiles.SetOn(0, settings.MaxPower);
        _tiles.SetOn(1, settings.CloseApps);
        _tiles.SetOn(2, settings.PauseUpdates);
        _tiles.SetOn(3, settings.PauseBackground);
        _tiles.SetSentence(1, AppsSentence());
        _tiles.Invalidate();

        _games?.SetAuto(settings.Auto);
        _games?.Invalidate();
    }

    // ---------------------------------------------------------------------
    // Which programs close
    // ---------------------------------------------------------------------

    /// <summary>The human names of the chosen apps.</summary>
    private List<string> ChosenNames()
        => SettingsService.Current.GameMode.AppsToClose.Select(HomeAdvisor.Pretty).ToList();

    /// <summary>The sentence under the second option: what actually closes before the match.</summary>
    private string AppsSentence()
    {
        var chosen = ChosenNames();
        if (chosen.Count == 0)
            return L("No program picked yet. Choose which ones close.",
                     "Nenhum programa escolhido ainda. Escolha quais fecham.");

        var english = HomeAdvisor.Join(chosen, "and");      // "Discord and Spotify"
        var portuguese = HomeAdvisor.Join(chosen, "e");     // "Discord e Spotify"
        var one = chosen.Count == 1;

        if (!SettingsService.Current.GameMode.ReopenApps)
            return L(english + " " + (one ? "closes and stays" : "close and stay") + " closed afterwards.",
                     portuguese + " " + (one ? "fecha e fica fechado" : "fecham e ficam fechados") + " depois.");

        return L(english + " " + (one ? "closes and opens" : "close and open") + " again afterwards.",
                 portuguese + " " + (one ? "fecha e abre" : "fecham e abrem") + " de novo depois.");
    }

    /// <summary>What is open right now and is allowed to be closed. Why an app is left alone is in <see cref="GameModeService.ClosableApps"/>, once for the whole program.</summary>
    private static List<ClosableApp> ReadApps() => [.. GameModeService.ClosableApps()];

    /// <summary>Ticks or un-ticks one app in the picker.</summary>
    private static void Choose(ClosableApp app, bool chosen) => GameModeService.SetChosen(app.ProcessName, chosen);

    private void ShowApps()
    {
        _tiles?.SetSentence(1, AppsSentence());

        if (_picker is null || _picker.IsDisposed)
            return;

        _pickerApps = [.. _apps];
        FillPicker();
        LoadIconsAsync();
    }

    // ---------------------------------------------------------------------
    // The picker ("Choose" under the list): what is open right now, with a tick each
    // ---------------------------------------------------------------------

    private void TogglePicker()
    {
        if (_picker is not null && !_picker.IsDisposed)
        {
            ClosePicker();
            return;
        }

        if (_tiles is null || _tiles.IsDisposed)
            return;

        var picker = new AppPicker(L("Which programs close?", "Quais programas fecham?"),
                                   L("I ask each one to close, like clicking its X. One that asks “save your changes?” is left open.",
                                     "Eu peço pra cada um fechar, como clicar no X. Se algum perguntar “salvar as alterações?”, ele fica aberto."),
                                   L("Open them again afterwards", "Abrir eles de novo depois"),
                                   L("When Game Mode is switched off, the programs it closed open again.",
                                     "Quando o Modo Jogo desliga, os programas que ele fechou abrem de novo."),
                                   SettingsService.Current.GameMode.ReopenApps,
                                   L("Nothing else is open right now. Open the programs you usually leave running and come back here.",
                                     "Não tem mais nada aberto agora. Abra os programas que você costuma deixar ligados e volte aqui."),
                                   L("The launcher of the game you're about to play (Steam, Epic, Riot) and OBS never show up here: closing them would close the game or the stream.",
                                     "O launcher do jogo que você vai jogar (Steam, Epic, Riot) e o OBS nunca aparecem aqui: fechar eles fecharia o jogo ou a live."),
                                   L("Done", "Pronto")) { Margin = new Padding(0, 0, 0, 20) };

        picker.ReopenToggled += on =>
        {
            SettingsService.Current.GameMode.ReopenApps = on;
            SettingsService.Save();
            _tiles?.SetSentence(1, AppsSentence());
        };

        picker.AppToggled += (index, on) =>
        {
            // The index comes from the picker's rows, which were built from _pickerApps. A refresh
            // can shrink that list while a click is still in flight.
            if (index < 0 || index >= _pickerApps.Count)
                return;

            var app = _pickerApps[index];
            Choose(app, on);
            // ClosableApp is replaced with a copy using "with", so both the picker's list and the
            // main list have to be updated. Otherwise the next FillPicker would show the old tick.
            _pickerApps[index] = app with { Chosen = on };

            // Apps are matched by process name because the two lists are separate copies and their
            // indexes can differ.
            var mainIndex = _apps.FindIndex(other => other.ProcessName == app.ProcessName);
            if (mainIndex >= 0)
                _apps[mainIndex] = _apps[mainIndex] with { Chosen = on };

            _tiles?.SetSentence(1, AppsSentence());
        };

        picker.DoneClicked += (_, _) => ClosePicker();

        _picker = picker;
        _pickerApps = [.. _apps];

        FillPicker();

        // The gap under the tiles is narrowed while the picker hangs below them. ClosePicker puts
        // it back to 20.
        _tiles.Margin = new Padding(0, 0, 0, 10);

        _list.SuspendLayout();
        _list.Controls.Add(picker);
        // This puts the picker straight after the tiles, where it reads as the tiles' "Choose"
        // link opened out.
        _list.Controls.SetChildIndex(picker, _list.Controls.GetChildIndex(_tiles) + 1);
        _list.ResumeLayout();

        _list.ScrollControlIntoView(picker);
        KeepAboveMascot(picker, picker.Height);
        picker.Flash(Theme.Accent);

        LoadIconsAsync();
    }

    /// <summary>Scrolls the list up just enough so the given bottom of a card ends above the mascot's room, never past the card's own top.</summary>
    private void KeepAboveMascot(Control card, int bottom)
    {
        if (card.Parent != _list || !_list.IsHandleCreated)
            return;

        _list.PerformLayout();   // card positions are measured on the list's real height, not the last paint's

        // AutoScrollPosition is the visible top as a nonpositive offset.
        var scroll = -_list.AutoScrollPosition.Y;
        var cardTop = card.Top + scroll;

        // Far enough that the bottom clears the mascot's room, and never past the card's own top.
        var wanted = Math.Min(cardTop + bottom - (_list.ClientSize.Height - MascotRoom),
                              cardTop - 8);
        // The list is only ever scrolled down here. A card that is already clear of the mascot
        // does not move the view back up.
        if (wanted <= scroll)
            return;

        _list.AutoScrollPosition = new Point(0, wanted);
        _list.PerformLayout();   // so the painting now is the only one after the move
    }

    private void ClosePicker()
    {
        if (_picker is null)
            return;

        var picker = _picker;
        // The field is cleared before removing the control, so that anything reacting to the
        // removal sees the picker as already gone.
        _picker = null;

        if (_tiles is not null && !_tiles.IsDisposed)
            _tiles.Margin = new Padding(0, 0, 0, 20);

        _list.Controls.Remove(picker);
        picker.Dispose();
    }

    private void FillPicker()
    {
        if (_picker is null || _picker.IsDisposed)
            return;

        _picker.SetApps([.. _pickerApps.Select(app => new PickSpec(
            app.DisplayName,
            app.Running ? L("Open right now", "Aberto agora") : L("Not open at the moment", "Não está aberto no momento"),
            app.Path is not null && _icons.TryGetValue(app.Path, out var icon) ? icon : null,
            app.Chosen))]);
    }

    private async Task LoadIconsAsync()
    {
        // Icons are keyed by path, case-insensitively. An icon that is already cached or asked for
        // twice is only read once.
        var missing = _pickerApps.Select(app => app.Path).Where(path => path is not null && !_icons.ContainsKey(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (missing.Count == 0)
            return;

        // Reading icons touches the disk, so it runs on a worker thread. The returned bitmaps are
        // owned by this page from here on.
        var read = await Task.Run(() => missing.Select(path => (path, IconOf(path!))).ToList());
        foreach (var (path, icon) in read)
        {
            // Paths with no readable icon are never cached, so they are tried again on the next
            // load.
            if (icon is null) continue;
            // A concurrent load may already have stored this path, or the page may be gone. Either
            // way the surplus bitmap is disposed here so it is not leaked.
            if (IsDisposed || _icons.ContainsKey(path)) { icon.Dispose(); continue; }
            _icons[path] = icon;
        }

        if (!IsDisposed)
            FillPicker();
    }

    /// <summary>An app's own icon, or nothing when it cannot be read.</summary>
    private static Image? IconOf(string exe)
    {
        try
        {
            // The Icon is disposed once the bitmap copy exists. An unreadable or missing .exe
            // falls through to null.
            using var icon = Icon.ExtractAssociatedIcon(exe);
            return icon?.ToBitmap();
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // The games under the switch
    // ---------------------------------------------------------------------

    private void ShowGames()
    {
        if (_games is null || _games.IsDisposed)
            return;

        // Until the first sweep answers, "no games here yet" is not an answer, it is a guess.
        var here = _installed ?? [];

        var rows = new List<GameEntry>();

        // First the recipes this PC runs, then what the user added themselves, then the rest.
        foreach (var recipe in GameRecipes.All.Where(recipe => here.Contains(recipe.Id)))
            rows.Add(RecipeEntry(recipe));

        foreach (var exe in GameModeService.AddedGames)
        {
            rows.Add(new GameEntry(NameOf(exe))
            {
                Status = L("Added by you. No recipe: Game Mode by itself takes care of it",
                           "Adicionado por você. Sem receita: o Modo Jogo sozinho cuida dele"),
                Button = new ChatButton(L("Remove", "Remover"), ChatButtonStyle.Small, () => RemoveGame(exe)),
            });
        }

        foreach (var recipe in GameRecipes.All.Where(recipe => !here.Contains(recipe.Id)))
        {
            rows.Add(RecipeEntry(recipe));
        }

        // Short at rest: the rest wait behind one line that says what is hiding.
        var hidden = rows.Count - GamesAtRest;
        if (hidden > 1)
        {
            if (!_showAllGames)
                rows.RemoveRange(GamesAtRest, hidden);
            rows.Add(new GameEntry(_showAllGames
                ? L("Show fewer", "Mostrar menos")
                : L($"Show the other {hidden} games", $"Mostrar os outros {hidden} jogos"))
            {
                Open = _showAllGames,
                WholeRow = () =>
                {
                    _showAllGames = !_showAllGames;
                    ShowGames();
                    // This scrolls so the last button of the expanded list clears the mascot.
                    if (_showAllGames && _games is { IsDisposed: false } games)
                        KeepAboveMascot(games, games.LastButtonBottom);
                },
            });
        }

        _games.SetRows(rows);
    }

    /// <summary>One recipe as it speaks in the list: how much of it is applied right now.</summary>
    private GameEntry RecipeEntry(GameRecipe recipe)
    {
        if (_states is null)
            return new GameEntry(recipe.Name) { Status = L("Checking…", "Conferindo…") };

        var total = recipe.Steps.Count;
        // A tweak missing from the states map counts as not applied.
        var applied = recipe.Steps.Count(step => _states.GetValueOrDefault(step.Tweak.Id));

        // Using ">=" means a recipe with no steps counts as fully on.
        if (applied >= total)
            return new GameEntry(recipe.Name)
            {
                Status = total == 1
                    ? L("Recipe on: 1 tweak made for it", "Receita ligada: 1 ajuste feito pra ele")
                    : L($"Recipe on: {total} tweaks made for it", $"Receita ligada: {total} ajustes feitos pra ele"),
                Button = new ChatButton(L("See recipe", "Ver receita"), ChatButtonStyle.Small, () => OpenRecipe(recipe.Id)),
            };

        return new GameEntry(recipe.Name)
        {
            Status = applied == 0
                ? L("Has a recipe ready, still off", "Tem receita pronta, ainda desligada")
                : L($"Has a recipe ready: {applied} of its {total} tweaks are already on",
                    $"Tem receita pronta: {applied} dos {total} ajustes já estão ligados"),
            Button = new ChatButton(L("Switch recipe on", "Ligar receita"), ChatButtonStyle.SmallFilled, () => AskRecipe(recipe)),
        };
    }

    /// <summary>Which of the recipes' games are installed on this PC right now.</summary>
    private static HashSet<string> ReadInstalled() => GameRecipes.OnThisPc();

    /// <summary>The name the list shows for a .exe the user added: its own, in the same shape as the recipes' names.</summary>
    private static string NameOf(string exe) => HomeAdvisor.Pretty(Path.GetFileNameWithoutExtension(exe));

    /// <summary>The .exe to add, picked in a file dialog: the user always chooses what counts as a game here.</summary>
    private void AddGame()
    {
        if (_busy)
            return;

        using var dialog = new OpenFileDialog
        {
            Title = L("Pick the game's .exe", "Escolha o .exe do jogo"),
            Filter = L("Programs (*.exe)|*.exe", "Programas (*.exe)|*.exe"),
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        if (!GameModeService.AddGame(dialog.FileName))
        {
            Tell(L("Not added", "Não adicionei"), [new PopupLine(PopupLineKind.Text,
                L("That one is already on the list (or isn't a game I can watch for).", "Esse já está na lista (ou não é um jogo que eu possa vigiar).")),]);
            return;
        }

        // A game added on purpose is the one you are about to play: show everything this time,
        // so the row is on screen instead of on the other side of the "show the other N" button.
        _showAllGames = true;
        ShowGames();
        _games?.Flash(Theme.Success);
    }

    private void RemoveGame(string exe)
    {
        if (_busy)
            return;
        GameModeService.RemoveGame(exe);
        ShowGames();
    }

    /// <summary>"See recipe" jumps to the second tab with that recipe opened and in view.</summary>
    private void OpenRecipe(string recipeId)
    {
        if (_busy)
            return;

        _focusRecipe = recipeId;

        // Embedded in the sidebar's host: switch the page's own tab there, whose selection
        // brings the Recipes tab in through OnActivated; on its own, just the internal switch.
        for (Control? parent = Parent; parent is not null; parent = parent.Parent)
            if (parent is SectionPage host)
            {
                var index = host.IndexOfPage(nameof(GameModePage));
                // If the host does not list this page, the loop stops and the page falls back to
                // its internal switch. The Recipes tab is assumed to sit right after the page's
                // own tab.
                if (index >= 0) host.SelectTab(index + 1); else break;
                return;
            }

        SwitchTo(Mode.Recipes);
    }

    // ---------------------------------------------------------------------
    // Per-game recipes
    // ---------------------------------------------------------------------

    private async Task ShowRecipesAsync()
    {
        // Overlapping visits share one load. The guard is cleared in finally, so a failure does
        // not lock the tab.
        if (_recipesLoading) return;
        _recipesLoading = true;

        try
        {
            // Placeholder skeletons fill the list only until the first build. After that the real
            // cards stay and their states are refreshed in place.
            if (!_recipesBuilt) _recipes.ShowSkeletons(3, 150);

            var states = await Task.Run(ReadRecipeStates);
            if (IsDisposed) return;
            _states = states;

            if (_recipesBuilt)
            {
                foreach (var card in _recipes.Controls.OfType<RecipeCard>())
                    card.ShowStates(states);
            }
            else
            {
                _recipesBuilt = true;

                var controls = new List<Control>
                {
                    Note(L("Each recipe only switches on tweaks from the Tweaks screen that matter for that game — never the game's files. " +
                           "What it switches on goes to the History and can be undone there.",
                           "Cada receita só liga ajustes da tela Ajustes que importam pra aquele jogo — nunca mexe nos arquivos do jogo. " +
                           "O que ela ligar vai pro Histórico e dá pra desfazer lá.")),
                };

                foreach (var recipe in GameRecipes.All)
                {
                    var card = new RecipeCard(recipe, states);
                    card.ApplyClicked += async (_, _) => await ApplyRecipeAsync(card.Recipe, card);
                    controls.Add(card);
                }

                // The skeletons are removed and disposed before the real cards go in. Clear alone
                // does not dispose controls.
                var skeletons = _recipes.Controls.Cast<Control>().ToList();
                _recipes.Controls.Clear();
                foreach (var control in skeletons)
                    control.Dispose();

                // The cascade is the quiet arrival of the content; a deep link straight to one
                // recipe keeps the direct insert so "there it is" does not arrive a second later.
                if (_focusRecipe is null)
                    _recipes.AddCascade(controls);
                else
                {
                    _recipes.SuspendLayout();
                    foreach (var control in controls)
                        _recipes.Controls.Add(control);
                    _recipes.ResumeLayout();
                }
            }

            FocusRecipe();
        }
        catch (Exception ex) { Logger.Error("GameModePage.ShowRecipesAsync", ex); }
        finally { _recipesLoading = false; }
    }

    private void FocusRecipe()
    {
        var id = _focusRecipe;
        if (id is null) return;
        // The request is consumed before the card is searched for, so a recipe id that no longer
        // exists is never retried on later visits.
        _focusRecipe = null;

        var card = _recipes.Controls.OfType<RecipeCard>().FirstOrDefault(card => card.Recipe.Id == id);
        if (card is null) return;

        _recipes.PerformLayout();
        // This turns the card's on-screen top into a content offset and leaves 8 pixels above it.
        // The result is clamped at zero for cards near the top.
        _recipes.AutoScrollPosition = new Point(0, Math.Max(card.Top - _recipes.AutoScrollPosition.Y - 8, 0));
        _recipes.PerformLayout();
        card.Flash(Theme.Accent);
    }

    /// <summary>The tweaks the recipes use, deduplicated, each with whether it is applied right now; one this Windows does not support counts as done.</summary>
    private static Dictionary<string, bool> ReadRecipeStates()
    {
        var build = SystemInfo.WindowsBuild;

        return GameRecipes.All
            .SelectMany(recipe => recipe.Steps.Select(step => step.Tweak))
            .DistinctBy(tweak => tweak.Id)
            .ToDictionary(tweak => tweak.Id, tweak => !tweak.SupportsCurrentWindows(build) || HomeAdvisor.StateOf(tweak) == true);
    }

    /// <summary>The extra sentence a tweak needs after it ("sign out and back in", "open new apps"), or nothing.</summary>
    private static string? RestartNote(TweakDefinition? tweak) => tweak switch
    {
        { RequiresRestart: true } => Localization.T("tweaks.needsRestartSuffix"),
        { RequiresExplorerRestart: true } => Localization.T("tweaks.needsExplorerSuffix"),
        _ => null,
    };

    /// <summary>The confirmation, written out: which tweaks a press of the recipe's button switch on.</summary>
    private void AskRecipe(GameRecipe recipe)
    {
        if (_busy || _states is null)
            return;

        var missing = recipe.Steps.Where(step => !_states.GetValueOrDefault(step.Tweak.Id)).ToList();

        // A recipe that is already fully on has nothing to confirm, so the button goes to its card
        // instead.
        if (missing.Count == 0)
        {
            OpenRecipe(recipe.Id);
            return;
        }

        var lines = new List<PopupLine>
        {
            new(PopupLineKind.Text, missing.Count == 1
                ? L("This is the Windows tweak I will switch on:", "Este é o ajuste do Windows que eu vou ligar:")
                : L($"These are the {missing.Count} Windows tweaks I will switch on:",
                    $"Estes são os {missing.Count} ajustes do Windows que eu vou ligar:")),
        };

        foreach (var step in missing)
            lines.Add(new PopupLine(PopupLineKind.Bullet, step.Tweak.Title.Value, RestartNote(step.Tweak)));

        var already = recipe.Steps.Count - missing.Count;
        if (already > 0)
            lines.Add(new PopupLine(PopupLineKind.Faint,
                already == 1 ? L("The other one in the recipe is already on.", "O outro da receita já está ligado.")
                             : L($"The other {already} in the recipe are already on.", $"Os outros {already} da receita já estão ligados.")));

        lines.Add(new PopupLine(PopupLineKind.Good, HomeAdvisor.MakesRestorePoint
            ? L("It can be undone later, in History. I try to make a Windows restore point first, just in case.",
                "Dá pra desfazer depois, em Histórico. Antes eu tento criar um ponto de restauração do Windows, por garantia.")
            : L("It can be undone later, in History.", "Dá pra desfazer depois, em Histórico.")));

        lines.Add(new PopupLine(PopupLineKind.Good, L("I never touch the game's files: only Windows around it.",
                                                      "Eu nunca mexo nos arquivos do jogo: só no Windows em volta.")));

        var popup = Popup();
        // The single shared popup is closed before it is refilled, so a prompt never stacks on one
        // that is still open.
        popup.Close();

        var yes = new ChatButton(L("Switch on now", "Ligar agora"), ChatButtonStyle.Filled);
        var details = new ChatButton(L("See recipe", "Ver receita"), ChatButtonStyle.Outline, () => { popup.Close(); OpenRecipe(recipe.Id); });
        var no = new ChatButton(L("Not now", "Agora não"), ChatButtonStyle.Outline, popup.Close);

        // The popup closes before the work starts, because ApplyRecipeAsync reuses the same popup
        // for its "working" message.
        yes.Click = async () => { popup.Close(); await ApplyRecipeAsync(recipe, null); };

        popup.Prepare(L("Switch on the " + recipe.Name + " recipe?", "Ligar a receita do " + recipe.Name + "?"),
                      lines, [yes, details, no], PopupWidth(560));
        SetAsking(true);
        PlacePopup(show: true);
        popup.Focus();
    }

    /// <summary>Applies only the recipe's missing pieces.</summary>
    private async Task ApplyRecipeAsync(GameRecipe recipe, RecipeCard? card)
    {
        if (_busy)
            return;

        _busy = true;
        // This disables both lists while the job runs, because SetAsking now sees _busy as true.
        SetAsking(false);

        MascotAnimator.SetExcited(true);
        Cursor = Cursors.AppStarting;

        if (card is not null)
            card.Busy = true;
        else
        {
            var working = Popup();
            working.Prepare(L("Switching on the " + recipe.Name + " recipe…", "Ligando a receita do " + recipe.Name + "…"),
                            [new PopupLine(PopupLineKind.Text, L("Just a moment.", "Só um instante."))], width: PopupWidth(380));
            PlacePopup(show: true);
        }

        TweakApplyResult? result = null;

        try
        {
            var before = _states ?? [];
            // The ids to note are taken from the states as they were before applying. If the
            // states have not been read yet, every step counts as missing.
            var wanted = recipe.Steps.Where(step => !before.GetValueOrDefault(step.Tweak.Id)).ToDictionary(step => step.Tweak.Id, _ => true);

            result = await Task.Run(() =>
            {
                if (SettingsService.Current.CreateRestorePointBeforeApplying)
                    RestorePointHelper.Create($"AldaLor — before the {recipe.Name} recipe");

                var applied = GameRecipes.Apply(recipe);

                /* Only the ids that were missing. */
                HomeAdvisor.NotePretended(wanted);

                return applied;
            });

            if (!IsDisposed)
            {
                // States are read again after applying rather than assumed, so the list and the
                // cards show what actually changed.
                _states = await Task.Run(ReadRecipeStates);

                ShowGames();
                foreach (var c in _recipes.Controls.OfType<RecipeCard>())
                    c.ShowStates(_states);

                if (card is not null && !card.IsDisposed) card.Flash(Theme.Success);
                else _games?.Flash(Theme.Success);
            }
        }
        catch (Exception ex) { Logger.Error("GameModePage.ApplyRecipeAsync", ex); }
        finally
        {
            MascotAnimator.SetExcited(false);

            // _busy must be cleared before SetAsking(false) below, or the lists would stay
            // disabled.
            _busy = false;

            if (!IsDisposed)
            {
                Cursor = Cursors.Default;
                if (card is not null && !card.IsDisposed) card.Busy = false;

                var popup = _popup;
                if (popup is { Visible: true })
                    popup.Close();

                SetAsking(false);
            }
        }

        // The report only shows once the "working" popup is closed and the lists are enabled
        // again. A failure shows no report.
        if (!IsDisposed && result is not null)
            Report(recipe, result);
    }

    private void Report(GameRecipe recipe, TweakApplyResult result)
    {
        var line = result.Applied switch
        {
            0 => L("Nothing needed changing. If something should have, the details are in the app's log.",
                   "Nada precisou mudar. Se era pra ter mudado, os detalhes estão no log do app."),
            1 => L("1 tweak switched on for " + recipe.Name + ".", "1 ajuste ligado pro " + recipe.Name + "."),
            _ => L($"{result.Applied} tweaks switched on for {recipe.Name}.", $"{result.Applied} ajustes ligados pro {recipe.Name}."),
        };

        var lines = new List<PopupLine> { new(PopupLineKind.Text, line) };

        if (result.RestartRequired)
            lines.Add(new PopupLine(PopupLineKind.Warning, Localization.T("tweaks.needsRestart")));
        if (result.ExplorerRestartRequired)
            lines.Add(new PopupLine(PopupLineKind.Warning, Localization.T("tweaks.needsExplorer")));

        if (result.Applied > 0)
        {
            lines.Add(new PopupLine(PopupLineKind.Good, L("If you don't like it, History puts everything back.", "Se não gostar, o Histórico devolve tudo como estava.")));
            lines.Add(new PopupLine(PopupLineKind.Note, L("The recipe's card also lists what to set in the game's own menu.",
                                                          "O cartão da receita também lista o que ajustar no menu do próprio jogo.")));
        }

        Tell(Localization.T("tweaks.doneTitle"), lines);
    }

    // ---------------------------------------------------------------------
    // Small helpers
    // ---------------------------------------------------------------------

    /// <summary>The list currently on screen (Game Mode or Recipes).</summary>
    private RowList ActiveList => _mode == Mode.GameMode ? _list : _recipes;

    private InfoPopup Popup()
    {
        if (_popup is not null)
            return _popup;

        _popup = new InfoPopup();
        // Every way of closing the popup makes the lists pressable again, whether that is a
        // button, Escape or a new prompt replacing it.
        _popup.Closed += (_, _) => SetAsking(false);
        Controls.Add(_popup);
        _popup.BringToFront();

        return _popup;
    }

    /// <summary>Shows a confirmation or note popup with a single close.</summary>
    private void Tell(string heading, IEnumerable<PopupLine> lines)
    {
        var popup = Popup();
        popup.Close();

        popup.Prepare(heading, lines, [new ChatButton(L("Got it", "Entendi"), ChatButtonStyle.Filled, popup.Close)], PopupWidth(460));
        SetAsking(true);
        PlacePopup(show: true);
        popup.Focus();
    }

    /// <summary>
    /// The width is capped at the wanted size and never goes below 340. For example, a list 500
    /// wide with 560 wanted gives 456.
    /// </summary>
    private int PopupWidth(int wanted) => Math.Clamp(ActiveList.Width - 44, 340, wanted);

    /// <summary>Pops the popup over the list at roughly eye level.</summary>
    private void PlacePopup(bool show = false)
    {
        if (_popup is null || (!_popup.Visible && !show))
            return;

        var list = ActiveList;
        var area = new Rectangle(list.Left, list.Top, Math.Max(list.Width - 20, 100), list.Height);

        var x = area.Left + Math.Max((area.Width - _popup.Width) / 2, 0);
        // The popup is centred vertically, minus 10, but never lower than 90 from the top and
        // never higher than 4. Tall lists keep it near eye level.
        var y = area.Top + Math.Max(Math.Min((area.Height - _popup.Height) / 2 - 10, 90), 4);
        var point = new Point(x, y);

        if (show) _popup.PopAt(point);
        else _popup.Location = point;
    }

    private void ClosePopup()
    {
        // A popup that stands for a running job is never closed by leaving the page.
        if (_popup is { Visible: true } && !_busy)
            _popup.Close();
    }

    /// <summary>While a prompt is on screen the rows behind it stop being pressable.</summary>
    private void SetAsking(bool asking)
    {
        var free = !asking && !_busy;
        _list.Enabled = free;
        _recipes.Enabled = free;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the popup unless a job is running.
        if (keyData == Keys.Escape && _popup is { Visible: true } && !_busy)
        {
            _popup.Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static Label Note(string text) => new()
    {
        Text = text,
        Font = ChatStyle.Small,
        ForeColor = Theme.TextSoft,
        AutoSize = false,
        Height = 44,
        Margin = new Padding(0, 0, 0, 10),
        Padding = new Padding(0),
        TextAlign = ContentAlignment.TopLeft,
        BackColor = Theme.Background,
        UseMnemonic = false,
    };
}
