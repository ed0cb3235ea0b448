/*
 * Builds and runs the speed test screen: a gauge on the left, three stat tiles for ping, download
 * and upload, a verdict card, a server line and a footer with a start button and status text. One
 * button both starts and stops a run, and the cancellation source doubles as the flag that a run
 * is under way. While the service runs on a worker thread, each reported sample updates the gauge,
 * status and matching tile. When the run ends, Finish either reports the error or animates the
 * tiles to their final values and fills in the verdict and server lines.
 */
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// Internet speed test. Beyond the plain numbers it gives a verdict on what the speed is good for, and it tells the viewer
/// that if a VPN is on, the number is the VPN's, not the ISP's.
/// </summary>
internal sealed class SpeedTestPage : PageBase
{
    /// <summary>The three numbers, wearing the same body: a small label, a large number, and the number's own unit right after it.</summary>
    private sealed class StatTile
    {
        internal required CardPanel Card { get; init; }
        internal required Label Value { get; init; }

        /// <summary>Right-aligned on the title row: the jitter next to ping. Empty until there is something to say.</summary>
        internal required Label Extra { get; init; }

        internal double Shown { get; set; }
    }

    private static readonly Font StatFont = new("Segoe UI Semibold", 20f);

    private readonly SpeedGauge _gauge;
    private readonly StatTile _ping, _download, _upload;
    private readonly CardPanel _verdictCard;
    private readonly Label _verdict, _verdictDetail, _server, _status;
    private readonly ActivityBar _activity;
    private readonly SoftButton _start;

    /// <summary>
    /// Non-null exactly while a run is in progress; StartOrCancelAsync reads it to decide whether a
    /// click starts a run or cancels the current one.
    /// </summary>
    private CancellationTokenSource? _cts;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal SpeedTestPage()
        : base(L("Internet speed", "Velocidade da internet"),
               L("Measures your internet: how long it takes to answer, and how fast it downloads and uploads.",
                 "Mede a sua internet: quanto ela demora pra responder e a velocidade pra baixar e pra enviar."))
    {
        Panel body = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
        _gauge = new SpeedGauge { Location = new Point(0, 6), Size = new Size(340, 290) };

        _ping = CreateTile(L("Ping (response)", "Ping (resposta)"), "ms");
        _download = CreateTile(L("Download", "Download (baixar)"), "Mbps");
        _upload = CreateTile(L("Upload", "Upload (enviar)"), "Mbps");

        _verdictCard = new CardPanel { Height = 76 };
        _verdict = new Label
        {
            Text = L("Press “Start test” — it takes about 25 seconds.", "Clique em “Iniciar teste” — leva uns 25 segundos."),
            Font = Theme.FontHeading, ForeColor = Theme.Text, AutoSize = false,
            Location = new Point(16, 14), Height = 22, AutoEllipsis = true
        };
        _verdictDetail = new Label
        {
            Text = L("Close downloads and streams first for an honest number.", "Feche downloads e streams antes, pra ter um número honesto."),
            Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = false,
            Location = new Point(16, 40), Height = 30, AutoEllipsis = true
        };
        _verdictCard.Controls.Add(_verdict);
        _verdictCard.Controls.Add(_verdictDetail);
        // Both labels stretch to the card's width minus 16 pixels on each side, but never narrower
        // than 60 pixels.
        _verdictCard.Resize += (_, _) =>
        {
            _verdict.Width = Math.Max(_verdictCard.Width - 32, 60);
            _verdictDetail.Width = Math.Max(_verdictCard.Width - 32, 60);
        };

        _server = new Label
        {
            Text = L("If a VPN is on, this measures the speed through the VPN.", "Se tiver VPN ligada, o teste mede a velocidade pela VPN."),
            Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = false, Height = 36, AutoEllipsis = true
        };

        body.Controls.Add(_gauge);
        body.Controls.Add(_ping.Card);
        body.Controls.Add(_download.Card);
        body.Controls.Add(_upload.Card);
        body.Controls.Add(_verdictCard);
        body.Controls.Add(_server);

        body.Resize += (_, _) => LayoutBody(body);
        RestFooterLow();

        Panel footer = new() { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Background };
        _activity = new ActivityBar { Dock = DockStyle.Top, Height = 3 };
        _status = new Label { Text = string.Empty, Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = false, Location = new Point(2, 22), Height = 20, AutoEllipsis = true };
        _start = Theme.CreatePrimaryButton(L("Start test", "Iniciar teste"));
        _start.Glyph = "\uE768";
        _start.Width = 190;
        _start.Click += async (_, _) => await StartOrCancelAsync();
        footer.Controls.Add(_status);
        footer.Controls.Add(_start);
        footer.Controls.Add(_activity);
        // The button stays pinned to the right edge, and the status label takes the width to its
        // left minus a 12 pixel gap, with at least 80 pixels.
        footer.Resize += (_, _) =>
        {
            _start.Location = new Point(footer.Width - _start.Width, 13);
            _status.Width = Math.Max(_start.Left - 12, 80);
        };

        // The header goes in last: a control added last is docked first, so it takes the top and the body and the footer share what is left.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(Header);
    }

