/*
 * Shows three live meter cards for processor, memory and graphics load. Start runs on activation:
 * it creates a timer that first fires after 600 ms and then every second, and it opens a
 * SystemMonitor on a pool thread. Stop runs on deactivation, on losing the parent, or on disposal.
 * Under _gate it bumps a generation counter, then it disposes the timer and the monitor. Each
 * timer callback and monitor task carries the generation it was started with, so work from an
 * earlier visit can be recognised. Display turns a MonitorSample into text and pushes it to each
 * card. Each card paints its number, a sixty-point history graph and, for the processor, one bar
 * per core.
 */
using System.Drawing.Drawing2D;
using AldaLor.Services;
using AldaLor.UI.Controls;
using Timer = System.Threading.Timer;

namespace AldaLor.UI.Pages;

/// <summary>
/// Live meters for the processor, the memory and the graphics card, sampled
/// every second while the page is shown.
/// </summary>
internal sealed partial class MonitorPage : PageBase
{
    /// <summary>
    /// Bytes per gibibyte, used to turn the sample's byte counts into the GB figures shown; for
    /// example, 8589934592 bytes divided by Gb gives 8.0.
    /// </summary>
    private const double Gb = 1024.0 * 1024 * 1024;

    private readonly RowList _list;
    private readonly MeterCard _cpu;
    private readonly MeterCard _ram;
    private readonly MeterCard _gpu;
    /// <summary>
    /// Read once in the constructor. When it is null, the graphics note shows only the video memory
    /// in use, with no total.
    /// </summary>
    private readonly ulong? _vramTotal;

    /// <summary>
    /// Both fields are null while the page is not sampling. They are set and cleared only under
    /// _gate, so Start, Stop and the monitor task see a consistent pair.
    /// </summary>
    private Timer? _timer;
    private SystemMonitor? _monitor;
    // Bumped whenever sampling stops, so a sample that was in flight when the
    // page closed is thrown away instead of painted over a screen that is gone.
    private int _generation;
    /// <summary>
    /// 1 while a tick is taking a sample, so readings never overlap.
    /// </summary>
    private int _sampling;

    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>
    /// Guards _timer, _monitor and _generation, which are touched both from the UI thread and from
    /// the pool thread started in Start.
    /// </summary>
    private readonly object _gate = new();

    internal MonitorPage()
        : base(L("Monitor", "Monitor"),
               L("How hard the processor, memory and graphics card are working — " +
                 "updated every second, only while this page is open.",
                 "Quanto o processador, a memória e a placa de vídeo estão trabalhando — " +
                 "atualiza a cada segundo, só com esta página aberta."))
    {
        // Hardware names and installed memory are read once here, so the cards' device lines stay
        // the same for the page's lifetime.
        var score = GameCheckService.Measure();
        _vramTotal = SystemMonitor.VramTotal();

        _cpu = new MeterCard("\uEEA1", L("Processor", "Processador"), score.CpuName,    showCores: true);
        // Installed memory is rounded to whole gigabytes; for example, 15.9 becomes "16 GB".
        _ram = new MeterCard("\uE964", L("Memory", "Memória"),              $"{Math.Round(score.RamGb):0} GB", showCores: false);
        _gpu = new MeterCard("\uE7F4", L("Graphics card", "Placa de vídeo"), score.GpuName, showCores: false);

        _list = new RowList { ShowWatermark = false };
        _list.Controls.Add(_cpu);
        _list.Controls.Add(_ram);
        _list.Controls.Add(_gpu);

        Controls.Add(_list);
        Controls.Add(Header);

        // Stop sampling when the page leaves — by any route, not just OnDeactivated.
        ParentChanged += (_, _) => { if (Parent is null) Stop(); };
    }

    /// <summary>
    /// Each return to the page restarts sampling. Start returns early if a timer already exists, so
    /// repeated activation never creates a second timer.
    /// </summary>
    internal override void OnActivated() => Start();
    internal override void OnDeactivated() => Stop();

    protected override void Dispose(bool disposing)
    {
        // Stop is called only on explicit disposal, not from a finalizer, because it touches other
        // managed objects.
        if (disposing) Stop();
        base.Dispose(disposing);
    }

