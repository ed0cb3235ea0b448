/*
 * Shows a page with two modes: driver updates found by a scan, and a fixed catalog of runtimes. A
 * scan runs the driver service on the thread pool and turns each update into a checked switch row.
 * Those rows are cached in _driverRows, so switching back to drivers shows them again without
 * another scan. In driver mode, Install sends the ids of checked rows and then rescans. In runtime
 * mode, it installs every catalog entry one after another. SetBusy and UpdateSelection read the
 * shared _busy, _mode and row states to decide which buttons are enabled, and mode tabs ignore
 * clicks while busy.
 */
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

internal sealed class DriversPage : PageBase
{
    private enum Mode { Drivers, Runtimes }

    private readonly FlowLayoutPanel _modeBar;
    private readonly RowList _list;
    private readonly Label _status;
    private readonly ActivityBar _activity;
    private readonly SoftButton _scanButton;
    private readonly SoftButton _installButton;
    /// <summary>
    /// Rows from the most recent scan; cleared when a scan starts and kept across mode switches so
    /// ApplyMode can re-show them.
    /// </summary>
    private readonly List<SwitchRow> _driverRows = [];

    private Mode _mode = Mode.Drivers;
    /// <summary>
    /// Set only through SetBusy; while true, mode tabs ignore clicks and both footer buttons stay
    /// disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true after the first scan finishes, even a failed one, so the driver view shows a
    /// found count instead of the intro text.
    /// </summary>
    private bool _scanned;

    internal DriversPage() : base(Localization.T("drivers.title"), Localization.T("drivers.subtitle"))
    {
        RestFooterLow();

        var notice = new CardPanel { Dock = DockStyle.Top, Height = 42, Margin = new Padding(0) };
        notice.Controls.Add(new Label
        {
            Text = "  " + Localization.T("drivers.excludeNote"),
            Font = Theme.FontSmall,
            ForeColor = Theme.Warning,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0),
            AutoEllipsis = true,
        });

