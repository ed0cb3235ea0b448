/*
 * Lets the user pick one of four power plans from selectable cards and switch the PC off later
 * from a fifth card. OnActivated reads the PC's plans off the UI thread into _plans and preselects
 * the choice that matches the active plan. ShowPlans then redraws the dots, the status line and
 * the apply button from _plans and _selected. ApplyAsync activates, or first creates, the selected
 * plan on a worker thread, rereads the list and reports whether the plan really became active. The
 * shutdown buttons call ShutdownService, and its Changed event, marshalled to the UI thread,
 * drives ShowShutdown.
 */
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// "Power" - which power plan the PC uses, the app's own maximum plan, and switching the PC off
/// later: in an hour, or once the downloads are done.
/// </summary>
internal sealed class PowerPage : PageBase
{
    /// <summary>One plan the page offers: its words, and its GUID (none for the app's own, found by name).</summary>
    private sealed record Choice(string Key, string? Guid)
    {
        /// <summary>
        /// The app's own plan (null Guid) is matched by PowerPlanService.MaxPlanName, every other
        /// plan by GUID; null means this PC lacks the plan.
        /// </summary>
        internal PowerPlan? Find(IReadOnlyList<PowerPlan> plans) =>
            plans.FirstOrDefault(plan => Guid is null ? plan.Name == PowerPlanService.MaxPlanName : plan.Guid == Guid);
    }

    /// <summary>
    /// Array order is card order; these shared instances are what _selected and _cards compare by
    /// reference.
    /// </summary>
    private static readonly Choice[] Choices =
    [
        new("power.balanced", PowerPlanService.Balanced),
        new("power.highPerf", PowerPlanService.HighPerformance),
        new("power.ultimate", PowerPlanService.Ultimate),
        new("power.max", null),
    ];

    private readonly RowList _list;
    /// <summary>
    /// Keeps each plan card with its dot and choice, so ShowPlans can move the mark and ApplyAsync
    /// can find the card to flash.
    /// </summary>
    private readonly List<(CardPanel Card, MoonDot Dot, Choice Choice)> _cards = new();
    private readonly Label _status;
    private readonly SoftButton _applyButton;
    private readonly Label _offState;
    private readonly SoftButton _cancelOff;

    /// <summary>
    /// Empty until OnActivated's first read finishes, so until then every Find returns null.
    /// </summary>
    private IReadOnlyList<PowerPlan> _plans = [];
    private Choice? _selected;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal PowerPage() : base(Localization.T("power.title"), Localization.T("power.subtitle"))
    {
        _list = new RowList();
        _status = new Label { Text = string.Empty, ForeColor = Theme.TextMuted };

        _applyButton = Theme.CreatePrimaryButton(Localization.T("power.activate"));
        _applyButton.Width = 160;
        _applyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Stays off until ShowPlans has a selection to judge.
        _applyButton.Enabled = false;
        _applyButton.Click += async (_, _) => await ApplyAsync();

        _offState = new Label { Font = ChatStyle.Small, ForeColor = ChatStyle.Soft, AutoSize = true, Location = new Point(13, 32) };
        _cancelOff = Theme.CreateSecondaryButton(L("Cancel", "Cancelar"));

        foreach (var choice in Choices) _list.Controls.Add(CreatePlanCard(choice));
        _list.Controls.Add(CreateShutdownCard());

        var footer = CreateFooter(_status, _applyButton);

        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(Header);

        // ShutdownService's event is static, so the handler is removed on dispose, or the service
        // would keep calling into a disposed page.
        ShutdownService.Changed += OnShutdownChanged;
        Disposed += (_, _) => ShutdownService.Changed -= OnShutdownChanged;
        // Fills the state line at once, before the page is first activated.
        ShowShutdown();
    }

    internal override async void OnActivated()
    {
        // After the await the page may have been closed, hence the IsDisposed check before
        // touching controls.
        _plans = await Task.Run(PowerPlanService.List);
        if (IsDisposed) return;
        // The plan in use starts out chosen, so the button reads "In use" until another is picked.
        _selected ??= Choices.FirstOrDefault(choice => choice.Find(_plans)?.Active == true);
        ShowPlans();
        ShowShutdown();
    }

    // ---- plans ---------------------------------------------------------------

