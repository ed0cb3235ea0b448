/*
 * Lists the programs that start with Windows as switch rows and lets each be turned on or off.
 * StartupService is read, and each executable's icon extracted, on a background task; the UI
 * thread then rebuilds the rows, unless every id and on/off state is unchanged. Loads start when
 * the page is activated or the refresh button is clicked, and the _loading flag drops any load
 * that starts while another is running. Flipping a switch locks it while SetEnabled runs off the
 * UI thread. On failure the switch is reverted with a warning; on success _rows records the new
 * state, the status line is recounted and the assistant announces it.
 */
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// “What opens with Windows”. One switch per thing, sentence-case title, muted
/// location, a real icon. The status strip says how many are on — never bare
/// <c>38/5</c>.
/// </summary>
internal sealed class StartupPage : PageBase
{
    private readonly RowList _list;
    private readonly Label _status;
    private readonly SoftButton _refresh;

    /// <summary>
    /// Set before the first await and cleared in finally, so a load that overlaps a running one
    /// returns at once instead of building rows twice.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Pairs each entry with its row. A successful toggle replaces the entry here so UpdateStatus
    /// counts the current state, while row.Item still holds the entry the row was built from.
    /// </summary>
    private readonly List<(StartupEntry entry, SwitchRow row)> _rows = new();
    /// <summary>
    /// Images shown by the current rows, disposed here when the rows are rebuilt or the page is
    /// disposed.
    /// </summary>
    private readonly List<Image> _icons = new();

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal StartupPage() : base(
        L("Starts with Windows", "Abrem com o Windows"),
        L("Everything that opens when the PC starts. Switching one off deletes nothing — it just stops opening by itself.",
          "Tudo o que liga junto com o PC. Desligar um não apaga nada — ele só para de abrir sozinho."))
    {
        _list = new RowList();
        _status = new Label { Text = string.Empty, ForeColor = Theme.TextMuted };
        _refresh = Theme.CreateSecondaryButton(L("Read again", "Ler de novo"));
        _refresh.Width = 130;
        _refresh.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _refresh.Click += (_, _) => LoadAsync();

        var footer = CreateFooter(_status, _refresh);

        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(Header);

        Disposed += (_, _) => DisposeIcons();
    }

    internal override void OnActivated() => LoadAsync();

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        _refresh.Enabled = false;

