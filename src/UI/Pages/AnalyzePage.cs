/*
 * Builds a page with two modes that share one list and one footer. In tweaks mode, a background
 * analysis fills the list with a spec card and one switch row per recommendation; the ticked rows
 * are applied after a confirmation popup, and then the scan runs again. In health mode, a
 * background health run fills the list with a score card and one card per check, and some of those
 * cards carry a button that runs that check's fix. Results stay in fields, so ApplyMode can
 * rebuild either view when the mode bar switches. Scanning, applying and health checks go through
 * SetBusy, and while _busy is set the mode bar and OnActivated refuse to change modes.
 */
using System.Drawing;
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>The analysis tab: scans the machine, suggests settings, applies the ones you tick.  Or, as a
/// second mode, it checks the machine's health and can do the small chores for you.</summary>
internal sealed class AnalyzePage : PageBase
{
    /// <summary>
    /// Chooses the footer buttons in ApplyMode and LayoutFooter and decides what ApplyMode writes
    /// into the list.
    /// </summary>
    private enum Mode { Tweaks, Health }

    /// <summary>
    /// Holds two TabButtons, Tweaks first and Health second; OnActivated relies on Health sitting
    /// at index 1.
    /// </summary>
    private readonly FlowLayoutPanel _modeBar;
    private readonly RowList _list;
    private readonly Panel _footer;
    /// <summary>
    /// Started and stopped by SetBusy, and also by AppendDriversAsync while the driver check runs.
    /// </summary>
    private readonly ActivityBar _activity;
    /// <summary>
    /// Shared by both modes and overwritten by ApplyMode, Render, UpdateSelection, RenderHealth,
    /// AppendDriversAsync and the phase loop in SetBusy.
    /// </summary>
    private readonly Label _status;
    private readonly SoftButton _scanButton;
    private readonly SoftButton _applyButton;
    private readonly SoftButton _healthButton;

    /// <summary>
    /// Starts as Tweaks, so CreateModeButton marks the Tweaks button active when the bar is first
    /// built.
    /// </summary>
    private Mode _mode = Mode.Tweaks;
    /// <summary>
    /// Null until the first scan finishes; ApplyMode and UpdateSelection treat null as "not scanned
    /// yet" and show the intro text.
    /// </summary>
    private AnalysisResult? _result;
    /// <summary>
    /// Kept so that ApplyMode can put the card back at the top when the user returns to the tweaks
    /// view.
    /// </summary>
    private CardPanel? _specCard;
    /// <summary>
    /// Set either by CheckHealthAsync or by OnActivated from HealthCheckService.Latest.
    /// </summary>
    private HealthReport? _health;
    private bool _busy;
    /// <summary>
    /// Incremented by ScanAsync and ApplyAsync; AppendDriversAsync compares it with the value it
    /// captured and drops its result if the two differ.
    /// </summary>
    private int _scanRun;

    /// <summary>Point arrivals from another tab here, so the "check this machine" buttons somewhere
    /// else do not have to be retyped.</summary>
    internal static void ShowHealthNext() => _healthAsked = true;

    // Remember the last result, so coming back from another tab shows the same findings.
    private readonly List<SwitchRow> _rows = new();
    /// <summary>
    /// Static, so one flag is shared by every instance; ShowHealthNext sets it and OnActivated
    /// consumes it once.
    /// </summary>
    private static bool _healthAsked;

    /// <summary>
    /// WinForms lays out docked controls starting from the last one added, so the header takes the
    /// top first, then the footer the bottom, then the mode bar sits under the header, and the list
    /// gets what is left.
    /// </summary>
    internal AnalyzePage()
        : base(Localization.T("analyze.title"), Localization.T("analyze.subtitle"))
    {
        _modeBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Theme.Background,
            Padding = new Padding(0, 4, 0, 10),
            WrapContents = false,
        };

        _list = new RowList();
        RestFooterLow();