    private CardPanel CreatePlanCard(Choice choice)
    {
        var card = new CardPanel { Height = 62, ListRow = true, Hoverable = true, Cursor = Cursors.Hand };

        var name = new Label { Text = Localization.T(choice.Key), Font = ChatStyle.BodyStrong, ForeColor = Theme.Text, AutoSize = true, Location = new Point(13, 10) };
        var hint = new Label { Text = Localization.T(choice.Key + "Desc"), Font = ChatStyle.Small, ForeColor = ChatStyle.Soft, AutoSize = true, Location = new Point(13, 32) };
        var dot = new MoonDot { Anchor = AnchorStyles.Right };

        card.Controls.Add(name);
        card.Controls.Add(hint);
        card.Controls.Add(dot);
        _cards.Add((card, dot, choice));

        // The dot sits 46 px from the right edge, centred vertically, after every resize.
        card.Resize += (_, _) => dot.Location = new Point(card.Width - 46, (card.Height - dot.Height) / 2);

        // Clicking the already chosen card does nothing; each child forwards its click here
        // because a click on a label does not reach the card.
        void Select()
        {
            if (ReferenceEquals(_selected, choice)) return;
            _selected = choice;
            ShowPlans();
            card.Flash(Theme.Accent);
        }

        card.Click += (_, _) => Select();
        name.Click += (_, _) => Select();
        hint.Click += (_, _) => Select();
        dot.Click += (_, _) => Select();

        return card;
    }

    private void ShowPlans()
    {
        foreach (var (_, dot, choice) in _cards) dot.Selected = ReferenceEquals(choice, _selected);

        var active = _plans.FirstOrDefault(plan => plan.Active);
        // Maps the active plan back to one of the four choices so the status can use its
        // translated name; a plan outside them shows its own name.
        var known = active is null ? null : Choices.FirstOrDefault(choice => choice.Find(_plans) == active);
        _status.Text = active is null ? string.Empty
            : string.Format(Localization.T("power.active"), known is null ? active.Name : Localization.T(known.Key));
        _status.ForeColor = Theme.TextMuted;

        // A plan this PC doesn't have yet is made on the first use: "Create and use".
        var plan = _selected?.Find(_plans);
        // Three states: create when the PC lacks the plan, in use when it is active, activate
        // otherwise. A missing plan leaves the button enabled, since plan?.Active is then null.
        _applyButton.Text = Localization.T(plan is null ? "power.create" : plan.Active ? "power.inUse" : "power.activate");
        _applyButton.Enabled = _selected is not null && plan?.Active != true;
    }

    private async Task ApplyAsync()
    {
        // The selection is captured, so clicks on other cards during the await don't change what
        // is applied.
        if (_selected is not { } choice) return;

        _applyButton.Enabled = false;
        _applyButton.Busy = true;
        _status.Text = Localization.T("power.working");
        _status.ForeColor = Theme.TextMuted;
        Cursor = Cursors.AppStarting;

        // Every choice got a card in the constructor, so First always finds one.
        var showing = _cards.First(c => ReferenceEquals(c.Choice, choice)).Card;
        try
        {
            // Recorded before the switch: a known GUID plan is activated directly, a missing one
            // only after Restore returns true. The app's own plan always goes through
            // ActivateMaxPlan.
            var had = choice.Find(_plans) is not null;
            _plans = await Task.Run(() =>
            {
                if (choice.Guid is null) PowerPlanService.ActivateMaxPlan();
                else if (had || PowerPlanService.Restore(choice.Guid)) PowerPlanService.Activate(choice.Guid);
                // The list is reread on the same worker, so the check below sees the state after
                // the switch.
                return PowerPlanService.List();
            });
            if (IsDisposed) return;

            ShowPlans();
            // Success is judged from the reread list, not from the service calls; if Restore
            // returned false the plan is not active and the warning is shown.
            if (choice.Find(_plans)?.Active == true)
            {
                _status.Text = string.Format(Localization.T("power.applied"), Localization.T(choice.Key));
                _status.ForeColor = Theme.Success;
                showing.Flash(Theme.Success);
            }
            else
            {
                _status.Text = L("Windows didn't switch the plan.", "O Windows não trocou o plano.");
                _status.ForeColor = Theme.Warning;
                showing.Flash(Theme.Warning);
            }
        }
        finally
        {
            // Runs even if the worker throws, so the cursor and the busy look never stay stuck.
            Cursor = Cursors.Default;
            _applyButton.Busy = false;
        }
    }

