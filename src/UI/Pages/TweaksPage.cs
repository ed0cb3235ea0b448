using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// Tweaks — Windows settings that can be switched on or off. Each has a plain name on the row and its
/// technical name in the detail balloon.
///
/// • what the row shows is the real state read from the system, not remembered;
/// • switching a toggle is not the same as applying it: nothing touches the PC while the rows are switched, the
/// switched ones are only marked, and a popup at the end asks if they should really be applied;
/// • a risky tweak only shows here when it was enabled in Settings → "Show risky tweaks".
/// </summary>
internal sealed class TweaksPage : PageBase
{
    /// <summary>Search box width: as wide as it likes while the pills leave room,
    /// never narrower than <see cref="SearchNarrowest"/>.</summary>
    private const int SearchWidest = 220;
    private const int SearchNarrowest = 150;

    private readonly List<TweakRow>                        _rows      = new();
    private readonly RowList                               _list;
    private readonly List<TweakCategory?>                  _pillKeys  = new();
    private readonly RecommendCard                         _card;
    private readonly Panel                                 _filterBar;
    private readonly PillStrip                             _pills;
    private readonly InputBox                              _search;
    private readonly Panel                                 _footer;
    private readonly Label                                 _pendingLabel;
    private readonly Label                                 _foot;
    private readonly SoftButton                            _applyButton;
    private readonly SoftButton                            _reloadButton;

    /// <summary>Controls in the list's order: rows in catalog order and the foot closing it.</summary>
    private List<Control> _order = new();

    /// <summary>The one balloon of the page (detail, question or report).</summary>
    private InfoPopup?                   _popup;
    private OutsideInput?                _outside;
    private TweakRow?                    _closedFor;
    private long                         _closedAt;

    /// <summary>The active category (picked with the pills); null = all.</summary>
    private TweakCategory?               _activeCategory;

    /// <summary>Recommended mode (on/off): when on, the list shows only the recommended tweaks.</summary>
    private bool                         _onlyRecommended;
    private IReadOnlyList<TweakAdvice>?  _advice;
    private bool                         _busy;

    /// <summary>Text shown instead of the pending counter while applying.</summary>
    private string?                      _progress;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal TweaksPage() : base(Localization.T("tweaks.title"), Localization.T("tweaks.subtitle"))
    {
        _card = new RecommendCard();
        _card.SeeClicked += (_, _) => ToggleRecommended();
        _card.GoClicked += (_, _) => AskRecommended();

        _pills = new PillStrip();
        _pills.PillClicked += (_, index) => PickCategory(index);

        _search = new InputBox(Localization.T("tweaks.search"), "\uE721", false) { Width = SearchWidest };
        _search.Field.TextChanged += (_, _) => OnSearchChanged();

        _filterBar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Background };
        _filterBar.Controls.Add(_pills);
        _filterBar.Controls.Add(_search);
        _filterBar.Resize += (_, _) => ArrangeFilters();

        // The bottom comment scrolls with the rows; fixed at the bottom are only the counter and the buttons.

        _list = new RowList { Padding = new Padding(0, 0, 20, 8) };

        _foot = new Label
        {
            Font      = ChatStyle.Small,
            ForeColor = Theme.TextMuted,
            AutoSize  = false,
            Height    = 46,
            Margin    = new Padding(0, 10, 0, 76),
            Padding   = new Padding(0),
            TextAlign = ContentAlignment.TopLeft,
            BackColor = Theme.Background,
            UseMnemonic = false
        };

        _footer = new Panel { Dock = DockStyle.Bottom, Height = FooterHeight, BackColor = Theme.Background };

        _pendingLabel = new Label
        {
            Font      = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize  = false,
            AutoEllipsis = true,   // do not run onto the buttons, in any language
            Height    = 20,
            Location  = new Point(0, 28),
            UseMnemonic = false
        };

        _applyButton = Theme.CreatePrimaryButton(Localization.T("tweaks.apply"));
        _applyButton.Width   = 180;
        _applyButton.Enabled = false;
        _applyButton.Click  += (_, _) => AskPending();

        _reloadButton = Theme.CreateSecondaryButton(Localization.T("tweaks.reload"));
        _reloadButton.Width = 124;
        _reloadButton.Click += async (_, _) => await ReloadAsync();

        _footer.Controls.Add(_pendingLabel);
        _footer.Controls.Add(_applyButton);
        _footer.Controls.Add(_reloadButton);
        _footer.Resize += (_, _) =>
        {
            var buttonsTop = _footer.Height - _applyButton.Height;
            _applyButton.Location = new Point(_footer.Width - _applyButton.Width, buttonsTop);
            _reloadButton.Location = new Point(_applyButton.Left - _reloadButton.Width - 8, buttonsTop);
            _pendingLabel.Top   = buttonsTop + (_applyButton.Height - _pendingLabel.Height) / 2;
            // The label ends 16 px before the reload button but is never narrower than 60.
            _pendingLabel.Width = Math.Max(_reloadButton.Left - 16, 60);
        };