    private void Start()
    {
        int generation;
        lock (_gate)
        {
            // If sampling is already running, a second Start keeps the existing timer and
            // generation.
            if (_timer is not null) return;
            // Each start gets a fresh number. For example, if Stop left it at 4, Start makes it 5;
            // the timer and the monitor task carry 5, and anything still carrying 4 is stale.
            generation = ++_generation;
            // A short lead-in lets the first sample pass before the first tick,
            // so the meters do not start from an empty reading.
            _timer = new Timer(_ => Tick(generation), null, 600, 1000);
        }

        // Readings from an earlier visit are cleared rather than shown as current.
        _cpu.Reset(); _ram.Reset(); _gpu.Reset();

        // The counters are opened off the UI thread.
        _ = Task.Run(() =>
        {
            var monitor = new SystemMonitor(false);
            lock (_gate)
            {
                // The monitor is kept only if no Stop or newer Start ran while it was being
                // opened. Otherwise it belongs to a visit that is over and is disposed outside the
                // lock.
                if (generation == _generation) { _monitor = monitor; return; }
            }
            monitor.Dispose();
        });
    }

    private void Stop()
    {
        Timer? timer;
        SystemMonitor? monitor;
        lock (_gate)
        {
            // The counter is incremented even when nothing is running, which is enough to make a
            // monitor task still in flight dispose its own monitor.
            _generation++;
            timer = _timer; monitor = _monitor;
            _timer = null; _monitor = null;
        }
        // Disposal happens outside the lock, so the monitor task or another Start waiting on _gate
        // is not held up while the timer and counters shut down.
        timer?.Dispose();
        monitor?.Dispose();
    }

    private void Display(MonitorSample sample)
    {
        // A sample is dropped without painting when the page is disposed, has no form, or its form
        // is minimized.
        if (IsDisposed || FindForm() is not { } form || form.WindowState == FormWindowState.Minimized) return;

        // --- Processor --------------------------------------------------------
        var cores = L($"{sample.Cores.Count} cores", $"{sample.Cores.Count} núcleos");
        // For example, CpuGhz 3.6 with 8 cores gives "3.60 GHz  ·  8 cores". Without a clock
        // speed, only the core count appears.
        var cpuDetail = sample.CpuGhz is { } ghz ? $"{ghz:0.00} GHz  ·  {cores}" : cores;
        // A null process count leaves the note empty rather than showing zero.
        var procs = sample.Processes is { } n
            ? L($"{n} processes running", $"{n} processos rodando")
            : string.Empty;
        _cpu.Push(sample.CpuPercent, cpuDetail, procs, sample.Cores);

        // --- Memory -----------------------------------------------------------
        var ramDetail = L($"{sample.RamUsed / Gb:0.0} of {sample.RamTotal / Gb:0.0} GB in use",
                          $"{sample.RamUsed / Gb:0.0} de {sample.RamTotal / Gb:0.0} GB em uso");
        // Free memory is derived from the sample; for example, 16 GB total minus 10.5 GB used
        // gives "5.5 GB free".
        var free = (sample.RamTotal - sample.RamUsed) / Gb;
        _ram.Push(sample.RamPercent, ramDetail, L($"{free:0.0} GB free", $"{free:0.0} GB livres"));

        // --- Graphics ---------------------------------------------------------
        var gpuNote = sample.VramUsed is { } vramUsed
            ? _vramTotal is { } vramTotal
                ? L($"Video memory: {vramUsed / Gb:0.0} of {vramTotal / Gb:0.0} GB",
                    $"Memória de vídeo: {vramUsed / Gb:0.0} de {vramTotal / Gb:0.0} GB")
                : L($"Video memory: {vramUsed / Gb:0.0} GB in use",
                    $"Memória de vídeo: {vramUsed / Gb:0.0} GB em uso")
            : string.Empty;

        // Passing null cores keeps the card's previous core list, which for this card stays empty.
        // A null GpuPercent leaves the history untouched and shows a dash.
        _gpu.Push(sample.GpuPercent,
                  gpuNote,
                  sample.GpuPercent is null
                      ? L("Windows doesn't report this card's usage yet.", "O Windows ainda não informou o uso desta placa.")
                      : L("Same number Task Manager shows.", "Mesmo cálculo do Gerenciador de Tarefas."),
                  null);
    }