    // ---- switching the PC off later ------------------------------------------

    private CardPanel CreateShutdownCard()
    {
        // Taller than a plan card, with a 14-px top margin that sets it apart from the plans
        // above.
        var card = new CardPanel { Height = 112, ListRow = true, Margin = new Padding(3, 14, 3, 3) };
        var title = new Label { Text = L("Switch the PC off later", "Desligar o PC depois"), Font = ChatStyle.BodyStrong, ForeColor = Theme.Text, AutoSize = true, Location = new Point(13, 10) };

        var inAnHour = Theme.CreateSecondaryButton(L("In an hour", "Em uma hora"));
        inAnHour.Width = 150;
        inAnHour.Click += async (_, _) =>
        {
            // Scheduled off the UI thread; only a false result is shown here, and nothing is
            // written on success.
            if (!await Task.Run(() => ShutdownService.Schedule(TimeSpan.FromHours(1), restart: false)))
                ShowShutdown(L("Windows refused the countdown. Try again?", "O Windows recusou a contagem. Tentar de novo?"));
        };

        var afterDownloads = Theme.CreateSecondaryButton(L("When the downloads finish", "Quando os downloads terminarem"));
        afterDownloads.Width = 250;
        // Unlike the other two buttons, this one calls the service directly on the UI thread.
        afterDownloads.Click += (_, _) => ShutdownService.WaitForDownloads(restart: false);

        _cancelOff.Width = 120;
        _cancelOff.Click += async (_, _) => await Task.Run(ShutdownService.Cancel);

        card.Controls.Add(title);
        card.Controls.Add(_offState);
        card.Controls.Add(inAnHour);
        card.Controls.Add(afterDownloads);
        card.Controls.Add(_cancelOff);

        // The three buttons share one row 12 px above the card's bottom, 8 px apart. With a 34-px
        // button on the 112-px card the row starts at y 66.
        card.Resize += (_, _) =>
        {
            inAnHour.Location = new Point(13, card.Height - inAnHour.Height - 12);
            afterDownloads.Location = new Point(inAnHour.Right + 8, inAnHour.Top);
            _cancelOff.Location = new Point(afterDownloads.Right + 8, inAnHour.Top);
        };
        return card;
    }

    /// <summary>
    /// BeginInvoke needs a live handle, so the event is dropped when the page has none.
    /// </summary>
    private void OnShutdownChanged(object? sender, EventArgs e)
    {
        // The download watch reports from a timer thread.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => ShowShutdown()));
    }

    /// <summary>
    /// Priority runs problem, then scheduled time, then download watch, then nothing. Cancel shows
    /// whenever a countdown or a watch is on, even while a problem is displayed.
    /// </summary>
    private void ShowShutdown(string? problem = null)
    {
        var at = ShutdownService.ScheduledFor;
        _cancelOff.Visible = at is not null || ShutdownService.WaitingForDownloads;
        _offState.ForeColor = problem is null ? ChatStyle.Soft : Theme.Warning;

        if (problem is not null)
            _offState.Text = problem;
        else if (at is { } time)
            _offState.Text = ShutdownService.WillRestart
                ? L($"The PC restarts at {time:HH:mm}.", $"O PC reinicia às {time:HH:mm}.")
                : L($"The PC switches off at {time:HH:mm}.", $"O PC desliga às {time:HH:mm}.");
        else if (ShutdownService.WaitingForDownloads)
        {
            // With no idle time recorded yet, the line reads 0:00 instead of leaving a gap.
            var quiet = ShutdownService.IdleSoFar ?? TimeSpan.Zero;
            var needed = ShutdownService.IdleNeeded;
            // m\:ss prints minutes and seconds, so 90 seconds reads 1:30; the speed is rounded to
            // whole KB/s.
            _offState.Text = L(
                $"Waiting for the downloads: {ShutdownService.DownloadKbPerSecond:0} KB/s now, quiet for {quiet:m\\:ss} of {needed:m\\:ss}.",
                $"Esperando os downloads: {ShutdownService.DownloadKbPerSecond:0} KB/s agora, parado há {quiet:m\\:ss} de {needed:m\\:ss}.");
        }
        else
            _offState.Text = L("Nothing scheduled.", "Nada programado.");
    }
}