    /// <summary>
    /// The caption and unit labels belong to the card and never change after this. The returned
    /// tile keeps only the labels a run rewrites.
    /// </summary>
    private static StatTile CreateTile(string caption, string unit)
    {
        CardPanel card = new() { Height = 84, Hoverable = true };
        card.Controls.Add(new Label { Text = caption, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(16, 10) });

        Label value = new() { Text = "—", Font = StatFont, ForeColor = Theme.Text, AutoSize = true, Location = new Point(12, 30) };
        Label unitLabel = new() { Text = unit, Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = true };
        Label extra = new() { Text = string.Empty, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };

        // The unit rides right behind the digits, wherever their width ends.
        value.SizeChanged += (_, _) => unitLabel.Location = new Point(value.Right, 44);
        // Both handlers are needed: the card's width moves the right edge, and the AutoSize label
        // changes its own width when text such as the jitter is set. Either change alone would
        // leave it misplaced.
        card.Resize += (_, _) => extra.Location = new Point(card.Width - extra.Width - 16, 14);
        extra.SizeChanged += (_, _) => extra.Location = new Point(card.Width - extra.Width - 16, 14);
        card.Controls.Add(value);
        card.Controls.Add(unitLabel);
        card.Controls.Add(extra);

        return new StatTile { Card = card, Value = value, Extra = extra };
    }

    /// <summary>
    /// Places the tiles and cards in the space right of the gauge. For example, with a body 1000
    /// wide and the gauge ending at 340, left is 364, width is 632, and each tile is (632 − 20) / 3
    /// = 204 wide, at x 364, 578 and 792. The verdict card sits at y 110 and the server line at y
    /// 198.
    /// </summary>
    private void LayoutBody(Panel body)
    {
        int left = _gauge.Right + 24;
        // The 200 pixel floor keeps tiles from collapsing on a very narrow body. Below that, the
        // content runs past the right edge instead.
        int width = Math.Max(body.Width - left - 4, 200);
        const int gap = 10, h = 84, top = 12;

        int tileWidth = (width - (gap * 2)) / 3;
        _ping.Card.SetBounds(left, top, tileWidth, h);
        _download.Card.SetBounds(left + tileWidth + gap, top, tileWidth, h);
        _upload.Card.SetBounds(left + ((tileWidth + gap) * 2), top, tileWidth, h);

        _verdictCard.SetBounds(left, top + h + 14, width, 76);
        _server.SetBounds(left + 2, top + h + 14 + 88, width - 4, 36);
    }

    /// <summary>
    /// A second click only requests cancellation and returns. The first call is still awaiting the
    /// service, and it does the cleanup and calls Finish once the service returns.
    /// </summary>
    private async Task StartOrCancelAsync()
    {
        if (_cts is not null)
        {
            await _cts.CancelAsync();
            return;
        }

        _cts = new CancellationTokenSource();
        Prepare();
        // The Progress is created on the UI thread, so it posts each sample back to that thread.
        // This lets OnSample touch controls even though the service runs inside Task.Run.
        Progress<SpeedSample> progress = new(OnSample);

        SpeedResult result = await Task.Run(() => SpeedTestService.RunAsync(progress, _cts.Token));
        // A run takes around 25 seconds, and the page may be closed meanwhile. Updating disposed
        // controls is skipped.
        if (IsDisposed) return;

        _cts.Dispose();
        _cts = null;
        Finish(result);
    }

