/*
 * Shows a gallery with one card per catalogued app, filtered by a category bar, and a mode bar
 * that swaps the gallery for a panel that removes built-in Windows apps. The constructor builds
 * every card up front. The first activation in install mode then reads icons and installed status
 * on a worker thread, fills the cards in and cascades them onto the screen. Each card's button
 * installs, updates or opens the app's homepage, depending on the tile's status. Installs run on a
 * worker, and the tile moves through Working to Installed or Failed.
 */
using System.Drawing;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// A gallery of apps and tools that can be installed, or removed, with one
/// click: one card per app, its icon, the action underneath, and tile by tile
/// the installation results in live.
/// </summary>
internal sealed class AppsPage : PageBase, ITabbedPage
{
    /// <summary>
    /// Index 0 is install mode and index 1 is removal mode, the same indices that ShowTab and
    /// CurrentTab use.
    /// </summary>
    internal static string[] TabTitles => [new Text("Apps", "Apps").Value, new Text("Remove Windows apps", "Tirar apps do Windows").Value];

    /// <summary>
    /// Kept in catalog order; LoadAsync relies on that order to pair each tile with its loaded icon
    /// and status by index.
    /// </summary>
    private readonly List<Tile> _tiles = [];
    private readonly FlowLayoutPanel _categoryBar;
    private readonly TileGrid _grid;
    /// <summary>
    /// Null means the "all" filter, so every tile is shown.
    /// </summary>
    private AppCategory? _activeCategory;
    /// <summary>
    /// Set once, so the icon and status load runs at most once per page instance.
    /// </summary>
    private bool _loaded;

    private const int TileWidth = 250;
    private const int TileHeight = 136;
    private const int IconSize = 44;

    internal AppsPage() : base(Localization.T("apps.title"), Localization.T("apps.subtitle"))
    {
        RestFooterLow();

        _categoryBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Theme.Background,
            Padding = new Padding(0, 4, 0, 10),
            WrapContents = false,
        };

        _grid = new TileGrid();