        _modeBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 48, BackColor = Theme.Background,
            Padding = new Padding(0, 8, 0, 6), WrapContents = false,
        };
        _list = new RowList();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Background };
        _activity = new ActivityBar { Dock = DockStyle.Top, Height = 3 };
        _status = new Label
        {
            Text = Localization.T("drivers.intro"), Font = Theme.FontBody, ForeColor = Theme.TextMuted,
            AutoSize = false, Location = new Point(2, 22), Height = 20, AutoEllipsis = true,
        };
        _installButton = Theme.CreatePrimaryButton(Localization.T("drivers.install"));
        _installButton.Width = 190;
        _installButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _installButton.Enabled = false;
        _installButton.Click += async (_, _) => await InstallDriversAsync();
        _scanButton = Theme.CreateSecondaryButton(Localization.T("drivers.scan"));
        _scanButton.Glyph = "\ue895";
        _scanButton.Width = 180;
        _scanButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _scanButton.Click += async (_, _) => await ScanAsync();
        footer.Controls.Add(_status);
        footer.Controls.Add(_installButton);
        footer.Controls.Add(_scanButton);
        footer.Controls.Add(_activity);

        // The footer is a plain panel, so its children are placed by hand on each resize. For a
        // 900 px footer, the install button sits at x 710, the scan button at 522 and the status
        // label gets 510 px. The label width never drops below 80.
        footer.Resize += (_, _) =>
        {
            _installButton.Location = new Point(footer.Width - _installButton.Width, 13);
            _scanButton.Location = new Point(_installButton.Left - _scanButton.Width - 8, 13);
            _status.Width = Math.Max(_scanButton.Left - 12, 80);
        };

        // WinForms lays out docked controls from the last added to the first, so Header is placed
        // topmost, followed by the footer, notice and mode bar, and the list, added first, is laid
        // out last.
        Controls.Add(_list);
        Controls.Add(_modeBar);
        Controls.Add(notice);
        Controls.Add(footer);
        Controls.Add(Header);

        BuildModeBar();
        // Sets the button captions, list contents and status for the starting driver mode.
        ApplyMode();
    }

    private void BuildModeBar()
    {
        _modeBar.Controls.Clear();
        _modeBar.Controls.Add(CreateModeButton(Localization.T("drivers.tabDrivers"), Mode.Drivers));
        _modeBar.Controls.Add(CreateModeButton(Localization.T("drivers.tabRuntimes"), Mode.Runtimes));
    }

    private TabButton CreateModeButton(string text, Mode mode)
    {
        // The tab starts active only if it matches the current mode.
        var button = new TabButton(text, _mode == mode);
        button.Click += (_, _) =>
        {
            // Clicking the current tab does nothing. Switching is also blocked while a scan or
            // install is running.
            if (_mode == mode || _busy)
            {
                return;
            }
            _mode = mode;
            foreach (var tab in _modeBar.Controls.OfType<TabButton>())
            {
                // Exactly one tab, the clicked one, is marked active.
                tab.Active = ReferenceEquals(tab, button);
            }
            ApplyMode();
        };
        return button;
    }

    private void ApplyMode()
    {
        // Runtimes have no scan, and the install button's caption changes to the install-all
        // wording.
        _scanButton.Visible = _mode == Mode.Drivers;
        _installButton.Text = Localization.T(_mode == Mode.Drivers ? "drivers.install" : "drivers.installAll");

        if (_mode == Mode.Runtimes)
        {
            // Runtime cards are rebuilt on every switch into this mode, which resets any per-card
            // button state.
            RenderRuntimes();
            _status.Text = Localization.T("drivers.runtimeIntro");
            _status.ForeColor = Theme.TextMuted;
            UpdateSelection();
            return;
        }

        _list.Controls.Clear();
        // Re-adds the cached rows from the last scan rather than scanning again.
        _list.AddCascade([.. _driverRows]);
        _status.Text = _scanned ? string.Format(Localization.T("drivers.found"), _driverRows.Count) : Localization.T("drivers.intro");
        _status.ForeColor = Theme.TextMuted;
        UpdateSelection();
    }

    private async Task ScanAsync()
    {
        SetBusy(true, Localization.T("drivers.scanning"), _scanButton);
        _driverRows.Clear();
        // Placeholder rows stay in the list until the scan result arrives and the list is cleared.
        _list.ShowSkeletons();

        try
        {
            // The scan runs on the thread pool, and the rest of the method continues on the UI
            // thread once it completes.
            var result = await Task.Run(DriverUpdateService.Scan);
            _scanned = true;
            _list.Controls.Clear();

            // On failure the list stays empty and only the error is shown; the finally block still
            // clears the busy state.
            if (!result.Ok)
            {
                _status.Text = string.Format(Localization.T("drivers.error"), result.Error);
                _status.ForeColor = Theme.Danger;
                return;
            }

            foreach (var update in result.Updates)
            {
                // Every update starts checked, so all found updates are selected by default. Item
                // keeps the update so its id can be read at install time.
                var row = new SwitchRow(update.Title, BuildSubtitle(update), initialState: true)
                {
                    Item = update,
                };
                row.StateChanged += (_, _) => UpdateSelection();
                _driverRows.Add(row);
            }

            if (_mode == Mode.Drivers)
            {
                _list.AddCascade([.. _driverRows], perRowMs: 55);
            }

            if (_driverRows.Count == 0)
            {
                _status.Text = Localization.T("drivers.none");
                _status.ForeColor = Theme.Success;
            }
            else
            {
                var statusText = string.Format(Localization.T("drivers.found"), _driverRows.Count);
                if (result.ExcludedCount > 0)
                {
                    // The skipped count is appended only when the service reports excluded
                    // updates.
                    statusText += "  ·  " + string.Format(Localization.T("drivers.skipped"), result.ExcludedCount);
                }
                _status.Text = statusText;
                _status.ForeColor = Theme.Text;
            }
        }
        finally
        {
            SetBusy(false, source: _scanButton);
            _scanButton.Text = Localization.T("drivers.rescan");
            // Recomputes the install button from the new rows, since SetBusy ran before
            // UpdateSelection had current row states to check.
            UpdateSelection();
        }
    }

    /// <summary>
    /// Joins only the non-empty parts. For example, manufacturer "Intel", an empty class and 12.34
    /// MB give "Intel  ·  12.3 MB". If every part is empty, the result is an empty string.
    /// </summary>
    private static string BuildSubtitle(DriverUpdate update)
    {
        var parts = new List<string>();
        if (update.Manufacturer.Length > 0)
        {
            parts.Add(update.Manufacturer);
        }
        if (update.DriverClass.Length > 0)
        {
            parts.Add(update.DriverClass);
        }
        if (update.SizeMb > 0)
        {
            parts.Add($"{update.SizeMb:0.#} MB");
        }
        return string.Join("  ·  ", parts);
    }

    private async Task InstallDriversAsync()
    {
        if (_mode == Mode.Runtimes)
        {
            await InstallAllRuntimesAsync();
            return;
        }

        // The cast relies on ScanAsync having set each row's Item to its DriverUpdate.
        var ids = _driverRows.Where(r => r.DesiredState).Select(r => ((DriverUpdate)r.Item!).Id).ToList();
        // With nothing checked, the method returns before entering the busy state.
        if (ids.Count == 0)
        {
            return;
        }

        SetBusy(true, Localization.T("drivers.installing"), _installButton);
        try
        {
            var result = await Task.Run(() => DriverUpdateService.Install(ids));
            // Shows the error text if there is one; otherwise the installed and failed counts,
            // plus the reboot note when the service asks for one.
            var body = result.Error is not null
                ? string.Format(Localization.T("drivers.error"), result.Error)
                : string.Format(Localization.T("drivers.doneBody"), result.Installed, result.Failed)
                    + (result.RebootRequired ? Localization.T("drivers.reboot") : string.Empty);

            if (result.Error is not null)
            {
                await WarnAsync(new Text("It didn't work", "N\u00e3o deu certo").Value, body);
            }
            else
            {
                // Paragraph breaks in the body are flattened to single spaces for this dialog.
                await TellAsync(Localization.T("tweaks.doneTitle"), body.Replace("\n\n", " "));
            }
        }
        finally
        {
            SetBusy(false, source: _installButton);
        }

        // Runs after the busy state is cleared because ScanAsync sets its own busy state, and the
        // rescan shows which updates remain.
        await ScanAsync();
    }

    private void RenderRuntimes()
    {
        _list.Controls.Clear();
        _list.AddCascade([.. RuntimeCatalog.All.Select(runtime => CreateRuntimeCard(runtime))], perRowMs: 40);
    }

    private CardPanel CreateRuntimeCard(AppEntry runtime)
    {
        var card = new CardPanel { Height = 70, ListRow = true };
        card.Controls.Add(new Label
        {
            Text = runtime.Name, Font = Theme.FontHeading, ForeColor = Theme.Text,
            AutoSize = true, Location = new Point(16, 13),
        });
        card.Controls.Add(new Label
        {
            Text = runtime.Description.Value, Font = Theme.FontSmall, ForeColor = Theme.TextMuted,
            AutoSize = true, Location = new Point(16, 37),
        });

        var install = Theme.CreatePrimaryButton(Localization.T("apps.install"));
        install.Width = 140;
        install.Anchor = AnchorStyles.Right;
        install.Click += async (_, _) => await InstallRuntimeAsync(runtime, install, card);
        card.Controls.Add(install);
        // Keeps the button 16 px from the card's right edge and centred vertically.
        card.Resize += (_, _) => install.Location = new Point(card.Width - install.Width - 16, (card.Height - install.Height) / 2);

        return card;
    }

    /// <summary>
    /// Installs a single runtime using only its own card's button for feedback; the page's busy
    /// state is not touched.
    /// </summary>
    private static async Task InstallRuntimeAsync(AppEntry runtime, SoftButton button, CardPanel card)
    {
        // Without winget, the user gets a message and the runtime's homepage instead, and the
        // button is left unchanged.
        if (!AppInstallerService.WingetAvailable)
        {
            MessageBox.Show(Localization.T("apps.wingetMissing"), Localization.T("drivers.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            AppInstallerService.OpenHomepage(runtime);
            return;
        }

        button.Enabled = false;
        button.Busy = true;
        button.Text = Localization.T("apps.installing");

        var ok = await Task.Run(() => AppInstallerService.Install(runtime));
        // If the button was disposed while the install ran, nothing more is updated.
        if (button.IsDisposed)
        {
            return;
        }
        button.Busy = false;
        button.Text = Localization.T(ok ? "apps.installed" : "apps.failed");
        // After a success the button stays disabled; after a failure it is re-enabled so the
        // install can be retried.
        button.Enabled = !ok;
        card.Flash(ok ? Theme.Success : Theme.Danger);
    }

    /// <summary>
    /// Installs catalog entries one at a time and updates the progress text and bar after each one.
    /// With three runtimes, the first result shows "1/3" and sets the bar to about 0.33.
    /// </summary>
    private async Task InstallAllRuntimesAsync()
    {
        SetBusy(true, Localization.T("apps.installing"), _installButton);
        _activity.Value = 0;
        var ok = 0;
        var failed = 0;

        try
        {
            foreach (var runtime in RuntimeCatalog.All)
            {
                if (await Task.Run(() => AppInstallerService.Install(runtime)))
                {
                    ok++;
                }
                else
                {
                    failed++;
                }
                _status.Text = $"{Localization.T("apps.installing")}  {ok + failed}/{RuntimeCatalog.All.Count}";
                _activity.Value = (ok + failed) / (double)RuntimeCatalog.All.Count;
            }

            await TellAsync(Localization.T("tweaks.doneTitle"), string.Format(Localization.T("apps.doneBody"), ok, failed));
        }
        finally
        {
            SetBusy(false, source: _installButton);
            // Rebuilds the cards so their buttons return to the plain install state.
            RenderRuntimes();
        }
    }

    /// <summary>
    /// In runtime mode, installing needs only that the page is idle. In driver mode, at least one
    /// row must also be checked.
    /// </summary>
    private void UpdateSelection()
    {
        if (_mode == Mode.Runtimes)
        {
            _installButton.Enabled = !_busy;
            return;
        }

        var selected = _driverRows.Count(r => r.DesiredState);
        _installButton.Enabled = !_busy && selected > 0;
    }

    private void SetBusy(bool busy, string? statusText = null, SoftButton? source = null)
    {
        _busy = busy;
        _scanButton.Enabled = !busy;
        // Uses the same enable rule as UpdateSelection so both agree while busy state changes.
        _installButton.Enabled = !busy && (_mode == Mode.Runtimes || _driverRows.Any(r => r.DesiredState));
        if (source is not null)
        {
            source.Busy = busy;
        }
        Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        MascotAnimator.SetExcited(busy);
        if (busy)
        {
            _activity.Start();
        }
        else
        {
            _activity.Stop();
        }

        // Callers ending an operation pass no text, so the status they set last stays visible.
        if (statusText is null)
        {
            return;
        }

        _status.Text = statusText;
        _status.ForeColor = Theme.TextMuted;
    }
}