    /// <summary>
    /// Resets every tile to a muted dash. That dash is also what CountUp later fails to parse, so a
    /// tile with no live sample counts up from zero.
    /// </summary>
    private void Prepare()
    {
        _start.Text = L("Stop", "Parar");
        _start.Glyph = "\uE71A";
        _activity.Start();
        MascotAnimator.SetExcited(true);

        _gauge.Reset();
        foreach (StatTile tile in new[] { _ping, _download, _upload })
        {
            tile.Value.Text = "—";
            tile.Value.ForeColor = Theme.TextMuted;
            tile.Extra.Text = string.Empty;
            tile.Shown = 0;
        }

        _verdict.Text = L("Testing…", "Testando…");
        _verdict.ForeColor = Theme.Text;
        _verdictDetail.Text = string.Empty;
    }

    private void OnSample(SpeedSample sample)
    {
        // Samples are posted to the UI thread and can still arrive after the page has been
        // disposed.
        if (IsDisposed) return;

        switch (sample.Phase)
        {
            case SpeedPhase.Connecting:
                _status.Text = L("Finding the nearest server…", "Procurando o servidor mais perto…");
                break;

            case SpeedPhase.Ping:
                _status.Text = L("Measuring ping…", "Medindo o ping…");
                _gauge.Unit = "ms";
                _gauge.Caption = "ping";
                _gauge.Value = sample.Value;
                _ping.Value.Text = $"{sample.Value:0}";
                _ping.Value.ForeColor = Theme.Text;

                // Card.Tag marks a tile that has already flashed in this run, and Finish clears
                // the marks. Ping also flashes again on any sample whose progress is zero.
                if (sample.Progress == 0 || _ping.Card.Tag is null)
                {
                    _ping.Card.Tag = true;
                    _ping.Card.Flash(Theme.Accent);
                }
                break;

            case SpeedPhase.Download:
            case SpeedPhase.Upload:
                bool download = sample.Phase == SpeedPhase.Download;
                StatTile tile = download ? _download : _upload;

                // On the first download sample and on the first upload sample, the gauge is reset.
                // This makes each phase start from zero instead of from the previous phase's
                // reading.
                if (tile.Card.Tag is null)
                {
                    tile.Card.Tag = true;
                    tile.Card.Flash(Theme.Accent);
                    _gauge.Reset();
                }

                _status.Text = download ? L("Measuring download…", "Medindo o download…") : L("Measuring upload…", "Medindo o upload…");
                _gauge.Unit = "Mbps";
                _gauge.Caption = download ? "download" : "upload";
                _gauge.Value = sample.Value;
                // Only the download and upload phases drive the activity bar's value. Ping and
                // connecting samples leave it as it is.
                _activity.Value = sample.Progress;
                tile.Value.Text = Format(sample.Value);
                tile.Value.ForeColor = Theme.Text;
                break;
        }
    }