        // Dock order: FILL first, then the top and bottom bars: the list fills the remainder below the header.
        Controls.Add(_list);
        Controls.Add(_filterBar);
        Controls.Add(_card);
        Controls.Add(_footer);
        Controls.Add(Header);

        // The balloon points at a row: after any resize it follows.
        Resize += (_, _) => PlacePopup();

        BuildPills();
        BuildRows(firstTime: true);
        // Last may be null. Then the card shows "Looking…" until OnActivated reads the advice.
        _advice = HomeAdvisor.Last?.Tweaks;   // show what is already known, without waiting
        ShowAdvice();
    }

    protected override void OnEmbedded()
    {
        Header.Visible  = false;
        Padding         = new Padding(24, 16, 24, 12);
    }

    protected override void Dispose(bool disposing)
    {
        // The message filter is application-wide and holds this page. It must be removed, or it
        // outlives the page.
        if (disposing)
            StopWatchingOutside();
        base.Dispose(disposing);
    }

    /// <summary>Tweaks that will be shown: supported by this Windows build, and risky ones only when enabled in Settings.</summary>
    private static List<TweakDefinition> Wanted()
    {
        var build = SystemInfo.WindowsBuild;
        return TweakCatalog.All
            .Where(tweak => tweak.SupportsCurrentWindows(build))
            .Where(tweak => tweak.Risk != TweakRisk.Risky || SettingsService.Current.ShowRiskyTweaks)
            .ToList();
    }

    internal override async void OnActivated()
    {
        if (_busy)
            return;

        try
        {
            // The advice is shown first, and the slower state read follows in a second step. If
            // the user started an apply meanwhile, Sync is skipped so it doesn't fight
            // ApplyAsync's own read.
            var advice = await Task.Run(HomeAdvisor.RecommendedTweaks);
            if (IsDisposed)
                return;
            _advice = advice;
            ShowAdvice();

            // Recommended mode follows the new reading.
            if (_onlyRecommended)
                ApplyFilter();

            var states = await Task.Run(ReadStates);
            if (IsDisposed || _busy)
                return;
            // Marks are kept on activation, so switching pages doesn't lose toggles the user has
            // not applied yet.
            Sync(states, keepMarks: true);
        }
        catch (Exception exception)     // an async void that throws tears down the process: keep the trail somewhere
        {
            Logger.Error("TweaksPage.OnActivated", exception);
        }
    }

    internal override void OnDeactivated() => ClosePopup();

    /// <summary>Snapshot of the current states (run on a background thread).</summary>
    private static Dictionary<string, bool?> ReadStates()
        => TweakCatalog.All.ToDictionary(tweak => tweak.Id, HomeAdvisor.StateOf);

    /// <summary>
    /// Matches the rows with freshly read states. If the wanted set of tweaks changed, the rows are rebuilt.
    /// Otherwise each row is reset to the read state, except that with <paramref name="keepMarks"/> a row the
    /// user marked, whose state did not change and which was not just applied, keeps its mark.
    /// </summary>
    private void Sync(Dictionary<string, bool?> states, bool keepMarks, ISet<string>? applied = null)
    {
        // The rows must match Wanted() id for id and in order. A change in Settings (risky tweaks)
        // or in the Windows build changes that set, and the existing rows can't be patched, so
        // they are rebuilt.
        if (!_rows.Select(row => TweakOf(row).Id).SequenceEqual(Wanted().Select(tweak => tweak.Id)))
        {
            BuildRows(firstTime: false, states);
            return;
        }

        foreach (var row in _rows)
        {
            var id = TweakOf(row).Id;
            if (!states.TryGetValue(id, out var state))
                continue;

            // A row is "untouched" when the system still reports the state the row was built with.
            // Only then does a user's mark still mean the same change.
            var untouched = state == row.InitialState;
            // With applied given, a mark on a tweak that was just applied counts as done and is
            // dropped. A mark on any other row counts as the user's pending change.
            var marked    = row.HasChanged && (applied is null || !applied.Contains(id));
            // A mark survives only when all three hold. Otherwise the row is reset to the read
            // state. Rows that are neither changed in the system nor marked are skipped, which
            // avoids a needless Reset on every activation.
            if (!(keepMarks && untouched && marked))
            {
                if (untouched && !row.HasChanged)
                    continue;
                row.Reset(state);
            }
        }

        UpdatePendingCount();
    }

    private async Task ReloadAsync()
    {
        if (_busy)
            return;
        ClosePopup();
        _reloadButton.Enabled = false;

        try
        {
            var advice = await Task.Run(HomeAdvisor.RecommendedTweaks);
            var states = await Task.Run(ReadStates);
            if (IsDisposed)
                return;

            _advice = advice;
            // Reload drops every mark: each row returns to what the system reports.
            Sync(states, keepMarks: false);   // anything still marked is now what the PC has
            ShowAdvice();
            ApplyFilter();
            _list.ReplayCascade(0, overshoot: 22, stagger: 10);
        }
        finally
        {
            if (!IsDisposed)
                _reloadButton.Enabled = true;
        }
    }

    private static TweakDefinition TweakOf(TweakRow row) => (TweakDefinition)row.Item!;

    // ---- list ----

    private void BuildRows(bool firstTime = false, Dictionary<string, bool?>? states = null)
    {
        // The balloon may point at a row that is about to be disposed.
        ClosePopup();
        _list.SuspendLayout();
        _list.Controls.Clear();
        foreach (var row in _rows)
            row.Dispose();                 // Controls.Clear only removes from the panel; the rows are thrown away here
        _rows.Clear();

        foreach (var tweak in Wanted())
        {
            // States already read are used as they are; otherwise a pretended state, then a fresh read.
            bool? state = states is not null && states.TryGetValue(tweak.Id, out var fresh)
                ? fresh
                : HomeAdvisor.Pretends(tweak, out var pretended) ? pretended
                : firstTime
                    ? TweakEngine.GetStateAtStartup(tweak)
                    : TweakEngine.GetState(tweak);

            var row = new TweakRow(tweak.Title.Value, tweak.Description.Value, RestartNote(tweak), state,
                                   TagOf(tweak.Risk), TagText(tweak.Risk)) { Item = tweak };

            row.StateChanged += (_, _) =>
            {
                UpdatePendingCount();
                ExplainLater(row);
            };
            row.DetailRequested += (_, _) => ToggleDetail(row);

            _rows.Add(row);
            _list.Controls.Add(row);
        }

        _list.Controls.Add(_foot);
        // This is the order KeepOrder restores after filtering. The foot is always last.
        _order = [.. _rows, _foot];
        _list.ResumeLayout();

        ApplyFilter();
        UpdatePendingCount();
    }

    private static TweakTag TagOf(TweakRisk risk) => risk switch
    {
        TweakRisk.Moderate => TweakTag.Advanced,
        TweakRisk.Risky    => TweakTag.Risky,
        _                  => TweakTag.Safe
    };

    private static string TagText(TweakRisk risk) => risk switch
    {
        TweakRisk.Moderate => Localization.T("tweaks.tagAdvanced"),
        TweakRisk.Risky    => Localization.T("tweaks.tagRisky"),
        _                  => Localization.T("tweaks.tagSafe")
    };

    private static string? RestartNote(TweakDefinition? tweak)
        => tweak?.RequiresRestart == true          ? Localization.T("tweaks.needsRestartSuffix")
         : tweak?.RequiresExplorerRestart == true  ? Localization.T("tweaks.needsExplorerSuffix")
         : null;

    /// <summary>
    /// The assistant explains the toggle the user just switched, 450 ms later: if by then
    /// the page or the row is disposed, nothing appears.
    /// </summary>
    private void ExplainLater(TweakRow row)
    {
        // The (this, "explain") key is the same for every row, presumably replacing a pending
        // explanation so only the last toggle is explained.
        Animator.Delay((this, "explain"), 450, () =>
        {
            if (IsDisposed || row.IsDisposed)
                return;
            AssistantService.ExplainTweak(TweakOf(row), row.DesiredState);
        }, this);
    }

    // ---- categories (pills) ----

    private void BuildPills()
    {
        // "All" first, then the categories that have tweaks, in this order; a category without tweaks gets no pill.
        TweakCategory[] order =
        [
            TweakCategory.Performance, TweakCategory.Gaming, TweakCategory.Privacy,
            TweakCategory.Interface, TweakCategory.Network, TweakCategory.System
        ];
        var names = new List<string> { Localization.T("category.all") };
        _pillKeys.Clear();
        _pillKeys.Add(null);                                   // Index 0 = "all"
        foreach (var category in order)
        {
            if (!TweakCatalog.ForCategory(category).Any())
                continue;
            // The localization key is built from the enum name, so renaming a category changes its
            // key.
            names.Add(Localization.T($"category.{category}"));  // Category.ToString(): Performance/Gaming/Privacy/Interface/Network/System
            _pillKeys.Add(category);
        }

        _pills.SetPills(names);
        ArrangeFilters();
    }

    /// <summary>
    /// Pills from the left and the search on the right of the same bar; the pills fit into what is left
    /// after the narrowest search, and the search takes the remaining width up to its widest.
    /// </summary>
    private void ArrangeFilters()
    {
        var width = _filterBar.ClientSize.Width;
        if (width <= 0)
            return;

        // The pills get the bar width minus the narrowest search and a 12 px gap. Fit returns the
        // width they used, and the search takes what is left up to 220. Example: bar 600, pills
        // use 300 → search = clamp(600-300-16, 150, 220) = 220.
        var used = _pills.Fit(width - SearchNarrowest - 12);
        _pills.Location = Point.Empty;
        _search.Width = Math.Clamp(width - used - 16, SearchNarrowest, SearchWidest);
        _search.Location = new Point(width - _search.Width, 0);
    }

    private void PickCategory(int index)
    {
        if (index < 0 || index >= _pillKeys.Count)
            return;

        // The balloon points at a row that the new filter may hide.
        ClosePopup();    // the balloon points at a row that may be hidden by the new filter
        _activeCategory = _pillKeys[index];
        _onlyRecommended = false;
        ShowAdvice();    // picking a category leaves recommended mode
        ApplyFilter();
    }

    // ---- recommended ----
    // The recommendation is decided by HomeAdvisor.RecommendedTweaks; this page only shows and applies it.

    private void ToggleRecommended()
    {
        // Turning the mode off is always allowed. Turning it on needs at least one recommendation.
        if (_advice is not { Count: > 0 } && !_onlyRecommended)
            return;                            // nothing recommended: nothing to show

        ClosePopup();
        _onlyRecommended = !_onlyRecommended;
        _activeCategory  = null;               // one criterion at a time

        // With a query active, the card would say "recommended" while the list still shows only matches:
        // switching recommended mode on clears the query. The text box refreshes the list by itself.
        if (_onlyRecommended && _search.Value.Length > 0)
            _search.Value = string.Empty;

        ShowAdvice();
        ApplyFilter();
        _list.ReplayCascade(0, overshoot: 22, stagger: 10);
    }

    private void OnSearchChanged()
    {
        // A query of only spaces is treated like an empty one and keeps the current category and
        // mode.
        if (_search.Value.Trim().Length > 0)
        {
            _activeCategory  = null;            // search and category do not combine: typing takes over
            if (_onlyRecommended)
            {
                _onlyRecommended = false;       // same for the recommendation: a query searches everything
                ShowAdvice();
            }
        }
        ClosePopup();
        ApplyFilter();
    }

    /// <summary>
    /// Shows the rows that match the category, the recommended set and the query; rows are only hidden,
    /// never removed, and the first and last visible ones get the rounded corners.
    /// </summary>
    private void ApplyFilter()
    {
        var search = _search.Value.Trim();
        var picks  = _onlyRecommended ? (_advice ?? Array.Empty<TweakAdvice>()).Select(item => item.Tweak.Id).ToHashSet() : null;
        // IndexOf returns 0 for a null category, which is the "All" pill. In recommended mode, -1
        // leaves no pill active.
        _pills.Active = _onlyRecommended ? -1 : _pillKeys.IndexOf(_activeCategory);

        TweakRow? first = null, last = null;
        var count = 0;

        _list.SuspendLayout();
        foreach (var row in _rows)
        {
            var tweak   = TweakOf(row);
            var visible = (_activeCategory is null || tweak.Category == _activeCategory)
                          && (picks is null || picks.Contains(tweak.Id))
                          && tweak.Matches(search);
            // Only touch Visible when it changes.
            if (row.Visible != visible)
                row.Visible = visible;
            if (!visible)
                continue;

            first ??= row;
            last  =  row;
            count++;
        }

        foreach (var row in _rows)
        {
            // Rounded corners go to the first and last visible rows. Hidden rows are cleared too,
            // so no stale corner shows when they reappear.
            row.First = ReferenceEquals(row, first);
            row.Last  = ReferenceEquals(row, last);
        }

        _foot.Text = count > 0
            ? L("Every tweak has a plain name and a sentence saying what changes. Whatever you switch on here can be undone later, in History.",
                "Cada ajuste tem um nome simples e uma frase dizendo o que muda. Tudo que você ligar aqui pode ser desfeito depois, em Histórico.")
            : search.Length > 0
                ? L($"I found no tweak with “{search}”. Try another word — the search also looks at the technical names.",
                    $"Não achei nenhum ajuste com “{search}”. Tente outra palavra — a busca também olha os nomes técnicos.")
                : L("Nothing to show here.", "Nada pra mostrar aqui.");

        _list.ResumeLayout();
        // Hiding and showing rows can disturb the child order, so the catalog order with the foot
        // last is restored here.
        _list.KeepOrder(_order);
    }

    /// <summary>
    /// The card with what is recommended for this PC, from the same service the Home uses.
    /// </summary>
    private void ShowAdvice()
    {
        var title = L("Recommended for this PC", "Recomendado pra este PC");
        _card.Highlight = _onlyRecommended;

        if (_advice is null)
        {
            _card.Say(title, L("Looking at what suits this PC…", "Olhando o que combina com este PC…"), null, null);
            return;
        }

        var count = _advice.Count;
        if (count == 0)
        {
            // Everything recommended is already applied: recommended mode has nothing left to show.
            if (_onlyRecommended)
            {
                _onlyRecommended = false;
                _card.Highlight = false;
                ApplyFilter();
            }
            _card.Say(title, L("Everything I recommend for this PC is already on. The other tweaks are right below, if you want them.",
                               "Tudo o que eu recomendo pra este PC já está ligado. Os outros ajustes continuam aqui embaixo, se você quiser."), null, null);
            return;
        }

        var advice = _onlyRecommended
            ? count == 1 ? L("This is the one I recommend: the list below shows only it.",
                             "Este é o que eu recomendo: a lista aqui embaixo mostra só ele.")
                         : L($"These are the {count} I recommend: the list below shows only them.",
                             $"Estes são os {count} que eu recomendo: a lista aqui embaixo mostra só eles.")
            : count == 1 ? L("I picked 1 safe tweak that suits this PC. It can be undone later, in History.",
                             "Separei 1 ajuste seguro que combina com este PC. Dá pra desfazer depois, em Histórico.")
                         : L($"I picked {count} safe tweaks that suit this PC. They can be undone later, in History.",
                             $"Separei {count} ajustes seguros que combinam com este PC. Dá pra desfazer depois, em Histórico.");

        _card.Say(title, advice,
            _onlyRecommended ? L("See all", "Ver todos") : L("See which ones", "Ver quais são"),
            count == 1 ? L("Switch it on", "Ligar esse") : L($"Switch on the {count}", $"Ligar os {count}"));
    }

    // ---- apply (never change anything without asking first; switching is not applying)

    private void UpdatePendingCount()
    {
        var count = _rows.Count(row => row.HasChanged);

        _pendingLabel.Text      = _progress ?? count switch
        {
            0 => Localization.T("tweaks.idle"),
            1 => Localization.T("tweaks.pendingOne"),
            _ => string.Format(Localization.T("tweaks.pendingMany"), count)
        };
        // While progress text is shown, the accent colour stays even when nothing is marked.
        _pendingLabel.ForeColor = count == 0 && _progress is null ? Theme.TextMuted : Theme.Accent;
        // Apply is enabled only with at least one marked row and no apply running.
        _applyButton.Enabled    = count > 0 && !_busy;
    }

    private void SetProgress(string? text)
    {
        _progress = text;
        UpdatePendingCount();
    }

    /// <summary>
    /// The one balloon of the page, created on first use.
    /// </summary>
    private InfoPopup Popup()
    {
        if (_popup is not null)
            return _popup;

        _popup = new InfoPopup();
        _popup.Closed += (_, _) => OnPopupClosed();
        Controls.Add(_popup);
        _popup.BringToFront();
        return _popup;
    }

    private void ToggleDetail(TweakRow row)
    {
        // A click outside closes the balloon before the help button's own click arrives. Without
        // this 400 ms guard, clicking the same row's help button to close the balloon would close
        // it and then reopen it at once.
        if (_closedFor == row && Environment.TickCount - _closedAt < 400)
            return;

        // A question in progress is never replaced by a detail balloon.
        if (_popup is { Visible: true, Asking: true })
            return;

        // Clicking the same row's help button again closes its balloon.
        if (_popup is { Visible: true } && ReferenceEquals(_popup.Subject, row))
        {
            ClosePopup();
            return;
        }

        ClosePopup();

        var tweak = TweakOf(row);
        var detail = new List<PopupLine>
        {
            new(PopupLineKind.Label,  L("Technical name", "Nome técnico"), null),
            new(PopupLineKind.Strong, tweak.TechnicalTitle.Value, null),
            new(PopupLineKind.Text,   tweak.TechnicalDescription.Value, null),
            new(PopupLineKind.Rule,   "", null),
            tweak is { RequiresRestart: true }         ? new(PopupLineKind.Warning, L("It only takes effect after you restart the PC.", "Só vale depois de reiniciar o PC."), null)
                : tweak is { RequiresExplorerRestart: true } ? new(PopupLineKind.Warning, L("It only shows up after the taskbar restarts (the app offers to do it when you apply).", "Só aparece depois que a barra de tarefas reiniciar (o app oferece isso ao aplicar)."), null)
                : new(PopupLineKind.Good,    L("It takes effect right away: no restart needed.", "Vale na hora: não precisa reiniciar."), null),
            new(PopupLineKind.Good, L("It can be undone later, in History.", "Dá pra desfazer depois, em Histórico.")),
        };

        // Where the tweak acts, when known.
        var target = AssistantService.TechnicalTarget(tweak);
        if (!string.IsNullOrEmpty(target))
            detail.Add(new PopupLine(PopupLineKind.Faint,
                L("What it changes: " + target + ".", "Onde ele mexe: " + target + ".")));

        Popup().Prepare(tweak.Title.Value, detail, null, PopupWidth(400), pointsAtSubject: true, band: false, row);
        row.DetailOpen = true;
        PlacePopup(show: true);
        WatchOutside();
    }

    /// <summary>
    /// Balloon below the row's help button, clamped to the column; when there is no room above the footer, it goes up.
    /// Without a row to point at, it is centered in the list.
    /// </summary>
    private void PlacePopup(bool show = false)
    {
        // A hidden balloon is left alone on resize. Only a call with show can place one that isn't
        // visible.
        if (_popup is null || (!_popup.Visible && !show))
            return;

        // The column without the scrollbar lane.
        var bounds = new Rectangle(_list.Left, _list.Top, Math.Max(_list.Width - 20, 100), _list.Height);

        Point target;
        if (_popup.Subject is TweakRow row && !row.IsDisposed && row.Parent is not null)
        {
            var help = RectangleToClient(row.RectangleToScreen(row.HelpBounds));
            // The balloon's right edge is aligned with the help button and clamped into the
            // column. On a column narrower than the balloon, it sticks to the left edge.
            var x = Math.Clamp(help.Right - _popup.Width, bounds.Left, Math.Max(bounds.Right - _popup.Width, bounds.Left));
            var below = help.Bottom + 8;
            // The balloon goes below the help button when it fits 4 px above the footer. Otherwise
            // it is flipped above the button, and it never goes higher than 4 px from the top.
            var y = below + _popup.Height <= _footer.Top - 4 ? below : help.Top - 8 - _popup.Height;
            target = new Point(x, Math.Max(y, 4));
        }
        else
        {
            var x = bounds.Left + Math.Max((bounds.Width - _popup.Width) / 2, 0);
            // With no row, the balloon is centred in the list and nudged 10 px up, but its top is
            // kept between 4 and 60 px.
            var y = bounds.Top + Math.Max(Math.Min((bounds.Height - _popup.Height) / 2 - 10, 60), 4);
            target = new Point(x, y);
        }

        if (show)
            _popup.PopAt(target);
        else
            _popup.Location = target;
    }

    private void ClosePopup()
    {
        // A question (Asking) is never closed here. Filter changes, reloads and deactivation can
        // only close a detail balloon.
        if (_popup is { Visible: true, Asking: false })
            _popup.Close();
    }

    private void OnPopupClosed()
    {
        foreach (var row in _rows)
            row.DetailOpen = false;
        StopWatchingOutside();
        // Any close unlocks the page. SetAsking still respects _busy, so an apply in progress
        // stays locked.
        SetAsking(false);
    }

    // ---- click outside closes the detail balloon ----
    /// <summary>
    /// Watches mouse input application-wide while a detail balloon is open.
    /// </summary>
    private void WatchOutside()
    {
        if (_outside is not null)
            return;
        _outside = new OutsideInput(this);
        Application.AddMessageFilter(_outside);
    }

    private void StopWatchingOutside()
    {
        if (_outside is null)
            return;
        Application.RemoveMessageFilter(_outside);
        _outside = null;
    }

    private void OnInputElsewhere(IntPtr window)
    {
        // A question is only answered with its buttons.
        if (_popup is not { Visible: true, Asking: false })
            return;

        // Input on the balloon itself does not close it.
        if (_popup.IsHandleCreated && window == _popup.Handle)
            return;

        // Which row was closed and when are recorded, so the click that caused the close can't
        // reopen the same balloon through ToggleDetail.
        _closedFor = _popup.Subject as TweakRow;
        _closedAt  = Environment.TickCount;
        _popup.Close();
    }

    /// <summary>Escape closes the balloon, unless changes are being applied.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While applying, Escape does nothing, so the report balloon and the lock stay as they
        // are.
        if (keyData == Keys.Escape
            && _popup is { Visible: true } && !_busy)
        {
            _popup.Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>While a question is open or changes are applied: no toggles, no pills, no buttons.</summary>
    private void SetAsking(bool asking)
    {
        var locked = asking || _busy;
        _list.Enabled         = !locked;
        _pills.Enabled        = !locked;
        _card.Busy            = locked;
        _reloadButton.Enabled = !locked;
        // The Apply button is re-enabled only if some row is still marked.
        _applyButton.Enabled  = !locked && _rows.Any(row => row.HasChanged);
    }

    /// <summary>
    /// Applies exactly the recommendation shown on the card: the same tweaks in the same order as the Home.
    /// </summary>
    private void AskRecommended()
    {
        if (_busy || _advice is not { Count: > 0 } advice)
            return;

        // Every recommended tweak is switched on, in the advice's order. Rows the user marked are
        // not included.
        var changes = advice.Select(item => (item.Tweak, true)).ToList();
        Ask(changes, changes.Count == 1 ? L("Switch on 1 recommended tweak?", "Ligar 1 ajuste recomendado?")
                                        : L($"Switch on {changes.Count} recommended tweaks?", $"Ligar {changes.Count} ajustes recomendados?"),
            changes.Count == 1 ? L("Switch it on", "Ligar agora") : L("Switch them on", "Ligar agora"), labelEach: false);
    }

    /// <summary>Every switched row, across all categories.</summary>
    private void AskPending()
    {
        if (_busy)
            return;

        var changes = _rows.Where(row => row.HasChanged).Select(row => (TweakOf(row), row.DesiredState)).ToList();
        if (changes.Count == 0)
            return;

        Ask(changes, changes.Count == 1 ? L("Apply this change?", "Aplicar esta mudança?")
                                        : L($"Apply these {changes.Count} changes?", $"Aplicar estas {changes.Count} mudanças?"),
            L("Apply now", "Aplicar agora"), labelEach: true);
    }

    /// <summary>
    /// Asks before applying. <paramref name="labelEach"/> prefixes each line with "Switch on" / "Switch off",
    /// for lists that may hold both directions; recommended tweaks are always switched on.
    /// </summary>
    private void Ask(List<(TweakDefinition Tweak, bool State)> changes, string heading, string yes, bool labelEach)
    {
        var detail = new List<PopupLine>();
        // When there are up to 9 changes, all are listed. When there are 10 or more, 8 are listed
        // plus an "and N more" line. This way a lone "and 1 more" never takes the place of the one
        // row it stands for. Example: 12 changes → 8 bullets + "and 4 more".
        foreach (var (tweak, state) in changes.Take(changes.Count <= 9 ? changes.Count : 8))
        {
            var label = labelEach
                ? (state ? L("Switch on: " + tweak.Title.En, "Ligar: " + tweak.Title.Pt)
                         : L("Switch off: " + tweak.Title.En, "Desligar: " + tweak.Title.Pt))
                : tweak.Title.Value;
            detail.Add(new PopupLine(PopupLineKind.Bullet, label, RestartNote(tweak)));
        }
        if (changes.Count > 9)
            detail.Add(new PopupLine(PopupLineKind.Faint, L($"and {changes.Count - 8} more", $"e mais {changes.Count - 8}")));

        // Tweaks switched on that are not marked "Safe" get a warning before answering.
        if (changes.Count(change => change.State && change.Tweak.Risk != TweakRisk.Safe) is var unsafeCount && unsafeCount > 0)
            detail.Add(new PopupLine(PopupLineKind.Warning,
                unsafeCount == 1
                    ? L("1 of them is not marked “Safe”: read its sentence before going ahead.", "1 deles não é marcado “Seguro”: leia a frase dele antes de seguir.")
                    : L($"{unsafeCount} of them are not marked “Safe”: read their sentences before going ahead.", $"{unsafeCount} deles não são marcados “Seguro”: leia a frase de cada um antes de seguir.")));
        detail.Add(new PopupLine(PopupLineKind.Good,
            HomeAdvisor.MakesRestorePoint
                ? L("It can be undone later, in History. I try to make a Windows restore point first, just in case.", "Dá pra desfazer depois, em Histórico. Antes eu tento criar um ponto de restauração do Windows, por garantia.")
                : L("It can be undone later, in History.", "Dá pra desfazer depois, em Histórico.")));

        var popup = Popup();
        // The page has one balloon. A detail balloon that is still open is closed before the
        // question reuses it.
        popup.Close();

        ChatButton yesButton = new(yes, ChatButtonStyle.Filled, null),
                   noButton  = new(L("Not now", "Agora não"), ChatButtonStyle.Outline, popup.Close);
        yesButton.Click = async () =>
        {
            // Closing first unlocks the page through OnPopupClosed. ApplyAsync then sets _busy and
            // locks the page again for the duration.
            popup.Close();
            await ApplyAsync(changes);
        };

        popup.Prepare(heading, detail, new[] { yesButton, noButton }, PopupWidth(600),
                      pointsAtSubject: false, band: true);
        // The page is locked while the question is open. OnPopupClosed unlocks it on any close,
        // whether by "Not now", by yes, or by Escape.
        SetAsking(true);
        PlacePopup(show: true);
        popup.Focus();                  // Enter = yes; Escape = cancel
    }

    /// <summary>
    /// Width bounded by the content column, so the balloon never sticks out of the page.
    /// </summary>
    private int PopupWidth(int wanted) => Math.Clamp(_list.Width - 44, 340, wanted);

    private async Task ApplyAsync(List<(TweakDefinition Tweak, bool State)> changes)
    {
        if (_busy || changes.Count == 0)
            return;

        _busy = true;
        // This call sets _busy before SetAsking, so the controls stay locked even though no
        // question is open.
        SetAsking(false);
        Cursor = Cursors.AppStarting;
        _applyButton.Busy = true;
        MascotAnimator.SetExcited(true);

        // The change list has one entry per tweak, so ToDictionary would throw on a duplicate id.
        // Rows and advice each hold a tweak only once.
        var desired = changes.ToDictionary(change => change.Tweak.Id, change => change.State);
        TweakApplyResult? result = null;

        try
        {
            // Before touching anything, a restore point when the preference is on.
            if (SettingsService.Current.CreateRestorePointBeforeApplying)
            {
                SetProgress(Localization.T("tweaks.creatingRestorePoint"));
                await Task.Run(() => RestorePointHelper.Create("AldaLor — before applying tweaks"));
            }

            SetProgress(Localization.T("tweaks.applying"));
            result = await Task.Run(() => TweakEngine.ApplyChanges(desired));

            // The Home's pretended states are updated with what was just applied.
            HomeAdvisor.NotePretended(desired);

            if (IsDisposed)
                return;

            // The applied rows flash before the states are read again.
            foreach (var row in _rows.Where(row => desired.ContainsKey(TweakOf(row).Id)))
                row.Flash(Theme.Success);
            // The pause lets the flash be seen before Sync may reset those rows. With animations
            // off, the pause is zero.
            await Task.Delay(Animator.Enabled ? 450 : 0);

            // Read the recommendation and the states again; marks the user made meanwhile on rows that were
            // not applied are kept.
            var advice = await Task.Run(HomeAdvisor.RecommendedTweaks);
            var states = await Task.Run(ReadStates);
            if (IsDisposed)
                return;

            _advice = advice;
            // Only the applied ids lose their marks. Rows the user switched while the apply ran
            // keep theirs.
            Sync(states, keepMarks: true, applied: desired.Keys.ToHashSet());
        }
        catch (Exception exception)
        {
            Logger.Error("TweaksPage.ApplyAsync", exception);
        }
        finally
        {
            _busy = false;
            MascotAnimator.SetExcited(false);
            if (!IsDisposed)
            {
                Cursor = Cursors.Default;
                _applyButton.Busy = false;
                SetProgress(null);
                SetAsking(false);
                ShowAdvice();
                ApplyFilter();
            }
        }

        // The report is shown after finally, so the page is already unlocked. A failed apply
        // leaves result null and no report is shown.
        if (!IsDisposed && result is not null)
            Report(result);
    }

    private void Report(TweakApplyResult result)
    {
        // Four cases, decided by Applied and Reverted: none, only on, only off, or both. Example:
        // Applied 2, Reverted 1 → "2 switched on and 1 switched off."
        var heading = result.Applied == 0 && result.Reverted == 0 ? L("Nothing was changed. The details are in the app's log.", "Nada foi alterado. Os detalhes estão no log do app.")
                    : result.Applied > 0 && result.Reverted == 0 ? result.Applied == 1 ? L("1 tweak switched on.", "1 ajuste ligado.") : L($"{result.Applied} tweaks switched on.", $"{result.Applied} ajustes ligados.")
                    : result.Applied == 0 && result.Reverted > 0 ? result.Reverted == 1 ? L("1 tweak switched off.", "1 ajuste desligado.") : L($"{result.Reverted} tweaks switched off.", $"{result.Reverted} ajustes desligados.")
                    : L($"{result.Applied} switched on and {result.Reverted} switched off.", $"{result.Applied} ligado(s) e {result.Reverted} desligado(s).");

        var detail = new List<PopupLine> { new(PopupLineKind.Text, heading) };
        if (result.RestartRequired)
            detail.Add(new PopupLine(PopupLineKind.Warning, Localization.T("tweaks.needsRestart")));
        if (result.ExplorerRestartRequired)
            detail.Add(new PopupLine(PopupLineKind.Warning, Localization.T("tweaks.needsExplorer")));
        if (result.Applied + result.Reverted > 0)
            detail.Add(new PopupLine(PopupLineKind.Good, L("If you don't like it, History puts everything back.", "Se não gostar, o Histórico devolve tudo como estava.")));

        var popup = Popup();
        popup.Close();

        // When the taskbar must restart, the user chooses between now and later.
        List<ChatButton> buttons = [];
        if (result.ExplorerRestartRequired)
        {
            buttons.Add(new ChatButton(L("Restart the taskbar now", "Reiniciar a barra agora"), ChatButtonStyle.Filled, () =>
            {
                popup.Close();
                // The restart runs off the UI thread and is not awaited. The page does not wait
                // for the taskbar to come back.
                Task.Run(TweakEngine.RestartExplorer);
            }));
            buttons.Add(new ChatButton(L("Later", "Depois"), ChatButtonStyle.Outline, popup.Close));
            detail.Add(new PopupLine(PopupLineKind.Faint, L("Restarting the taskbar closes the folder windows you have open.", "Reiniciar a barra de tarefas fecha as pastas que estiverem abertas.")));
        }
        else
        {
            buttons.Add(new ChatButton(L("Got it", "Entendi"), ChatButtonStyle.Filled, popup.Close));
        }

        popup.Prepare(Localization.T("tweaks.doneTitle"), detail, buttons, PopupWidth(460),
                      pointsAtSubject: false, band: true);
        SetAsking(true);
        PlacePopup(show: true);
        popup.Focus();
    }

    /// <summary>
    /// Reports mouse-down and wheel input anywhere in the application to the page, with the window it went to.
    /// Returns false: it only observes and never swallows the input.
    /// </summary>
    private sealed class OutsideInput(TweaksPage page) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Left and right button-down messages, in both the client area and the non-client
            // area, plus the mouse wheel. Returning false lets every message continue to its
            // window, so clicking outside closes the balloon and also performs the click.
            if (m.Msg is 0xA1 or 0x201 or 0x204 or 0x20A)
                page.OnInputElsewhere(m.HWnd);
            return false;
        }
    }
}