        _modeBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = Theme.Background,
            Padding = new Padding(0, 6, 0, 6),
            WrapContents = false,
        };
        _modeBar.Controls.Add(CreateModeButton(new Text("Install apps", "Instalar apps").Value, removing: false));
        _modeBar.Controls.Add(CreateModeButton(new Text("Remove Windows apps", "Tirar apps do Windows").Value, removing: true));

        // With WinForms docking, the last-added Top control takes the outermost slot, so this
        // order stacks Header, then the mode bar, then the category bar from the top down.
        Controls.Add(_grid);
        Controls.Add(_categoryBar);
        Controls.Add(_modeBar);
        Controls.Add(Header);
        BuildCategoryBar();
        BuildTiles();
    }

    // ── Install / remove mode ───────────────────────────────────────────

    private readonly FlowLayoutPanel _modeBar;
    private WindowsAppsPanel? _windowsApps;
    private bool _removing;

    private TabButton CreateModeButton(string text, bool removing)
    {
        // Tag carries the mode flag so ShowTab can re-highlight the buttons; since _removing
        // starts false, the install button begins active.
        TabButton button = new(text, active: _removing == removing) { Tag = removing };
        button.Click += (_, _) => ShowTab(removing ? 1 : 0);
        return button;
    }

    /// <summary>
    /// Hides the page's own mode buttons, so switching modes then has to go through ShowTab.
    /// </summary>
    protected override void OnEmbedded() => _modeBar.Visible = false;

    public int CurrentTab => _removing ? 1 : 0;

    /// <summary>
    /// Any index other than 1 selects install mode, and the method always returns true.
    /// Mode-dependent UI changes only when the mode actually flips, but install mode still triggers
    /// OnActivated each time; the _loaded flag keeps that cheap.
    /// </summary>
    public bool ShowTab(int index)
    {
        bool removing = index == 1;
        if (_removing != removing)
        {
            _removing = removing;
            foreach (TabButton button in _modeBar.Controls.OfType<TabButton>())
            {
                button.Active = button.Tag is bool tag && tag == removing;
            }
            Subtitle.Text = removing ? new Text("Take off the apps that came with Windows and you never use. Any of them comes back from the Microsoft Store.", "Tire os apps que vieram com o Windows e você não usa. Qualquer um volta pela Microsoft Store.").Value : Localization.T("apps.subtitle");
            ShowMode();
        }
        if (!removing)
        {
            OnActivated();
        }
        return true;
    }

    private void ShowMode()
    {
        // The removal panel is created only on the first switch to removal mode and is reused
        // afterwards.
        if (_removing && _windowsApps is null)
        {
            _windowsApps = new WindowsAppsPanel
            {
                Ask = (heading, lines, yes) => AskAsync(heading, lines, yes, null, 460),
                Tell = (heading, lines) => TellAsync(heading, lines, 460),
            };
            Controls.Add(_windowsApps);
            _windowsApps.BringToFront();
        }
        _categoryBar.Visible = !_removing;
        _grid.Visible = !_removing;
        if (_windowsApps is not null)
        {
            _windowsApps.Visible = _removing;
        }
        if (_removing)
        {
            // Called every time removal mode is shown, not only when the panel is created.
            _windowsApps!.Activate();
        }
    }

    internal override void OnActivated()
    {
        // In removal mode the load is deferred, so it runs on the first activation in install
        // mode.
        if (_loaded || _removing)
        {
            return;
        }
        _loaded = true;
        // Fire-and-forget; the load finishes on the UI thread after the worker's await.
        _ = LoadAsync();
    }

    /// <summary>
    /// Reads the catalog's icons and statuses on a worker thread, then paints
    /// them all in and walks the cards in.
    /// </summary>
    private async Task LoadAsync()
    {
        // Snapshots the entries on the UI thread so the worker never reads _tiles.
        List<AppEntry> apps = _tiles.Select(t => t.App).ToList();
        List<(Image Icon, bool Installed)> loaded = await Task.Run(() => apps
            .Select(app => (
                Icon: AppIconService.Get(app, IconSize),
                Installed: AppIconService.IsInstalled(app)))
            .ToList());

        // The page may have been disposed while the worker was running.
        if (IsDisposed)
        {
            return;
        }
        for (int i = 0; i < _tiles.Count && i < loaded.Count; i++)
        {
            var tile = _tiles[i];
            var (icon, installed) = loaded[i];
            tile.Icon.Image = icon;
            SetState(tile, installed ? TileState.Installed : TileState.NotInstalled);
        }
        // Tile i appears after 20 + 38·i ms, so the tenth tile (i = 9) shows at 362 ms.
        PlayCascade(_tiles, staggerMs: 38);
    }

    // ── Category filter ─────────────────────────────────────────────────

    private void BuildCategoryBar()
    {
        // The "all" button is always first and carries a null category.
        _categoryBar.Controls.Clear();
        _categoryBar.Controls.Add(CreateCategoryButton(Localization.T("category.all"), null));
        foreach (AppCategory category in Enum.GetValues<AppCategory>())
        {
            // Categories with no apps get no button.
            if (!AppCatalog.ForCategory(category).Any())
            {
                continue;
            }
            _categoryBar.Controls.Add(CreateCategoryButton(Localization.T($"appcat.{category}"), category));
        }
    }

    private TabButton CreateCategoryButton(string text, AppCategory? category)
    {
        TabButton button = new(text, active: _activeCategory == category);
        button.Click += (_, _) =>
        {
            // Clicking the already active category does nothing, so the cascade is not replayed.
            if (_activeCategory == category)
            {
                return;
            }
            _activeCategory = category;
            foreach (TabButton other in _categoryBar.Controls.OfType<TabButton>())
            {
                other.Active = other == button;
            }
            ApplyFilter();
        };
        return button;
    }

    private void ApplyFilter()
    {
        // With no active category, the pattern fails to match and every tile passes.
        List<Tile> visible = _tiles
            .Where(t => _activeCategory is not { } cat || t.App.Category == cat)
            .ToList();

        _grid.SuspendLayout();
        // Only tiles filtered out are hidden here, inside one suspended layout so the grid reflows
        // once; PlayCascade handles the visible ones.
        foreach (Tile tile in _tiles.Except(visible))
        {
            tile.Card.Visible = false;
        }
        _grid.ResumeLayout();
        // Resets scrolling to the top, since the filtered list may be much shorter.
        _grid.VerticalScroll.Value = 0;

        PlayCascade(visible, staggerMs: 28);
    }

    private void PlayCascade(IReadOnlyList<Tile> tiles, int staggerMs)
    {
        // With animations off, the cards simply appear at once.
        if (!Animator.Enabled)
        {
            foreach (var tile in tiles)
            {
                tile.Card.Visible = true;
            }
            return;
        }
        foreach (var tile in tiles)
        {
            tile.Card.Visible = false;
        }
        for (int i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            // With a stagger of 28, tile 0 shows at 20 ms and tile 3 at 104 ms.
            int delay = 20 + i * staggerMs;
            Animator.Delay((tile.Card, "cascade"), delay, () =>
            {
                tile.Card.Visible = true;
                tile.Card.Reveal(distance: 12);
                tile.Icon.PlayAppear(60);
            }, owner: tile.Card);
        }
    }

    private void BuildTiles()
    {
        // Suspending layout lets the grid lay out all cards once instead of after each add.
        _grid.SuspendLayout();
        _grid.Controls.Clear();
        _tiles.Clear();
        foreach (AppEntry app in AppCatalog.All)
        {
            var tile = CreateTile(app);
            _tiles.Add(tile);
            // While the entrance animations run, the cards stay hidden until
            // their turn comes
            tile.Card.Visible = !Animator.Enabled;
            _grid.Controls.Add(tile.Card);
        }
        _grid.ResumeLayout();
    }

    private Tile CreateTile(AppEntry app)
    {
        var card = new CardPanel
        {
            Width = TileWidth,
            Height = TileHeight,
            Margin = new Padding(0, 0, 10, 10),
            Hoverable = true,
        };

        // The icon spans x 18 to 62, and the text column starts at 74. Labels 160 wide end at x
        // 234, and the button (122 + 112) ends at the same edge inside the 250-wide card.
        var icon = new IconView { Size = new Size(IconSize, IconSize), Location = new Point(18, 18) };

        var name = new Label
        {
            Text = app.Name,
            Font = Theme.FontHeading,
            ForeColor = Theme.Text,
            AutoSize = false,
            Location = new Point(74, 17),
            Size = new Size(160, 22),
            AutoEllipsis = true,
        };

        var description = new Label
        {
            Text = app.Description.Value,
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(74, 41),
            Size = new Size(160, 46),
            AutoEllipsis = true,
        };

        // Starts out showing the category; SetState later swaps in the installed or failed text.
        var state = new Label
        {
            Text = Localization.T($"appcat.{app.Category}"),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(18, 98),
            Size = new Size(100, 22),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };

        SoftButton button = Theme.CreatePrimaryButton(Localization.T("apps.install"));
        button.Width = 112;
        button.Height = 32;
        button.Location = new Point(122, 93);
        button.Font = Theme.FontBody;

        card.Controls.Add(icon);
        card.Controls.Add(name);
        card.Controls.Add(description);
        card.Controls.Add(state);
        card.Controls.Add(button);

        var tile = new Tile { Card = card, App = app, Icon = icon, State = state, Button = button };
        // The closure holds this tile, so each button acts on its own card.
        button.Click += async (_, _) => await OnTileClickAsync(tile);

        // Every tile starts as not installed until LoadAsync reports the real status.
        SetState(tile, TileState.NotInstalled);
        return tile;
    }

    /// <summary>
    /// Re-enables the button and sets Busy only for Working. During Working, Primary is left as it
    /// was, so the colour doesn't flicker while busy.
    /// </summary>
    private static void SetState(Tile tile, TileState state)
    {
        tile.Status = state;
        tile.Button.Busy = state == TileState.Working;
        tile.Button.Enabled = true;
        if (state != TileState.Working)
        {
            // Only the primary call to action takes the primary colour
            tile.Button.Primary = state == TileState.NotInstalled && !tile.OpenOnly;
        }

        switch (state)
        {
            case TileState.NotInstalled:
                tile.State.Text = Localization.T($"appcat.{tile.App.Category}");
                tile.State.ForeColor = Theme.TextMuted;
                tile.Button.Text = Localization.T(tile.OpenOnly ? "apps.openPage" : "apps.install");
                break;
            case TileState.Installed:
                tile.State.Text = Localization.T("apps.onThisPc");
                tile.State.ForeColor = Theme.Success;
                // An open-only app keeps "open page", an app with a bundled exe offers reinstall,
                // and any other app offers update.
                tile.Button.Text = Localization.T(tile.OpenOnly ? "apps.openPage" : tile.App.BundledExeResource is not null ? "apps.reinstall" : "apps.update");
                break;
            case TileState.Failed:
                tile.State.Text = Localization.T("apps.failedState");
                tile.State.ForeColor = Theme.Danger;
                // A failed tile's click goes to the homepage, matching the check in
                // OnTileClickAsync.
                tile.Button.Text = Localization.T("apps.openPage");
                break;
        }
        tile.Button.Invalidate();
    }

    private async Task OnTileClickAsync(Tile tile)
    {
        var app = tile.App;
        // Ignores clicks while an install is already running on this tile.
        if (tile.Status == TileState.Working)
        {
            return;
        }
        // Open-only and failed tiles never attempt an install.
        if (tile.OpenOnly || tile.Status == TileState.Failed)
        {
            AppInstallerService.OpenHomepage(app);
            return;
        }

        // Clicking an installed tile asks for an update rather than a fresh install.
        bool update = tile.Status == TileState.Installed;
        bool bundled = app.BundledExeResource is not null;
        // Without a bundled exe or winget, the page falls back to the app's download page.
        if (!bundled && !AppInstallerService.WingetAvailable)
        {
            _ = TellAsync(new Text("Opening the download page", "Abrindo a página de download").Value, Localization.T("apps.wingetMissing"));
            AppInstallerService.OpenHomepage(app);
            return;
        }

        // SetState runs first so the texts set just below override its defaults for the Working
        // state.
        SetState(tile, TileState.Working);
        tile.Button.Text = Localization.T(update && !bundled ? "apps.updating" : "apps.installing");
        tile.State.Text = Localization.T("apps.checking");
        tile.State.ForeColor = Theme.TextMuted;

        // The bundled path returns a bool, mapped to Installed or Failed here; the other path
        // returns the outcome directly, which can also be UpToDate.
        InstallOutcome outcome = bundled
            ? (await Task.Run(() => AppInstallerService.InstallBundled(app)) ? InstallOutcome.Installed : InstallOutcome.Failed)
            : await Task.Run(() => AppInstallerService.InstallOrUpdate(app, update));
        if (IsDisposed)
        {
            return;
        }

        if (outcome == InstallOutcome.Failed)
        {
            SetState(tile, TileState.Failed);
            tile.Card.Flash(Theme.Danger);
            return;
        }

        SetState(tile, TileState.Installed);
        // Up to date keeps the Installed state and only changes the label.
        if (outcome == InstallOutcome.UpToDate)
        {
            tile.State.Text = Localization.T("apps.upToDate");
        }
        tile.Card.Flash(Theme.Success);

        // Updates keep their existing icon, so only fresh installs refresh it.
        if (update)
        {
            return;
        }
        // A fresh install - pick up the real icon once the app has been installed
        Image icon = await Task.Run(() =>
        {
            // Refresh runs before Get so the lookup can see the app that was just installed.
            AppIconService.Refresh();
            return AppIconService.Get(app, IconSize);
        });
        if (!IsDisposed)
        {
            tile.Icon.Image = icon;
        }
    }

    /// <summary>A tile's live state.</summary>
    private enum TileState
    {
        NotInstalled,
        Installed,
        Working,
        Failed,
    }

    /// <summary>One cataloged app on the page, with its card's controls at hand.</summary>
    private sealed class Tile
    {
        internal required CardPanel Card { get; init; }
        internal required AppEntry App { get; init; }
        internal required IconView Icon { get; init; }
        internal required Label State { get; init; }
        internal required SoftButton Button { get; init; }
        /// <summary>
        /// Defaults to NotInstalled, the enum's first value.
        /// </summary>
        internal TileState Status { get; set; }
        /// <summary>
        /// An app with neither a winget id nor a bundled exe can only have its homepage opened.
        /// </summary>
        internal bool OpenOnly => string.IsNullOrEmpty(App.WingetId) && App.BundledExeResource is null;
    }
}