        _footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Background };
        // A thin strip docked to the top of the footer; the buttons below it are placed at y 13 by
        // LayoutFooter.
        _activity = new ActivityBar { Dock = DockStyle.Top, Height = 3 };

        // Only the position is fixed here; LayoutFooter sets the width to whatever room the
        // visible buttons leave.
        _status = new Label
        {
            Text = Localization.T("analyze.intro"),
            Font = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(2, 22),
            Height = 20,
            AutoEllipsis = true,
        };

        _applyButton = Theme.CreatePrimaryButton(Localization.T("analyze.apply"));
        _applyButton.Width = 190;
        _applyButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // Stays disabled until a scan produces at least one ticked row; UpdateSelection and
        // SetBusy enable it.
        _applyButton.Enabled = false;
        // The async lambda returns at its first await, so the work keeps running after the click;
        // _busy is what blocks a second start in the meantime.
        _applyButton.Click += async (_, _) => await ApplyAsync();

        _scanButton = Theme.CreateSecondaryButton(Localization.T("analyze.start"));
        _scanButton.Glyph = "\uE721"; // search
        _scanButton.Width = 170;
        _scanButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _scanButton.Click += async (_, _) => await ScanAsync();

        _healthButton = Theme.CreatePrimaryButton(Localization.T("health.start"));
        _healthButton.Glyph = "\uE95E"; // pulse
        _healthButton.Width = 190;
        _healthButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // Shown only by ApplyMode when the page is in health mode.
        _healthButton.Visible = false;
        _healthButton.Click += async (_, _) => await CheckHealthAsync();

        _footer.Controls.Add(_status);
        _footer.Controls.Add(_applyButton);
        _footer.Controls.Add(_scanButton);
        _footer.Controls.Add(_healthButton);
        _footer.Controls.Add(_activity);
        // Re-pins the buttons each time the footer width changes.
        _footer.Resize += (_, _) => LayoutFooter();

        Controls.Add(_list);
        Controls.Add(_modeBar);
        Controls.Add(_footer);
        Controls.Add(Header);

        BuildModeBar();
        // Sets button visibility and the intro status; no result or spec card exists yet, so the
        // tweaks list starts empty.
        ApplyMode();
    }

    /// <summary>
    /// Runs each time the tab is shown. It first picks up a saved health report, then handles a
    /// pending request from ShowHealthNext.
    /// </summary>
    internal override void OnActivated()
    {
        // Coming back to this tab picks up a recent saved health result, if there is one.
        if (_health is null && !_busy)
        {
            HealthReport? saved = HealthCheckService.Latest;
            // A report is reused only if it is under 30 minutes old. For example, one generated 29
            // minutes ago is shown, while one from 31 minutes ago is ignored and the health view
            // keeps its intro.
            if (saved is not null && DateTime.Now - saved.GeneratedAt < TimeSpan.FromMinutes(30))
            {
                _health = saved;
                _healthButton.Text = Localization.T("health.again");
                // In tweaks mode nothing is redrawn now; ApplyMode renders the stored report when
                // the user switches to health.
                if (_mode == Mode.Health)
                {
                    ApplyMode();
                }
            }
        }

        if (!_healthAsked)
        {
            return;
        }

        // The flag is cleared before the checks below, so a request that arrives while busy, or
        // while health is already showing, is dropped rather than kept for later.
        _healthAsked = false;
        if (_mode == Mode.Health || _busy)
        {
            return;
        }

        _mode = Mode.Health;
        // Index 1 is the Health button because BuildModeBar adds Tweaks first.
        TabButton[] modes = _modeBar.Controls.OfType<TabButton>().ToArray();
        for (var i = 0; i < modes.Length; i++)
        {
            modes[i].Active = i == 1;
        }

        ApplyMode();
    }

    private void BuildModeBar()
    {
        // The order of the two Adds matters, because OnActivated selects a button by its index.
        _modeBar.Controls.Clear();
        _modeBar.Controls.Add(CreateModeButton(Localization.T("analyze.tabTweaks"), Mode.Tweaks));
        _modeBar.Controls.Add(CreateModeButton(Localization.T("analyze.tabHealth"), Mode.Health));
    }

    private TabButton CreateModeButton(string text, Mode mode)
    {
        // The button starts active when it matches the current mode.
        var button = new TabButton(text, _mode == mode);
        button.Click += (_, _) =>
        {
            // Switching is refused while busy, because Render and RenderHealth write into the list
            // without checking which mode is showing.
            if (_mode == mode || _busy)
            {
                return;
            }

            _mode = mode;
            foreach (TabButton other in _modeBar.Controls.OfType<TabButton>())
            {
                other.Active = other == button;
            }

            ApplyMode();
        };
        return button;
    }

    /// <summary>
    /// Rebuilds the footer and list from the kept fields only; it never starts a scan or a health
    /// check.
    /// </summary>
    private void ApplyMode()
    {
        _scanButton.Visible = _mode == Mode.Tweaks;
        _applyButton.Visible = _mode == Mode.Tweaks;
        _healthButton.Visible = _mode == Mode.Health;
        LayoutFooter();

        _list.SuspendLayout();
        _list.Controls.Clear();

        // Re-adds the spec card followed by the existing rows, so the ticks the user set survive a
        // trip to the health view.
        if (_mode == Mode.Tweaks)
        {
            var items = new List<Control>();
            if (_specCard is not null)
            {
                items.Add(_specCard);
            }
            items.AddRange(_rows);

            _list.ResumeLayout();
            _list.AddCascade(items, 30, 12);

            // Picks one of three status texts: the intro before any scan, the all-good text when a
            // scan found nothing, and otherwise the selection count.
            if (_result is null)
            {
                _status.Text = Localization.T("analyze.intro");
                _status.ForeColor = Theme.TextMuted;
            }
            else if (_rows.Count == 0)
            {
                _status.Text = Localization.T("analyze.allGood");
                _status.ForeColor = Theme.Success;
            }
            else
            {
                UpdateSelection();
            }
        }
        else
        {
            _list.ResumeLayout();
            if (_health is null)
            {
                _status.Text = Localization.T("health.intro");
                _status.ForeColor = Theme.TextMuted;
            }
            else
            {
                // countUp is false, so the score ring jumps straight to its value instead of
                // counting up again.
                RenderHealth(_health, countUp: false);
            }
        }
    }

    private void LayoutFooter()
    {
        // The visible buttons are pinned to the right edge, with the status line on their left.
        var right = _footer.Width;
        foreach (SoftButton button in _mode == Mode.Health ? new[] { _healthButton } : new[] { _applyButton, _scanButton })
        {
            button.Location = new Point(right - button.Width, 13);
            right = button.Left - 8;
        }

        _status.Width = Math.Max(right - 12, 80);
    }

    // ---- Tweaks -------------------------------------------------------------------------------------

    private async Task ScanAsync()
    {
        // Incremented before anything else, so a driver check left over from an earlier scan sees
        // a changed count and throws its result away.
        _scanRun++;
        SetBusy(
            busy: true,
            _scanButton,
            Phases(
                ("Reading the disk…", "Lendo o disco…"),
                ("Measuring memory…", "Medindo a memória…"),
                ("Looking at the graphics card…", "Olhando a placa de vídeo…"),
                ("Checking the power plan…", "Conferindo o plano de energia…"),
                ("Reviewing privacy settings…", "Revisando a privacidade…"),
                ("Counting junk files…", "Contando arquivos inúteis…")));
        // Placeholder cards fill the list while the analysis runs; Render clears them.
        _list.ShowSkeletons(5, 62);

        try
        {
            Task<AnalysisResult> analysis = Task.Run(AnalyzerService.Analyze);
            // With animations on, the scan lasts at least 900 ms even when the analysis is faster;
            // with animations off, only the analysis is awaited. If Analyze throws, WhenAll
            // rethrows, the finally block restores the buttons, and neither Render nor the driver
            // check runs.
            await Task.WhenAll(analysis, Task.Delay(Animator.Enabled ? 900 : 0));
            // Reading Result here does not block, because WhenAll has already completed.
            _result = analysis.Result;
            Render(_result);
        }
        finally
        {
            SetBusy(busy: false, _scanButton);
            // The button switches to its "again" text even when the analysis threw.
            _scanButton.Text = Localization.T("analyze.again");
        }

        // This runs after the finally, so the buttons are enabled again while drivers are still
        // being checked. A new scan or apply at that point makes the driver check drop its result.
        await AppendDriversAsync();
    }

    /// <summary>The driver check runs after the scan, so its card is added to the already open list
    /// once it answers, instead of holding the whole scan up.</summary>
    private async Task AppendDriversAsync()
    {
        int scan = _scanRun;
        // Saved so that it can be put back if the driver check has nothing to add.
        string previous = _status.Text;
        _status.Text = Localization.T("analyze.checkingDrivers");
        _status.ForeColor = Theme.TextMuted;
        _activity.Start();

        // Runs on a worker thread; a null answer means no driver card is added.
        Recommendation? drivers = await Task.Run(AnalyzerService.ScanDrivers);
        // The page can be closed while the driver scan runs on a worker thread, so nothing below
        // may touch controls after that. A newer scan, or an apply that scans again, owns the list
        // and status.
        if (IsDisposed || scan != _scanRun)
        {
            return;
        }

        _activity.Stop();
        if (drivers is null)
        {
            // UpdateSelection may immediately replace the restored text with the selection count
            // when there are recommendations.
            _status.Text = previous;
            UpdateSelection();
            return;
        }

        SwitchRow row = CreateRow(drivers);
        // Goes first in _rows, so ApplyMode later shows it directly under the spec card.
        _rows.Insert(0, row);

        if (_mode == Mode.Tweaks)
        {
            _list.Controls.Add(row);
            // Index 1 places the row right after the spec card, which Render always adds at index
            // 0.
            _list.Controls.SetChildIndex(row, 1);
            row.Reveal(0, 12);
        }

        UpdateSelection();
    }

    /// <summary>
    /// Every row starts ticked, so right after a scan every recommendation is selected. Item
    /// carries the recommendation so that ApplyAsync can cast it back, and StateChanged keeps the
    /// count and the apply button in step with the ticks.
    /// </summary>
    private SwitchRow CreateRow(Recommendation recommendation)
    {
        var row = new SwitchRow(
            recommendation.Title.Value,
            recommendation.Reason.Value,
            initialState: true,
            badge: BadgeFor(recommendation.Impact),
            badgeColor: ColorFor(recommendation.Impact))
        {
            Item = recommendation,
        };
        row.StateChanged += (_, _) => UpdateSelection();
        return row;
    }

    private void Render(AnalysisResult result)
    {
        // The old rows are discarded and rebuilt from the new result, so any ticks the user
        // changed are lost.
        _rows.Clear();

        _specCard = CreateSpecCard(result.Profile);

        foreach (Recommendation recommendation in result.Recommendations)
        {
            _rows.Add(CreateRow(recommendation));
        }

        _list.Controls.Clear();
        // The spec card always comes first; AppendDriversAsync relies on that position.
        Control[] items = new Control[] { _specCard }.Concat(_rows).ToArray();
        _list.AddCascade(items, 55, 12);

        // For example, 4 recommendations with 12 already optimized formats the summary with 4 and
        // 12. Since every row starts ticked and the page is in tweaks mode, the UpdateSelection
        // call below then replaces this text with the selection count.
        _status.Text = result.Recommendations.Count == 0
            ? Localization.T("analyze.allGood")
            : string.Format(Localization.T("analyze.summary"), result.Recommendations.Count, result.AlreadyOptimized);
        _status.ForeColor = result.Recommendations.Count == 0 ? Theme.Success : Theme.Text;

        UpdateSelection();
    }

    private CardPanel CreateSpecCard(SystemProfile profile)
    {
        var card = new CardPanel { Height = 62, Margin = new Padding(0, 0, 0, 12) };

        // A fact is added only when it is known. An unknown disk type (null), zero RAM, an empty
        // GPU name, zero total space or zero junk is simply left out. If nothing is known, the
        // label stays empty.
        var facts = new List<string>();
        if (profile.IsSsd is bool ssd)
        {
            facts.Add(Localization.T(ssd ? "analyze.specSsd" : "analyze.specHdd"));
        }
        if (profile.RamGb > 0)
        {
            facts.Add(string.Format(Localization.T("analyze.specRam"), profile.RamGb));
        }
        if (profile.GpuName.Length > 0)
        {
            facts.Add(profile.GpuName);
        }
        if (profile.TotalGb > 0)
        {
            facts.Add(string.Format(Localization.T("analyze.specFree"), profile.FreeGb, profile.TotalGb));
        }
        if (profile.JunkBytes > 0)
        {
            facts.Add(string.Format(Localization.T("analyze.specJunk"),
                AldaLor.Core.SystemInfo.FormatBytes(profile.JunkBytes)));
        }

        var icon = new Label
        {
            Text = "\uE977", // monitor
            Font = Theme.FontIcon,
            ForeColor = Theme.Accent,
            AutoSize = true,
            Location = new Point(16, 19),
        };

        var summary = new Label
        {
            Text = string.Join("   ·   ", facts),
            Font = Theme.FontHeading,
            ForeColor = Theme.Text,
            AutoSize = false,
            Location = new Point(48, 20),
            Height = 22,
            AutoEllipsis = true,
        };

        card.Controls.Add(icon);
        card.Controls.Add(summary);
        // The summary follows the card's width, 64 narrower than the card, with a minimum of 60.
        card.Resize += (_, _) => summary.Width = Math.Max(card.Width - 64, 60);

        return card;
    }

    /// <summary>
    /// Any impact other than High or Medium is shown as low.
    /// </summary>
    private static string BadgeFor(RecommendationImpact impact) => impact switch
    {
        RecommendationImpact.High => Localization.T("analyze.impactHigh"),
        RecommendationImpact.Medium => Localization.T("analyze.impactMedium"),
        _ => Localization.T("analyze.impactLow"),
    };

    /// <summary>
    /// Any impact other than High or Medium uses the muted colour.
    /// </summary>
    private static Color ColorFor(RecommendationImpact impact) => impact switch
    {
        RecommendationImpact.High => Theme.Success,
        RecommendationImpact.Medium => Theme.Accent,
        _ => Theme.TextMuted,
    };

    /// <summary>
    /// For example, with 5 rows of which 3 are ticked and 12 settings already optimized, the status
    /// is formatted with 3 and 12 in the accent colour and apply is enabled; with no ticks it turns
    /// muted and apply is disabled.
    /// </summary>
    private void UpdateSelection()
    {
        // In health mode it returns early, so the health status line is left alone.
        if (_mode != Mode.Tweaks)
        {
            return;
        }

        int selected = _rows.Count(r => r.DesiredState);
        _applyButton.Enabled = !_busy && selected > 0;

        // Before the first scan, or when nothing was recommended, the status keeps the text
        // ApplyMode or Render set.
        if (_result is null || _result.Recommendations.Count == 0)
        {
            return;
        }

        _status.Text = string.Format(
            Localization.T("analyze.selected"),
            selected,
            _result.AlreadyOptimized);
        _status.ForeColor = selected > 0 ? Theme.Accent : Theme.TextMuted;
    }

    private async Task ApplyAsync()
    {
        // The chosen list is taken before the popup opens. The cast relies on CreateRow setting
        // Item on every row.
        List<Recommendation> chosen = _rows.Where(r => r.DesiredState).Select(r => (Recommendation)r.Item!).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var lines = new List<PopupLine>();
        // At most eight titles are listed; with 11 chosen, eight bullets are followed by a faint
        // line for the remaining 3.
        foreach (Recommendation r in chosen.Take(8))
        {
            lines.Add(new PopupLine(PopupLineKind.Bullet, r.Title.Value));
        }

        if (chosen.Count > 8)
        {
            lines.Add(new PopupLine(PopupLineKind.Faint, new Text($"…and {chosen.Count - 8} more.", $"…e mais {chosen.Count - 8}.").Value));
        }

        lines.Add(new PopupLine(PopupLineKind.Good, new Text("It can be undone later, in History.", "Dá pra desfazer depois, em Histórico.").Value));

        // The title switches between singular and plural wording on the count.
        bool confirmed = await AskAsync(
            chosen.Count == 1
                ? new Text("Apply this recommendation?", "Aplicar esta recomendação?").Value
                : new Text($"Apply these {chosen.Count} recommendations?", $"Aplicar estas {chosen.Count} recomendações?").Value,
            lines,
            new Text("Apply now", "Aplicar agora").Value,
            width: 460);

        // The page may have been closed while the popup was open.
        if (!confirmed || IsDisposed)
        {
            return;
        }

        SetBusy(busy: true, _applyButton, Phases(("Applying…", "Aplicando…")));
        // Makes a driver check still running from the last scan drop its result; the scan at the
        // end of this method runs a fresh one.
        _scanRun++;

        int total = chosen.Count;
        try
        {
            // When the setting is on, the restore point is made before any change is applied. If
            // creating it throws, the finally block restores the buttons and neither the apply nor
            // the rescan happens.
            if (SettingsService.Current.CreateRestorePointBeforeApplying)
            {
                await Task.Run(() => AldaLor.Core.RestorePointHelper.Create("AldaLor — before recommended settings"));
            }

            TweakApplyResult result = await Task.Run(() => AnalyzerService.Apply(chosen));

            // The rows that made up the chosen list are flashed, even where a tick was changed
            // while the changes were applied.
            foreach (SwitchRow row in _rows.Where(r => chosen.Contains((Recommendation)r.Item!)))
            {
                row.Flash(Theme.Success);
            }

            var doneLines = new List<PopupLine>
            {
                new(PopupLineKind.Text, string.Format(Localization.T("analyze.done"), result.Applied + result.Reverted, total)),
                new(PopupLineKind.Good, new Text("It is written in History.", "Ficou anotado no Histórico.").Value),
            };

            if (result.RestartRequired)
            {
                // Inserted at index 1, between the count line and the History line.
                doneLines.Insert(1, new PopupLine(PopupLineKind.Warning, Localization.T("tweaks.needsRestart")));
            }

            await TellAsync(Localization.T("tweaks.doneTitle"), doneLines, width: 460);

            if (result.ExplorerRestartRequired)
            {
                // Runs only after the result popup has been closed.
                TweakEngine.RestartExplorer();
            }
        }
        finally
        {
            // Busy is cleared before the rescan because ScanAsync sets it again itself.
            SetBusy(busy: false, _applyButton);
        }

        // Reached only when the apply path finished without throwing; the rescan shows the state
        // after the changes.
        await ScanAsync();
    }

    // ---- System health ------------------------------------------------------------------------------

    private async Task CheckHealthAsync()
    {
        SetBusy(
            busy: true,
            _healthButton,
            Phases(
                ("Reading today's Windows errors…", "Lendo os erros do Windows de hoje…"),
                ("Looking for crashes and blue screens…", "Procurando travamentos e telas azuis…"),
                ("Asking the disk about its health…", "Perguntando ao disco como ele está…"),
                ("Checking antivirus and firewall…", "Conferindo antivírus e firewall…"),
                ("Checking services…", "Olhando os serviços…"),
                ("Counting startup programs…", "Contando programas da inicialização…")));
        // One tall placeholder stands for the score card, and four shorter ones for check cards,
        // with offsets staggered at 0.12, 0.24, 0.36 and 0.48.
        _list.ShowSkeletons(1, 112);
        for (var i = 0; i < 4; i++)
        {
            _list.Controls.Add(new SkeletonCard(74) { Offset = (i + 1) * 0.12 });
        }

        try
        {
            // The checks run on a worker thread, and the page may be closed before they return.
            HealthReport report = await Task.Run(HealthCheckService.Run);
            _health = report;
            if (IsDisposed)
            {
                return;
            }

            // countUp is true, so the score ring animates from zero to the new score.
            RenderHealth(report, countUp: true);
        }
        finally
        {
            SetBusy(busy: false, _healthButton);
            _healthButton.Text = Localization.T("health.again");
        }
    }

    /// <summary>Writes the score card and one card per check into the list. The categories are not
    /// headed with a label, because each card already names itself.</summary>
    /// <param name="countUp">True right after a fresh scan, so opening the page does not count up to a
    /// number; the score only animates in when it was just measured.</param>
    private void RenderHealth(HealthReport report, bool countUp)
    {
        // The score card comes first, followed by one card per check in the report's order.
        _list.Controls.Clear();

        var items = new List<Control> { CreateScoreCard(report, countUp) };
        items.AddRange(report.Checks.Select(CreateCheckCard));
        _list.AddCascade(items, 60, 12);

        _status.Text = string.Format(
            Localization.T("health.checkedAt"),
            report.GeneratedAt.ToString("HH:mm"));
        _status.ForeColor = Theme.TextMuted;
    }

    private static CardPanel CreateScoreCard(HealthReport report, bool countUp)
    {
        var card = new CardPanel { Height = 112, Margin = new Padding(0, 0, 0, 12) };

        var ring = new ScoreRing { Location = new Point(16, 14) };
        if (countUp)
        {
            ring.AnimateTo(report.Score, durationMs: 1100, delayMs: 250);
        }
        else
        {
            // A 1 ms animation with no delay effectively sets the score at once.
            ring.AnimateTo(report.Score, durationMs: 1, delayMs: 0);
        }

        var verdict = new Label
        {
            Text = VerdictFor(report.Score),
            Font = Theme.FontHeading,
            ForeColor = Theme.Text,
            AutoSize = false,
            Location = new Point(116, 20),
            Height = 22,
            AutoEllipsis = true,
        };

        // The count of good checks comes from the check list, while Problems and Warnings are read
        // from the report itself.
        int good = report.Checks.Count(c => c.Status == HealthStatus.Good);
        var summary = new Label
        {
            Text = string.Format(Localization.T("health.summary"), report.Problems, report.Warnings, good),
            Font = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(116, 46),
            Height = 20,
            AutoEllipsis = true,
        };

        var history = new Label
        {
            Text = HistoryText(report),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(116, 74),
            Height = 20,
            AutoEllipsis = true,
        };

        card.Controls.Add(ring);
        card.Controls.Add(verdict);
        card.Controls.Add(summary);
        card.Controls.Add(history);
        card.Resize += (_, _) =>
        {
            // The labels start at x 116, so 134 leaves an 18 margin on the right; a card 600 wide
            // gives labels 466 wide, with a minimum of 80.
            int width = Math.Max(card.Width - 134, 80);
            verdict.Width = width;
            summary.Width = width;
            history.Width = width;
        };

        return card;
    }

    private static string HistoryText(HealthReport report)
    {
        // With zero or one entry there is no earlier score, so the no-history text is shown.
        if (report.History.Count <= 1)
        {
            return Localization.T("health.noHistory");
        }

        // Only the last seven entries are shown. A date that parses is shown as day/month followed
        // by the score; one that does not parse is shown as stored.
        IEnumerable<string> entries = report.History.TakeLast(7).Select(static entry =>
            DateTime.TryParse(entry.Date, out DateTime date) ? $"{date:dd/MM} · {entry.Score}" : $"{entry.Date} · {entry.Score}");
        return Localization.T("health.history") + "  " + string.Join("    ", entries);
    }

    private CardPanel CreateCheckCard(HealthCheck check)
    {
        var card = new CardPanel { Height = 74, Margin = new Padding(0, 0, 0, 9), Hoverable = true };
        Color accent = StatusColor(check.Status);

        var icon = new Label
        {
            Text = StatusGlyph(check.Status),
            Font = Theme.FontIcon,
            ForeColor = accent,
            AutoSize = true,
            Location = new Point(16, 25),
        };

        var title = new Label
        {
            Text = check.Title.Value,
            Font = Theme.FontHeading,
            ForeColor = Theme.Text,
            AutoSize = false,
            Location = new Point(50, 15),
            Height = 20,
            AutoEllipsis = true,
        };

        var detail = new Label
        {
            Text = check.Detail.Value,
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Location = new Point(50, 39),
            Height = 20,
            AutoEllipsis = true,
        };

        card.Controls.Add(icon);
        card.Controls.Add(title);
        card.Controls.Add(detail);

        // A card gets a fix button only when both Fix and FixLabel are set; otherwise it gets a
        // status badge. It never gets both.
        if (check.Fix is not null && check.FixLabel is not null)
        {
            var fix = Theme.CreateSecondaryButton(check.FixLabel.Value);
            // The button width is the measured label text plus 34, capped at 240.
            fix.Width = Math.Min(TextRenderer.MeasureText(check.FixLabel.Value, Theme.FontBody).Width + 34, 240);
            fix.Height = 32;
            fix.Anchor = AnchorStyles.Right;
            fix.Click += async (_, _) => await RunFixAsync(check, fix, card);
            card.Controls.Add(fix);

            card.Resize += (_, _) =>
            {
                // The button sits 16 from the right edge and is centred vertically. The text
                // starts at x 50, so fix.Left minus 62 leaves a 12 gap before the button, with a
                // minimum of 60.
                fix.Location = new Point(card.Width - fix.Width - 16, (card.Height - fix.Height) / 2);
                int textWidth = Math.Max(fix.Left - 62, 60);
                title.Width = textWidth;
                detail.Width = textWidth;
            };

            return card;
        }

        var badge = new Label
        {
            Text = StatusLabel(check.Status),
            Font = Theme.FontSmall,
            ForeColor = accent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Width = 130,
            Height = 20,
            Anchor = AnchorStyles.Right,
        };

        card.Controls.Add(badge);
        card.Resize += (_, _) =>
        {
            // For example, on a card 600 wide the 130-wide badge sits at x 454 and the title and
            // detail get 392.
            badge.Location = new Point(card.Width - badge.Width - 16, (card.Height - badge.Height) / 2);
            int textWidth = Math.Max(badge.Left - 62, 60);
            title.Width = textWidth;
            detail.Width = textWidth;
        };

        return card;
    }

    /// <summary>
    /// Does not use SetBusy, so only this button shows busy and the rest of the page stays usable
    /// while the fix runs.
    /// </summary>
    private async Task RunFixAsync(HealthCheck check, SoftButton button, CardPanel card)
    {
        if (check.Fix is null)
        {
            return;
        }

        bool confirmed = await AskAsync(
            string.Format(Localization.T("health.confirmFix"), check.FixLabel?.Value ?? string.Empty),
            new[] { new PopupLine(PopupLineKind.Text, check.Title.Value) },
            new Text("Do it now", "Fazer agora").Value,
            width: 460);
        if (!confirmed || IsDisposed)
        {
            return;
        }

        button.Busy = true;
        string? error = null;
        // The fix runs on a worker thread. Any exception is caught there, its message kept and
        // logged with the check's id, so the awaited task itself does not fault.
        await Task.Run(() =>
        {
            try
            {
                check.Fix();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Error("AnalyzePage.RunFix(" + check.Id + ")", ex);
            }
        });

        // Checked before touching the button, because the page may have closed while the fix ran.
        if (IsDisposed)
        {
            return;
        }

        button.Busy = false;
        // The card flashes green on success and red on failure.
        card.Flash(error is null ? Theme.Success : Theme.Danger);

        if (error is null)
        {
            await TellAsync(Localization.T("tweaks.doneTitle"), Localization.T("health.fixDone"));
        }
        else
        {
            await WarnAsync(new Text("It didn't work", "Não deu certo").Value, string.Format(Localization.T("health.fixFailed"), error));
        }
    }

    /// <summary>
    /// A score of 85 or more is great, 65 to 84 is ok, 45 to 64 is a warning, and below 45 is bad;
    /// for example, 70 gives the ok verdict.
    /// </summary>
    private static string VerdictFor(int score) => score >= 85
        ? Localization.T("health.verdictGreat")
        : score >= 65
            ? Localization.T("health.verdictOk")
            : score >= 45
                ? Localization.T("health.verdictWarn")
                : Localization.T("health.verdictBad");

    /// <summary>
    /// Any other status value is shown in the muted colour.
    /// </summary>
    private static Color StatusColor(HealthStatus status) => status switch
    {
        HealthStatus.Problem => Theme.Danger,
        HealthStatus.Warning => Theme.Warning,
        HealthStatus.Good => Theme.Success,
        _ => Theme.TextMuted,
    };

    /// <summary>
    /// Any other status falls back to the feedback glyph.
    /// </summary>
    private static string StatusGlyph(HealthStatus status) => status switch
    {
        HealthStatus.Problem => "\uEA39", // error badge
        HealthStatus.Warning => "\uE7BA", // warning
        HealthStatus.Good => "\uE73E",    // checkmark
        _ => "\uE9CE",                    // feedback
    };

    /// <summary>
    /// Any other status uses the unknown label.
    /// </summary>
    private static string StatusLabel(HealthStatus status) => Localization.T(status switch
    {
        HealthStatus.Problem => "health.statusProblem",
        HealthStatus.Warning => "health.statusWarning",
        HealthStatus.Good => "health.statusGood",
        _ => "health.statusUnknown",
    });

    // ---- Shared -------------------------------------------------------------------------------------

    /// <summary>Makes a row of <see cref="Text"/> phase labels.</summary>
    private static string[] Phases(params (string En, string Pt)[] phases)
        => phases.Select(p => new Text(p.En, p.Pt).Value).ToArray();

    /// <summary>Turns the activity bar and the page's busy state on or off.</summary>
    private void SetBusy(bool busy, SoftButton source, string[]? phases = null)
    {
        // Read by the mode bar, OnActivated and UpdateSelection to refuse new work while this is
        // set.
        _busy = busy;
        source.Busy = busy;

        // All three buttons are switched, hidden ones included. When work ends, apply comes back
        // only if at least one row is still ticked.
        foreach (SoftButton button in new[] { _scanButton, _applyButton, _healthButton })
        {
            button.Enabled = !busy;
        }
        _applyButton.Enabled = !busy && _rows.Any(r => r.DesiredState);
        Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        MascotAnimator.SetExcited(busy);

        if (!busy)
        {
            _activity.Stop();
            // Uses the same key as the Loop call below, so the phase texts stop cycling.
            Animator.Stop((this, "phases"));
            return;
        }

        _activity.Start();
        _status.ForeColor = Theme.TextMuted;

        // Without phases, only the activity bar runs and the status text is left as it was.
        if (phases is null || phases.Length == 0)
        {
            return;
        }

        // Cycle through the actual steps, slowly.
        int shown = -1;
        Animator.Loop((this, "phases"), this, seconds =>
        {
            // Each phase shows for 0.85 s and the sequence wraps around. With six phases, 2.0 s
            // gives phase 2 and 5.2 s gives 6 % 6 = 0, which is the first phase again.
            int phase = (int)(seconds / 0.85) % phases.Length;
            // shown keeps the label from being rewritten on every tick when the phase has not
            // changed.
            if (phase == shown)
            {
                return;
            }

            shown = phase;
            _status.Text = phases[phase];
        });
    }
}
