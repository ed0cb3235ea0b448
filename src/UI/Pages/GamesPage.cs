/*
 * On first activation the page measures the machine off the UI thread and judges every game in
 * GameCheckService.Games against it. It then replaces the skeleton rows with a spec card and one
 * card per game, ordered by tier. Each game card has three TierMeters scaled so that the game's
 * high requirement sits at the end of the bar. The meter animations are staggered both across
 * cards and within each card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>"Meu PC roda..." — a shareable answer per game: where the machine lands on
/// its own minimum/recommended/high ladder. There is deliberately no FPS number: a
/// percentage of headroom is an honest estimate, an invented FPS is a lie.</summary>
internal sealed class GamesPage : PageBase
{
    private readonly RowList _list = new();
    /// <summary>
    /// Stays null until measurement completes, then holds the score used by every game card.
    /// </summary>
    private PcScore? _pc;
    /// <summary>
    /// Set before the load starts, so later activations never load again; the page has no refresh
    /// path.
    /// </summary>
    private bool _shown;

    /// <summary>
    /// Wraps the English/Portuguese pair in Text and returns its Value.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal GamesPage() : base(
        L("Will my PC run it?", "Meu PC roda esse jogo?"),
        L("Your processor, graphics card and memory against each game's official requirements.",
          "Seu processador, placa de vídeo e memória contra os requisitos oficiais de cada jogo."))
    {
        var note = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            Text = L(
                "An estimate from published requirements — real FPS also depends on resolution, settings and drivers. Notches mark minimum and recommended; the end of the bar is high.",
                "Estimativa pelos requisitos publicados — o FPS real também depende da resolução, das configurações e dos drivers. Os risquinhos marcam mínimo e recomendado; o fim da barra é o alto."),
            Font = Theme.FontSmall,
            ForeColor = Theme.TextMuted,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
        };

        // Docked controls are laid out from the last added to the first, so the header and the
        // bottom note claim their edges before the list, added first, is placed.
        Controls.Add(_list);
        Controls.Add(note);
        Controls.Add(Header);
    }

    internal override void OnActivated()
    {
        if (_shown) return;
        _shown = true;
        // The task is discarded, so activation returns immediately while loading continues.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Four placeholders, each 104 px high, the same height as a game card.
        _list.ShowSkeletons(4, 104);
        // Measure runs on the thread pool so the UI stays responsive while it works.
        var measure = Task.Run(GameCheckService.Measure);
        // Waiting on the delay as well keeps the skeletons visible for at least 450 ms when
        // animations are on; with animations off the delay is 0 and only the measurement is
        // awaited.
        await Task.WhenAll(measure,
            Task.Delay(Animation.Animator.Enabled ? 450 : 0));   // let the skeleton register
        // The page may have been closed during the await; touching its controls after that would
        // fail.
        if (IsDisposed) return;

        // WhenAll has already completed this task, so Result does not block.
        _pc = measure.Result;
        var rows = new List<Control> { CreateSpecCard(_pc) };

        var verdicts = GameCheckService.Games
            .Select(game => GameCheckService.Judge(game, _pc))
            .OrderByDescending(v => v.Tier);
        int index = 0;
        foreach (var verdict in verdicts)
            rows.Add(CreateGameCard(verdict, _pc, 300 + Math.Min(index++, 12) * 55));

        // Removes the skeletons before the real rows arrive.
        _list.Controls.Clear();
        _list.AddCascade(rows, perRowMs: 55, cadenceMs: 12);
    }

    private static CardPanel CreateSpecCard(PcScore pc)
    {
        var card = new CardPanel { Height = 84, Margin = new Padding(0, 0, 0, 12) };
        // The CPU and GPU notes append "(estimated)" when the service does not recognise the part.
        // Memory has no note.
        var columns = new[]
        {
            (L("Processor", "Processador"), pc.CpuName, L($"score {pc.Cpu}{(pc.CpuKnown ? "" : " (estimated)")}", $"nota {pc.Cpu}{(pc.CpuKnown ? "" : " (estimada)")}")),
            (L("Graphics card", "Placa de vídeo"), pc.GpuName, L($"score {pc.Gpu}{(pc.GpuKnown ? "" : " (estimated)")}", $"nota {pc.Gpu}{(pc.GpuKnown ? "" : " (estimada)")}")),
            (L("Memory", "Memória"), $"{pc.RamGb:0.#} GB", string.Empty),
        };

        var cells = new List<(Label Title, Label Value, Label Note)>();
        foreach (var (title, value, note) in columns)
        {
            var t = new Label { Text = title, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true };
            // Fixed height with ellipsis, so a long part name is truncated instead of pushing the
            // note down.
            var v = new Label { Text = value, Font = Theme.FontHeading, ForeColor = Theme.Text, AutoSize = false, Height = 22, AutoEllipsis = true };
            var n = new Label { Text = note, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true };
            card.Controls.Add(t); card.Controls.Add(v); card.Controls.Add(n);
            cells.Add((t, v, n));
        }

        card.Resize += (_, _) =>
        {
            // The 16 px margins are taken off the width before it is split three ways. For
            // example, a width of 632 gives columns at x = 16, 216 and 416, each with a 184 px
            // value label.
            int third = (card.Width - 32) / 3;
            for (int i = 0; i < cells.Count; i++)
            {
                int x = 16 + i * third;
                cells[i].Title.Location = new Point(x, 12);
                cells[i].Value.SetBounds(x, 30, third - 16, 22);
                cells[i].Note.Location = new Point(x, 54);
            }
        };
        return card;
    }

    private static CardPanel CreateGameCard(GameVerdict verdict, PcScore pc, int meterDelay)
    {
        var game = verdict.Game;
        var card = new CardPanel { Height = 104, Margin = new Padding(0, 0, 0, 9), Hoverable = true };

        // Any tier other than the three named ones falls to the red "Below minimum" text.
        var (tierText, tierColor) = verdict.Tier switch
        {
            TierReached.High => (L("Runs on high · " + game.High.Label.En, "Roda no alto · " + game.High.Label.Pt), Theme.Success),
            TierReached.Recommended => (L("Runs well · " + game.Recommended.Label.En, "Roda bem · " + game.Recommended.Label.Pt), Theme.Accent),
            TierReached.Minimum => (L("Runs on minimum · " + game.Minimum.Label.En, "Roda no mínimo · " + game.Minimum.Label.Pt), Theme.Warning),
            _ => (L("Below minimum", "Abaixo do mínimo"), Theme.Danger),
        };
        string limitText = verdict.Limit switch
        {
            Bottleneck.Gpu => L("Held back by: graphics card", "Segurado por: placa de vídeo"),
            Bottleneck.Cpu => L("Held back by: processor", "Segurado por: processador"),
            Bottleneck.Ram => L("Held back by: memory", "Segurado por: memória"),
            _ => L("Nothing holding it back", "Nada segurando"),
        };

        var title = new Label { Text = game.Name, Font = Theme.FontHeading, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 12) };
        var genre = new Label { Text = game.Genre.Value, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(16, 34) };
        var tier = new Label { Text = tierText, Font = Theme.FontSmall, ForeColor = tierColor, AutoSize = false, Height = 18, Width = 260, TextAlign = ContentAlignment.MiddleRight };
        var limit = new Label { Text = limitText, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = false, Height = 18, Width = 260, TextAlign = ContentAlignment.MiddleRight };

        var cpuMeter = new TierMeter { Caption = L("Processor", "Processador") };
        var gpuMeter = new TierMeter { Caption = L("Graphics", "Placa de vídeo") };
        var ramMeter = new TierMeter { Caption = L("Memory", "Memória") };
        // Each value is divided by the game's high requirement, so 1.0 is the end of the bar. For
        // example, a minimum of 4000 against a high of 10000 draws its notch at 0.4. The PC's
        // value can go past 1.
        double ceiling = game.High.Cpu;
        cpuMeter.Show(game.Minimum.Cpu / ceiling, game.Recommended.Cpu / ceiling, pc.Cpu / ceiling, meterDelay);
        double gpuCeiling = game.High.Gpu;
        // Within a card, the GPU meter starts 90 ms after the CPU meter and the RAM meter 180 ms
        // after it.
        gpuMeter.Show(game.Minimum.Gpu / gpuCeiling, game.Recommended.Gpu / gpuCeiling, pc.Gpu / gpuCeiling, meterDelay + 90);
        double ramCeiling = game.High.RamGb;
        // 0.6 GB is added to the measured memory, so a reading of 15.4 GB reaches a 16 GB mark
        // exactly.
        ramMeter.Show(game.Minimum.RamGb / ramCeiling, game.Recommended.RamGb / ramCeiling, (pc.RamGb + 0.6) / ramCeiling, meterDelay + 180);

        card.Controls.Add(title); card.Controls.Add(genre); card.Controls.Add(tier); card.Controls.Add(limit);
        card.Controls.Add(cpuMeter); card.Controls.Add(gpuMeter); card.Controls.Add(ramMeter);

        card.Resize += (_, _) =>
        {
            tier.Location = new Point(card.Width - tier.Width - 16, 14);
            limit.Location = new Point(card.Width - limit.Width - 16, 32);
            // Two 12 px gaps and the 16 px margins come off the width. For example, a width of 656
            // gives meters 200 px wide at x = 16, 228 and 440.
            int third = (card.Width - 32 - 24) / 3;
            cpuMeter.SetBounds(16, 62, third, 30);
            gpuMeter.SetBounds(16 + third + 12, 62, third, 30);
            ramMeter.SetBounds(16 + (third + 12) * 2, 62, third, 30);
        };
        return card;
    }
}