    private void Finish(SpeedResult result)
    {
        MascotAnimator.SetExcited(false);
        _activity.Stop();
        _start.Text = L("Test again", "Testar de novo");
        _start.Glyph = "\uE72C";
        // Clearing the marks lets the next run flash each tile again on its first sample.
        foreach (StatTile tile in new[] { _ping, _download, _upload })
            tile.Card.Tag = null;

        if (result.Error is not null)
        {
            _gauge.Reset();
            // The service reports a stopped run as the exact string "cancelled". Any other error
            // text is shown after the message.
            _status.Text = result.Error == "cancelled"
                ? L("Stopped.", "Parado.")
                : L("Couldn't reach the test server: ", "Não deu pra falar com o servidor de teste: ") + result.Error;
            _verdict.Text = L("No result", "Sem resultado");
            return;
        }

        // The gauge keeps the download: it is the number people came for, and it finishes the animation on it.
        _gauge.Unit = "Mbps";
        _gauge.Caption = "download";
        _gauge.Value = result.DownloadMbps;
        // Each tile counts from the last live value it showed to the final result, so the number
        // settles instead of jumping.
        CountUp(_ping, result.PingMs, v => $"{v:0}");
        CountUp(_download, result.DownloadMbps, Format);
        CountUp(_upload, result.UploadMbps, Format);
        _ping.Extra.Text = L($"jitter {result.JitterMs:0.0} ms", $"variação {result.JitterMs:0.0} ms");

        (string verdict, string detail, Color color) = Verdict(result);
        _verdict.Text = verdict;
        _verdict.ForeColor = color;
        _verdictDetail.Text = detail;
        _verdictCard.Flash(color);

        // The VPN hint is always added, so the line is never empty. With no server or provider,
        // only the hint is shown.
        List<string> parts = [];
        if (result.Server.Length > 0)
            parts.Add(L("Server: ", "Servidor: ") + result.Server);
        if (result.Provider.Length > 0)
            parts.Add(L("Your traffic exits through: ", "Sua conexão sai por: ") + result.Provider);
        parts.Add(L("(a VPN shows up here)", "(se for VPN, aparece aqui)"));
        _server.Text = string.Join("   ·   ", parts);
        _status.Text = L($"Done at {DateTime.Now:HH:mm}.", $"Concluído às {DateTime.Now:HH:mm}.");
    }

    /// <summary>One decimal below 100, none from there on: 9.4, 23.0, 187.</summary>
    private static string Format(double mbps) => mbps >= 100 ? $"{mbps:0}" : $"{mbps:0.0}";

    /// <summary>Counts from whatever number the tile already shows, or from zero if it shows none.</summary>
    private void CountUp(StatTile tile, double target, Func<double, string> format)
    {
        // Both the formatting and this parse use the current culture, so a value such as 23.0
        // written with a decimal comma still reads back. The dash from Prepare fails to parse, and
        // 0 is used.
        double from = double.TryParse(tile.Value.Text, out double parsed) ? parsed : 0;

        // The text is from + (target − from) × p. For example, from 0 to 187, p = 0.5 shows
        // Format(93.5) = "93.5", and p = 1 shows the target exactly.
        Animator.Run(
            (tile.Card, "count"),
            700,
            p => tile.Value.Text = format(from + ((target - from) * p)),
            Easing.OutCubic,
            null,
            0,
            tile.Card);
    }

    /// <summary>
    /// A headline about online games, decided by ping and jitter, and a detail line about what the download speed is good for.
    /// Not a grade: a number the viewer can act on.
    /// </summary>
    private static (string verdict, string detail, Color color) Verdict(SpeedResult r)
    {
        string gaming = L("Great for online games", "Ótima pra jogar online"),
               fine = L("Good for online games", "Boa pra jogar online"),
               ok = L("Playable, with some delay", "Dá pra jogar, com um pouco de atraso"),
               laggy = L("High ping — online games will lag", "Ping alto — jogo online vai travar");

        // The first matching arm wins. For example, 60 Mbps fails the 100 arm, matches the 25 arm
        // and gets the HD streaming line.
        string capability = r.DownloadMbps switch
        {
            >= 100 => L("Plenty for 4K streams and big downloads.", "Sobra pra stream em 4K e downloads grandes."),
            >= 25 => L("Fine for HD streaming and downloads.", "Tranquilo pra stream em HD e downloads."),
            >= 10 => L("Enough to play; big downloads will be slow.", "Dá pra jogar; downloads grandes vão demorar."),
            _ => L("Slow — streams and updates will struggle.", "Lenta — stream e atualizações vão sofrer.")
        };

        // Jitter only counts while ping is under 60 ms. For example, ping 25 with jitter 8 misses
        // the first arm and gets "Good" with the accent color. Ping 40 with jitter 20 misses both
        // of the first two arms and gets the warning, whatever the jitter. Ping 100 or more always
        // gets the lag headline.
        return r.PingMs switch
        {
            < 30 when r.JitterMs < 6 => (gaming, capability, Theme.Success),
            < 60 when r.JitterMs < 15 => (fine, capability, Theme.Accent),
            < 100 => (ok, capability, Theme.Warning),
            _ => (laggy, capability, Theme.Danger)
        };
    }
}