        try
        {
            // Skeletons appear only on the first load, so a reload keeps the existing rows visible
            // until new ones are ready.
            if (_rows.Count == 0)
            {
                _list.ShowSkeletons(rows: 5);
            }

            // The service call and the icon file reads both run on a thread-pool thread. The icon
            // list is index-aligned with the entry list.
            var found = await Task.Run(() =>
            {
                List<StartupEntry> entries = StartupService.List().ToList();

                return (entries, icons: entries.Select(e => IconOf(e.ExePath)).ToList());
            });

            // The page can be closed during the await, after which its controls must not be
            // touched.
            if (IsDisposed) { return; }

            List<StartupEntry> entriesFound = found.entries;
            List<Image?> icons = found.icons;

            // Nothing user-visible changed: keep the rows and drop the new icons.
            if (_rows.Count > 0 && _rows.Count == entriesFound.Count)
            {
                // Compares in order by Id and Enabled only. For example, [(A,on),(B,off)] against
                // [(A,on),(B,on)] differs, so rows are rebuilt. A changed name or path with the
                // same id and state is not picked up.
                var isUnchanged = _rows.Select(r => (r.entry.Id, r.entry.Enabled))
                    .SequenceEqual(entriesFound.Select(e => (e.Id, e.Enabled)));
                
                if (isUnchanged)
                {
                    // The rows still show the old icons, so the freshly read ones are not needed.
                    foreach (Image? img in icons) { img?.Dispose(); }
                    return;
                }
            }

            // Capture the old rows and icons *before* repopulating; they are disposed
            // once the list has let go of them.
            List<SwitchRow> oldRows = _rows.Select(r => r.row).ToList();
            List<Image> oldIcons = new(_icons);

            _icons.Clear();
            _rows.Clear();
            var controls = new List<Control>();

            for (int i = 0; i < entriesFound.Count; i++)
            {
                StartupEntry entry = entriesFound[i];
                // The fallback is a new bitmap for each row, so it can be disposed like the
                // extracted icons.
                Image icon = icons[i] ?? SystemIcons.Application.ToBitmap();
                _icons.Add(icon);

                var row = new SwitchRow(
                    title: entry.DisplayName,
                    description: DescriptionOf(entry),
                    initialState: entry.Enabled,
                    badge: entry.BetterKept ? L("Better kept on", "Melhor deixar ligado") : null)
                {
                    Staged = false,
                    Icon = icon,
                    Item = entry
                };

                row.StateChanged += async (_, _) => await ToggleAsync(row);

                _rows.Add((entry, row));
                controls.Add(row);
            }

            // The old rows are taken out of the list before they and their icons are disposed.
            _list.Controls.Clear();
            foreach (SwitchRow oldRow in oldRows) { oldRow.Dispose(); }
            foreach (Image img in oldIcons) { img.Dispose(); }

            if (controls.Count == 0)
            {
                _list.Controls.Add(new Label
                {
                    Text = L("Nothing opens with Windows on this PC.", "Nada abre junto com o Windows neste PC."),
                    Font = Theme.FontBody,
                    ForeColor = Theme.TextMuted,
                    AutoSize = false,
                    Height = 40,
                    TextAlign = ContentAlignment.MiddleLeft
                });
            }
            else
            {
                _list.AddCascade(controls);
            }

            UpdateStatus();
        }
        finally
        {
            _loading = false;
            if (!IsDisposed) { _refresh.Enabled = true; }
        }
    }

    private async Task ToggleAsync(SwitchRow row)
    {
        var entry = (StartupEntry)row.Item!;
        // The requested state is read before the switch is locked, because a failure must restore
        // its opposite.
        bool wanted = row.DesiredState;

        // The switch stays locked until Windows has answered.
        row.ToggleEnabled = false;
        var done = await Task.Run(() => StartupService.SetEnabled(entry, wanted));

        // The page or the row may have been disposed while Windows was answering.
        if (IsDisposed || row.IsDisposed) { return; }
        row.ToggleEnabled = true;

        if (!done)
        {
            row.SetChecked(!wanted);
            row.Flash(Theme.Danger);
            await WarnAsync(
                L("It didn't change", "Não mudou"),
                L("Windows didn't let me change this one. Open the app as administrator and try again.",
                  "O Windows não deixou mudar este. Abra o app como administrador e tente de novo."));
            return;
        }

        // Replace the entry so the status counts follow the new state.
        int i = _rows.FindIndex(r => r.row == row);
        // If a reload rebuilt the rows during the await, this row is no longer in _rows, i is -1
        // and nothing is recorded.
        if (i >= 0) { _rows[i] = _rows[i] with { entry = entry with { Enabled = wanted } }; }

        row.Flash(Theme.Success);

        UpdateStatus();

        AssistantService.Say(new AssistantLine(wanted
            ? new Text(
                $"“{entry.DisplayName}” opens with Windows again.",
                $"O “{entry.DisplayName}” voltou a abrir com o Windows.")
            : new Text(
                $"“{entry.DisplayName}” won't open by itself any more. It's still installed — open it whenever you want. The History undoes this.",
                $"O “{entry.DisplayName}” não abre mais sozinho. Ele continua instalado — é só abrir quando quiser. O Histórico desfaz isso."),
            AssistantMood.Happy, null, null));
    }

    private void UpdateStatus()
    {
        // With 7 rows of which 5 are enabled, the status reads "7 program(s) · 5 open with Windows
        // · 2 switched off".
        int on = _rows.Count(r => r.entry.Enabled);

        _status.Text = _rows.Count == 0
            ? string.Empty
            : L($"{_rows.Count} program(s) · {on} open with Windows · {_rows.Count - on} switched off",
                $"{_rows.Count} programa(s) · {on} abrem com o Windows · {_rows.Count - on} desligado(s)");
    }

    private static string DescriptionOf(StartupEntry entry)
    {
        // The user registry maps to the account, either startup folder maps to the folder label,
        // and any other source is described as machine-wide.
        string where = entry.Source switch
        {
            StartupSource.UserRegistry => L("Your account", "Sua conta"),
            StartupSource.UserFolder or StartupSource.CommonFolder => L("Startup folder", "Pasta Inicializar"),
            _ => L("Every account on this PC", "Todas as contas deste PC")
        };

        // The path is the only way for a person to know it is the right item
        // and not a lookalike, so it stays — but in a muted second colour,
        // not sitting in the middle of sentences.
        string what = entry.ExePath ?? entry.Command;

        // With no publisher, the first separator is dropped, so the text starts with the location.
        return entry.Publisher.Length > 0
            ? $"{entry.Publisher}  ·  {where}  ·  {what}"
            : $"{where}  ·  {what}";
    }

    /// <summary>
    /// The exe's own icon, or null when it cannot be read.
    /// </summary>
    private static Image? IconOf(string? exe)
    {
        // Entries without an executable path get no icon, and the page then uses the generic
        // application icon.
        if (exe is null) { return null; }
        try
        {
            using Icon? icon = Icon.ExtractAssociatedIcon(exe);
            // ToBitmap yields a separate image, so it outlives the Icon disposed by the using; any
            // failure to read the file returns null.
            return icon?.ToBitmap();
        }
        catch { return null; }
    }

    private void DisposeIcons()
    {
        // Runs from the Disposed handler and frees the images of the last set of rows.
        foreach (Image image in _icons) { image.Dispose(); }
        _icons.Clear();
    }
}