    /// <summary>One meter: a number, a graph of the last minute, and a row per core.</summary>
    private sealed class MeterCard : CardPanel
    {
        /// <summary>
        /// Sixty samples at one per second make up the minute that the graph's label names.
        /// </summary>
        private const int HistoryLength = 60;
        /// <summary>
        /// Width of the left text column; the graph starts at this x.
        /// </summary>
        private const int InfoWidth = 290;
        private static readonly Font BigFont = new("Segoe UI Semibold", 26f);

        private readonly string _glyph, _title, _device;
        private readonly bool _showCores;
        private readonly List<double> _history = new();
        /// <summary>
        /// When null, a faint dash is painted instead of a percentage.
        /// </summary>
        private double? _value;
        private string _detail = string.Empty, _note = string.Empty;
        private IReadOnlyList<double> _cores = Array.Empty<double>();

        internal MeterCard(string glyph, string title, string device, bool showCores)
        {
            _glyph = glyph; _title = title; _device = device; _showCores = showCores;
            // Cards with a core strip are taller so the strip fits below the graph.
            Height = showCores ? 172 : 138;
            Margin = new Padding(0, 0, 0, 8);
        }

        internal void Reset()
        {
            _history.Clear();
            // Reset clears only the history and the value. Detail, note and cores keep their old
            // text until the next Push.
            _value = null;
            Invalidate();
        }

        internal void Push(double? value, string detail, string note, IReadOnlyList<double>? cores = null)
        {
            _value = value;
            _detail = detail;
            _note = note;
            // Null cores leaves the previous list in place instead of clearing it.
            if (cores is not null) _cores = cores;

            // A missing reading is dropped rather than drawn as zero.
            if (value is { } v)
            {
                _history.Add(v);
                // When the 61st sample arrives, the oldest one is removed, so the history never
                // holds more than 60.
                if (_history.Count > HistoryLength) _history.RemoveAt(0);
            }
            Invalidate();
        }

