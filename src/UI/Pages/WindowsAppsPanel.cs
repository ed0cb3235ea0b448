/*
 * Lists the apps that come with Windows on this machine, largest first, each as a switch row, and
 * removes the ticked ones from the user's account. Activate triggers a single background load
 * through WindowsAppsService.Installed and SizeOf. The results fill _rows, which is the single
 * list that UpdateStatus, RemoveAsync and the row controls share. _busy blocks a load and a
 * removal from overlapping. _loaded stays false after a failed load, so opening the page again
 * retries. Ask and Tell carry the confirmation and the report when they are supplied; otherwise
 * both fall back to a MessageBox.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// The Windows-apps panel: lists the apps that come with Windows, largest
/// first, and removes the ticked ones from the user's account.
/// </summary>
internal sealed class WindowsAppsPanel : UserControl
{
    /// <summary>
    /// Each entry pairs an app with its size, measured once at load, and the row that shows it.
    /// Removed apps drop out of this list.
    /// </summary>
    private readonly List<(WindowsApp App, long Size, SwitchRow Row)> _rows = new();
    private readonly RowList _list;
    private readonly Label _status;
    private readonly SoftButton _remove;
    private bool _loaded;
    private bool _busy;

    /// <summary>
    /// Returns the Value of a Text built from the English and Portuguese strings; that Value is the
    /// string the UI shows.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>
    /// Callbacks to the asker that is open right now; without them the panel
    /// answers through a MessageBox.
    /// </summary>
    internal Func<string, IEnumerable<PopupLine>, string, Task<bool>>? Ask { get; init; }
    internal Func<string, IEnumerable<PopupLine>, Task>? Tell { get; init; }

    internal WindowsAppsPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;

        _list = new RowList();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Background };
        _status = new Label
        {
            Font = Theme.FontBody,
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(2, 18),
            Height = 20,
        };
        _remove = Theme.CreateDangerButton(L("Remove ticked", "Remover marcados"));
        _remove.Width = 190;
        _remove.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _remove.Enabled = false;
        _remove.Click += async (_, _) => await RemoveAsync();

        footer.Controls.Add(_status);
        footer.Controls.Add(_remove);
        footer.Resize += (_, _) =>
        {
            // Keeps the button flush right with its top at 9. The status label takes the width to
            // its left, less a 12 px gap, and never shrinks below 80 px.
            _remove.Location = new Point(footer.Width - _remove.Width, 9);
            _status.Width = Math.Max(_remove.Left - 12, 80);
        };

        Controls.Add(_list);
        Controls.Add(footer);
    }

    /// <summary>Called when the page opens. Loads once.</summary>
    internal void Activate()
    {
        // Does nothing while a load or removal is running or once a load has succeeded.
        if (_loaded || _busy) return;
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        _busy = true;
        _status.Text = L("Asking Windows which of its apps are installed…",
                         "Perguntando ao Windows quais apps dele estão instalados…");

        // Skeleton rows rather than a blank panel while Windows answers.
        _list.ShowSkeletons(5, 70);

        try
        {
            // Each size walks the app's own folder, so the whole lookup runs
            // off the UI thread. A disposed panel discards the results.
            var found = await Task.Run(() => WindowsAppsService.Installed()
                .Select(app => (App: app, Size: WindowsAppsService.SizeOf(app)))
                .ToList());

            if (IsDisposed) return;

            _rows.Clear();
            var cards = new List<Control>();
            // Sorted by size, largest first: sizes 300 MB, 0 and 50 MB come out as 300, 50, 0. An
            // app whose size is 0 gets no size suffix.
            foreach (var (app, size) in found.OrderByDescending(a => a.Size))
            {
                var about = app.About.Value;
                if (size > 0) about += "  ·  " + SystemInfo.FormatBytes(size);
                if (app.Caution is not null) about += "  ·  " + app.Caution.Value;

                var row = new SwitchRow(
                    app.DisplayName,
                    about,
                    initialState: false,
                    badge: app.Caution is null ? null : L("Think twice", "Pense antes"))
                {
                    Item = app,        // the toast that fires on a change names it
                };
                // Ticking or unticking any row recomputes the footer text and whether the remove
                // button is enabled.
                row.StateChanged += (_, _) => UpdateStatus();

                _rows.Add((app, size, row));
                cards.Add(row);
            }

            // Replaces the skeleton rows with the real ones. _loaded is set only after the rows
            // are in place.
            _list.Controls.Clear();
            _list.AddCascade(cards);
            _loaded = true;
        }
        catch (Exception ex)
        {
            Logger.Error("WindowsAppsPanel.LoadAsync", ex);
            // Puts back the rows that were shown before, in place of the skeleton rows.
            if (!IsDisposed)
            {
                _list.Controls.Clear();
                // If there was no earlier load, _rows is empty and the list is left empty.
                _list.AddCascade(_rows.Select(r => r.Row).ToList());
            }
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                // UpdateStatus runs after _busy is cleared, so the remove button can become
                // enabled. On a failed load the error text then overwrites whatever status it set.
                UpdateStatus();
                if (!_loaded)
                {
                    _status.Text = L("Couldn't get the list of Windows apps. Open this page again to retry.",
                                     "Não deu pra pegar a lista de apps do Windows. Abra esta página de novo pra tentar outra vez.");
                    _status.ForeColor = Theme.Danger;
                }
            }
        }
    }

    private void UpdateStatus()
    {
        var ticked = _rows.Where(r => r.Row.DesiredState).ToList();

        if (_rows.Count == 0)
        {
            _status.Text = L("None of the apps that come with Windows is installed here. Nothing to remove.",
                             "Nenhum dos apps que vêm com o Windows está instalado aqui. Nada pra tirar.");
            _status.ForeColor = Theme.Success;
        }
        else if (ticked.Count == 0)
        {
            _status.Text = L($"{_rows.Count} app(s) that came with Windows. Tick the ones you don't use.",
                             $"{_rows.Count} app(s) que vieram com o Windows. Marque os que você não usa.");
            _status.ForeColor = Theme.TextMuted;
        }
        else
        {
            // The sizes of the ticked rows are summed. For example, 100 MB and 20 MB are shown as
            // one formatted total of about 120 MB.
            var total = ticked.Sum(r => r.Size);
            _status.Text = L($"{ticked.Count} ticked · {SystemInfo.FormatBytes(total)}",
                             $"{ticked.Count} marcado(s) · {SystemInfo.FormatBytes(total)}");
            _status.ForeColor = Theme.Accent;
        }

        _remove.Enabled = ticked.Count > 0 && !_busy;
    }

    private async Task RemoveAsync()
    {
        // Takes a snapshot of the ticked rows. The loop below removes entries from _rows, which
        // does not disturb this separate list.
        var ticked = _rows.Where(r => r.Row.DesiredState).ToList();
        if (ticked.Count == 0 || _busy) return;

        // The question goes to the asker that is open right now; without one
        // it falls back to a MessageBox.
        if (Ask is not null)
        {
            var lines = new List<PopupLine>();
            foreach (var (app, size, _) in ticked)
                lines.Add(new PopupLine(PopupLineKind.Bullet, app.DisplayName, SystemInfo.FormatBytes(size)));
            lines.Add(new PopupLine(PopupLineKind.Good,
                L("Any of them can be installed again from the Microsoft Store.",
                  "Qualquer um deles pode ser instalado de novo pela Microsoft Store.")));

            if (!await Ask(
                    ticked.Count == 1
                        ? L("Remove this app from your account?", "Tirar este app da sua conta?")
                        : L($"Remove these {ticked.Count} apps from your account?",
                            $"Tirar estes {ticked.Count} apps da sua conta?"),
                    lines,
                    L("Remove now", "Tirar agora"))
                || IsDisposed || _busy)   // Ask pumps the loop; the panel may not be theirs by now
                return;
        }
        else
        {
            var names = string.Join("\n• ", ticked.Select(r => r.App.DisplayName));
            // Names are joined with "\n• " and the first one is prefixed by "• ", so each app
            // appears on its own bullet line.
            if (MessageBox.Show(
                    L("Remove these from your account?\n\n• " + names +
                        "\n\nAny of them can be installed again from the Microsoft Store.",
                      "Tirar estes da sua conta?\n\n• " + names +
                        "\n\nQualquer um deles pode ser instalado de novo pela Microsoft Store."),
                    L("Remove Windows apps", "Tirar apps do Windows"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
        }

        // From here until the finally block, _busy stops a second removal or a reload from
        // starting.
        _busy = true;
        _remove.Enabled = false;
        _remove.Busy = true;
        MascotAnimator.SetExcited(true);

        int removed = 0, failed = 0;
        long freed = 0;
        try
        {
            foreach (var (app, size, row) in ticked)
            {
                _status.Text = L($"Removing {app.DisplayName}…", $"Tirando {app.DisplayName}…");
                // The row is locked while its app is being removed. Apps are removed one at a
                // time, in the order they were ticked.
                row.ToggleEnabled = false;

                var ok = await Task.Run(() => WindowsAppsService.Remove(app, size));
                // Returning here still runs the finally block, but no report is shown.
                if (IsDisposed) return;

                if (ok)
                {
                    removed++;
                    freed += size;
                    // A removed app leaves _rows, the list and memory, so later status counts and
                    // sizes no longer include it.
                    _rows.RemoveAll(r => ReferenceEquals(r.Row, row));
                    _list.Controls.Remove(row);
                    row.Dispose();
                }
                else
                {
                    failed++;
                    // A failed app stays ticked and in _rows, so UpdateStatus still counts it and
                    // the button lets the user retry.
                    row.ToggleEnabled = true;       // let them have another go
                    row.Flash(Theme.Danger);
                }
            }
        }
        finally
        {
            MascotAnimator.SetExcited(false);
            _busy = false;
            if (!IsDisposed)
            {
                _remove.Busy = false;
                UpdateStatus();
            }
        }

        // This combined text is used only by the MessageBox path; the Tell path builds its lines
        // separately.
        var message = L($"{removed} removed, freeing about {SystemInfo.FormatBytes(freed)}.",
                        $"{removed} removido(s), liberando cerca de {SystemInfo.FormatBytes(freed)}.");
        if (failed > 0)
            message += "\n" + L($"{failed} couldn't be removed (Windows said no).",
                                $"{failed} não deu pra tirar (o Windows não deixou).");

        if (Tell is not null)
        {
            var report = new List<PopupLine>
            {
                new(PopupLineKind.Text, L($"{removed} removed, freeing about {SystemInfo.FormatBytes(freed)}.",
                                          $"{removed} removido(s), liberando cerca de {SystemInfo.FormatBytes(freed)}.")),
                new(PopupLineKind.Good, L("It is written in History.", "Ficou anotado no Histórico.")),
            };
            // Inserting at index 1 places the warning between the summary line and the History
            // line.
            if (failed > 0)
                report.Insert(1, new(PopupLineKind.Warning,
                    L($"{failed} couldn't be removed (Windows said no).",
                      $"{failed} não deu pra tirar (o Windows não deixou).")));

            await Tell(L("Done", "Pronto"), report);
            return;
        }

        MessageBox.Show(message, L("Remove Windows apps", "Tirar apps do Windows"),
            MessageBoxButtons.OK,
            failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
}