        /// <summary>
        /// For example, 95 is shown in the danger colour, 75 in the warning colour and 69 in plain
        /// text.
        /// </summary>
        private static Color LoadColor(double value) =>
            value >= 90 ? Theme.Danger
          : value >= 70 ? Theme.Warning
          : Theme.Text;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // --- Header: the part's name and the device it belongs to. ---------
            var badge = new Rectangle(18, 16, 36, 36);
            using (var fill = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
                g.FillEllipse(fill, badge);

            TextRenderer.DrawText(g, _glyph, Theme.FontIcon, badge, Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, _title, Theme.FontSmall,
                new Rectangle(64, 15, InfoWidth - 72, 16), Theme.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, _device, Theme.FontHeading,
                new Rectangle(64, 32, InfoWidth - 72, 22), Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            // --- The number. ----------------------------------------------------
            var percent = _value is { } v ? $"{v:0}%" : "—";
            TextRenderer.DrawText(g, percent, BigFont, new Point(14, 56),
                _value is { } load ? LoadColor(load) : Theme.TextFaint, TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, _detail, Theme.FontSmall,
                new Rectangle(18, 98, InfoWidth - 26, 16), Theme.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, _note, Theme.FontSmall,
                new Rectangle(18, 115, InfoWidth - 26, 16), Theme.TextFaint,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            // --- The graph -----------------------------------------------------
            int coreStrip = _showCores ? 22 : 0;
            // On a 172-pixel card the graph runs from 14 to 128 and the core strip from 136 to
            // 158, leaving 14 pixels below.
            int graphBottom = _showCores ? Height - 44 : Height - 14;
            // The graph is never narrower than 60 pixels, however narrow the card is.
            var box = new Rectangle(InfoWidth,
                                    14,
                                    Math.Max(Width - InfoWidth - 16, 60),
                                    graphBottom - 14);
            DrawGraph(g, box);

            // --- Core strip: one bar per core. ---------------------------------
            if (_showCores && _cores.Count > 0)
                DrawCores(g, new Rectangle(box.X, box.Bottom + 8, box.Width, coreStrip));
        }

        private void DrawGraph(Graphics g, Rectangle box)
        {
            using (var path = Theme.RoundedRect(box, 8))
            using (var wash = new SolidBrush(Color.FromArgb(110, Theme.Background)))
            using (var edge = new Pen(Theme.Border))
            {
                g.FillPath(wash, path);
                g.DrawPath(edge, path);
            }

            // Guide lines at 25/50/75 — a graph without a scale is just a squiggle.
            using (var guide = new Pen(Color.FromArgb(60, Theme.Border)) { DashStyle = DashStyle.Dot })
            {
                for (int pct = 1; pct <= 3; pct++)
                {
                    // Quarter lines are measured up from the bottom; at a height of 114 they sit
                    // 28, 57 and 85 pixels above it, using integer division.
                    int y = box.Bottom - (box.Height * pct / 4);
                    g.DrawLine(guide, box.X + 6, y, box.Right - 6, y);
                }
            }
            TextRenderer.DrawText(g, "100%", Theme.FontLabel, new Point(box.X + 8, box.Y + 6),
                Theme.TextFaint, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, L("last minute", "último minuto"), Theme.FontLabel, new Point(box.X + 8, box.Bottom - 16),
                Theme.TextFaint, TextFormatFlags.NoPadding);

            // A line needs two points, so with zero or one sample only the frame, guides and
            // labels are drawn.
            if (_history.Count < 2) return;

            // Inset, so the line never draws over the border.
            var plot = Rectangle.Inflate(box, -4, -6);
            // The spacing comes from HistoryLength, not the current count, so a full 60 samples
            // span the plot exactly; a 200-pixel plot gives about 3.39 pixels per step.
            float step = plot.Width / (float)(HistoryLength - 1);

            var points = new PointF[_history.Count];
            for (int i = 0; i < _history.Count; i++)
            {
                // Right-aligned, so when the history is shorter than a minute the
                // line grows in from the right edge.
                float x = plot.Right - (_history.Count - 1 - i) * step;
                // Values are clamped to 0–100 before scaling, so 50 lands halfway up and
                // out-of-range readings stay inside the plot.
                float y = plot.Bottom - (float)(Math.Clamp(_history[i], 0, 100) / 100.0 * plot.Height);
                points[i] = new PointF(x, y);
            }

            // The area under the line.
            using (var area = new GraphicsPath())
            {
                area.AddLines(points);
                // The fill shape runs from the last point down to the baseline, back along it to
                // the first point's x, then closes up to the first point.
                area.AddLine(points[^1], new PointF(points[^1].X, plot.Bottom));
                area.AddLine(new PointF(points[^1].X, plot.Bottom), new PointF(points[0].X, plot.Bottom));
                area.CloseFigure();
                using var fill = new LinearGradientBrush(plot,
                    Color.FromArgb(110, Theme.Accent), Color.FromArgb(8, Theme.Accent), LinearGradientMode.Vertical);
                g.FillPath(fill, area);
            }

            using (var line = new Pen(Theme.Accent, 2f) { LineJoin = LineJoin.Round })
                g.DrawLines(line, points);

            // ...and the dot on the live reading, so "now" is never a guess.
            var now = points[^1];
            using (var dot = new SolidBrush(Theme.Accent))
                g.FillEllipse(dot, now.X - 4, now.Y - 4, 8, 8);
        }

        private void DrawCores(Graphics g, Rectangle strip)
        {
            int n = _cores.Count;
            // Bars thinner than three pixels are not drawn.
            float w = (strip.Width - 4f * (n - 1)) / n;
            // For example, 200 pixels with 8 cores gives (200 − 28) / 8 = 21.5-pixel bars, while
            // 40 cores on 200 pixels gives 1.1 and the strip is skipped.
            if (w < 3) return;

            using var track = new SolidBrush(Theme.Border);
            using var fill = new SolidBrush(Theme.Accent);

            for (int i = 0; i < n; i++)
            {
                float x = strip.X + i * (w + 4f);
                var bar = new RectangleF(x, strip.Y, w, strip.Height);
                g.FillRectangle(track, bar);

                float h = (float)(Math.Clamp(_cores[i], 0, 100) / 100.0 * strip.Height);
                // A reading too small to reach half a pixel leaves only the grey track visible.
                if (h > 0.5f)
                {
                    // One brush is reused and recoloured for each bar; a core at 90 or above is
                    // drawn in the danger colour.
                    fill.Color = _cores[i] >= 90 ? Theme.Danger : Theme.Accent;
                    g.FillRectangle(fill, x, strip.Bottom - h, w, h);
                }
            }
        }
    }
}
