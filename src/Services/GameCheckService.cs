/*
 * Estimates a PC's CPU, GPU and RAM as relative scores and grades the machine against a built-in
 * list of games. Measure cleans the CPU name from SystemInfo and scores it with regex rules, keeps
 * the highest-scoring display adapter found in the registry, and reads total physical memory into
 * a PcScore. Judge then takes one GameSpec and that PcScore, finds the highest tier whose three
 * thresholds are all met, and names the component furthest from the next tier. All statics are
 * read-only, so one Measure result can be reused for every game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>The user's PC as relative scores — comparable to the per-game requirement scales.</summary>
internal sealed record PcScore(
    string CpuName, int Cpu, string GpuName, int Gpu, double RamGb,
    bool CpuKnown, bool GpuKnown);

/// <summary>How a PC does on one game.</summary>
internal sealed record GameVerdict(GameSpec Game, TierReached Tier, Bottleneck Limit);

internal static class GameCheckService
{
    // ---------------------------------------------------------------- catalog

    /// <summary>The games checked, each with its Minimum/Recommended/High requirements.</summary>
    internal static IReadOnlyList<GameSpec> Games { get; } =
    [
        new("VALORANT", new("Tactical shooter", "FPS tático"),
            new(35, 8, 4, new("30 FPS", "30 FPS")),
            new(50, 12, 4, new("60 FPS", "60 FPS")),
            new(100, 55, 8, new("144+ FPS", "144+ FPS"))),

        new("League of Legends", new("MOBA", "MOBA"),
            new(30, 8, 4, new("Playable", "Jogável")),
            new(60, 25, 8, new("60 FPS", "60 FPS")),
            new(95, 60, 8, new("144+ FPS", "144+ FPS"))),

        new("Counter-Strike 2", new("Tactical shooter", "FPS tático"),
            new(45, 25, 8, new("Low", "Baixo")),
            new(95, 100, 16, new("High, 1080p", "Alto, 1080p")),
            new(170, 225, 16, new("240+ FPS", "240+ FPS"))),

        new("Fortnite", new("Battle royale", "Battle royale"),
            new(45, 8, 8, new("Performance mode", "Modo desempenho")),
            new(60, 50, 16, new("Medium", "Médio")),
            new(125, 225, 16, new("Epic", "Épico"))),

        new("Minecraft", new("Sandbox", "Sandbox"),
            new(45, 8, 4, new("Playable", "Jogável")),
            new(70, 30, 8, new("Smooth", "Liso")),
            new(110, 100, 16, new("Shaders", "Com shaders"))),

        new("GTA V", new("Open world", "Mundo aberto"),
            new(30, 8, 4, new("Low", "Baixo")),
            new(62, 30, 8, new("Medium", "Médio")),
            new(95, 100, 16, new("Very high", "Muito alto"))),

        new("Apex Legends", new("Battle royale", "Battle royale"),
            new(55, 12, 6, new("Low", "Baixo")),
            new(65, 75, 8, new("High", "Alto")),
            new(110, 165, 16, new("144 FPS", "144 FPS"))),

        new("Call of Duty: Warzone", new("Battle royale", "Battle royale"),
            new(80, 50, 8, new("Low", "Baixo")),
            new(100, 170, 16, new("High", "Alto")),
            new(125, 270, 16, new("Competitive 144+", "Competitivo 144+"))),

        new("Marvel Rivals", new("Hero shooter", "Hero shooter"),
            new(80, 100, 16, new("Low", "Baixo")),
            new(120, 140, 16, new("Medium", "Médio")),
            new(150, 225, 16, new("High", "Alto"))),

        new("Rocket League", new("Sports", "Esporte"),
            new(35, 8, 4, new("Low", "Baixo")),
            new(60, 30, 8, new("High", "Alto")),
            new(95, 90, 8, new("144+ FPS", "144+ FPS"))),

        new("Roblox", new("Platform", "Plataforma"),
            new(20, 5, 4, new("Playable", "Jogável")),
            new(60, 25, 8, new("High", "Alto")),
            new(90, 60, 8, new("Max graphics", "Gráfico máximo"))),

        new("Cyberpunk 2077", new("RPG", "RPG"),
            new(100, 100, 12, new("Low, 1080p", "Baixo, 1080p")),
            new(170, 160, 16, new("High, 1080p", "Alto, 1080p")),
            new(200, 290, 16, new("Ultra + ray tracing", "Ultra + ray tracing"))),
    ];

    // ---------------------------------------------------------------- scoring

    /// <summary>
    /// Relative scores, roughly comparable to the scores the requirement lines are written in
    /// (GTX 1060 = 100, 9th-gen Core i5 = 100). Derived from the CPU/GPU family and generation only, so
    /// a model that matches no rule is flagged <c>Cpu/GpuKnown = false</c>.
    /// </summary>
    internal static PcScore Measure()
    {
        // Cleaning runs before scoring, and the cleaned name is also what gets logged and stored.
        // For example "Intel(R) Core(TM) i5-9400F CPU @ 2.90GHz" loses "(R)", "(TM)", "CPU" and "@
        // 2.90GHz" and becomes "Intel Core i5-9400F".
        string cpuName = CleanCpuName(SystemInfo.CpuName);
        (int cpu, bool cpuKnown) = ScoreCpu(cpuName);

        (string gpuName, int gpu, bool gpuKnown) = DetectGpu();

        // When the memory query returns null, RAM is recorded as 0. With the slack that gives 0.6
        // GB, which is below every tier's RAM requirement in the catalog.
        Native.MemoryStatusEx? mem = Native.GetMemoryStatus();
        // TotalPhys is in bytes, so this converts to GiB with one decimal. For example
        // 16,540,000,000 bytes gives 15.4, which still passes a 16 GB tier once Judge adds its
        // slack.
        double ramGb = mem is null ? 0
            : Math.Round(mem.Value.TotalPhys / 1024.0 / 1024.0 / 1024.0, 1);

        // Guessed scores are tagged in the log so a wrong verdict can be traced back to a fallback
        // rule.
        Logger.Info($"Game check: CPU {cpuName} = {cpu}{(cpuKnown ? "" : " (guess)")}, " +
                    $"GPU {gpuName} = {gpu}{(gpuKnown ? "" : " (guess)")}, RAM {ramGb} GB");

        return new PcScore(cpuName, cpu, gpuName, gpu, ramGb, cpuKnown, gpuKnown);
    }

    /// <summary>How a PC meets one game's Minimum/Recommended/High.</summary>
    internal static GameVerdict Judge(GameSpec game, PcScore pc)
    {
        // The 0.6 GB slack lets a machine reporting slightly under its nominal RAM still pass, for
        // example 15.4 + 0.6 = 16.0 meets a 16 GB tier. The bottleneck's memory ratio below uses the
        // same slack, so the verdict and the bottleneck always agree.
        static bool Meets(PcScore pc, GameTier tier) =>
            pc.Cpu >= tier.Cpu && pc.Gpu >= tier.Gpu && pc.RamGb + 0.6 >= tier.RamGb;

        // Tiers are tested from High down and the first one met wins. A PC that meets none of them
        // gets None.
        TierReached tier = Meets(pc, game.High) ? TierReached.High
            : Meets(pc, game.Recommended) ? TierReached.Recommended
            : Meets(pc, game.Minimum) ? TierReached.Minimum
            : TierReached.None;

        // What the PC still needs for the next tier — for "what's holding you back".
        GameTier target = tier switch
        {
            TierReached.None => game.Minimum,
            TierReached.Minimum => game.Recommended,
            _ => game.High,
        };

        // A PC already at High has no next tier, so its bottleneck stays None.
        Bottleneck limit = Bottleneck.None;
        if (tier != TierReached.High)
        {
            // Equal ratios keep GPU over CPU over RAM, the order people expect to hear.
            double cpuRatio = pc.Cpu / (double)Math.Max(target.Cpu, 1);
            // Each ratio is the PC's value over the target's, with the divisor floored at 1. For
            // example a GPU score of 45 against a High requirement of 55 gives about 0.82.
            double gpuRatio = pc.Gpu / (double)Math.Max(target.Gpu, 1);
            double ramRatio = (pc.RamGb + 0.6) / Math.Max(target.RamGb, 1);
            // Min returns one of the three ratios unchanged, so the exact equality tests below
            // always find the one it came from. Example: a PC with CPU 80, GPU 45 and RAM 15.4 on
            // VALORANT reaches Recommended. Against High the ratios are 0.80 for CPU, 0.82 for GPU
            // and 2.0 for RAM, so the CPU is the bottleneck.
            double worst = Math.Min(cpuRatio, Math.Min(gpuRatio, ramRatio));
            limit = worst >= 1 ? Bottleneck.None
                : worst == gpuRatio ? Bottleneck.Gpu
                : worst == cpuRatio ? Bottleneck.Cpu : Bottleneck.Ram;
        }

        return new GameVerdict(game, tier, limit);
    }

    // -------------------------------------------------------------- detection

    // "(R)"/"(TM)" marks and the " with Radeon ..." suffix carry nothing the name doesn't.
    private static readonly Regex CpuNoise = new(
        @"\((R|TM)\)|\bCPU\b|\bwith Radeon.*$|\d+-Core Processor|@\s*[\d.]+\s*GHz",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Removing the noise leaves runs of spaces behind, so runs of two or more collapse to one and
    /// the ends are trimmed. An AMD name such as "AMD Ryzen 5 5600X 6-Core Processor" becomes "AMD
    /// Ryzen 5 5600X".
    /// </summary>
    private static string CleanCpuName(string name) =>
        Regex.Replace(CpuNoise.Replace(name, string.Empty), @"\s{2,}", " ").Trim();

    // Core i3/i5/i7/i9 scored by tier and generation; a 9th-gen i5 is 100, like the GTX 1060.
    private static readonly Regex IntelCore = new(@"i([3579])-(\d{4,5})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches names like "Ultra 7 155H", capturing the tier digit and a three-digit model.
    /// </summary>
    private static readonly Regex IntelUltra = new(@"Ultra\s+([579])\s+(\d{3})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The first model digit is captured on its own because it selects the generation factor, and
    /// an optional "PRO" is skipped. In "Ryzen 7 7840HS" the tier is 7 and the model digit is 7.
    /// </summary>
    private static readonly Regex RyzenRegex = new(@"Ryzen\s+([3579])\s+(?:PRO\s+)?(\d)(\d{3})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Rules are tried in order: Intel Core, then Core Ultra, then Ryzen, and the first match
    /// returns Known = true. If none match, the score is 9 per logical processor clamped to 25–120.
    /// For example 8 threads give 72, while 16 threads would give 144 and are clamped to 120.
    /// </summary>
    internal static (int Score, bool Known) ScoreCpu(string name)
    {
        Match m = IntelCore.Match(name);
        if (m.Success)
        {
            // Subtracting '0' turns the captured digit character into its number.
            int tier = m.Groups[1].Value[0] - '0';
            string num = m.Groups[2].Value;
            // 4 or 5 digits, matching the two sizes Intel writes the model in ("9700K", "10600K").
            // A 4-digit model starting with 1 ("1165G7", "1235U") is a 10th-gen or later laptop part.
            int generation = num.Length == 5 || num[0] == '1' ? int.Parse(num[..2]) : num[0] - '0';
            // The generation comes from the model number. "i7-10700K" has five digits, so it is
            // generation 10 and scores 122 × 1.08 = 131.76, rounded to 132. "i5-9400F" is
            // generation 9 and scores exactly 100. "i5-1135G7" starts with 1, so it is generation
            // 11 and scores 120. The regex only allows 3, 5, 7 or 9, so the default arm is i9.
            int baseScore = tier switch { 3 => 72, 5 => 100, 7 => 122, _ => 140 };
            double genFactor = generation switch
            {
                <= 2 => 0.55, 3 => 0.62, 4 => 0.70, 5 => 0.72, 6 => 0.78, 7 => 0.82, 8 => 0.95,
                9 => 1.00, 10 => 1.08, 11 => 1.20,
                12 => 1.45, 13 => 1.60, _ => 1.65,
            };
            // Rounding is to the nearest integer, so the score is an int on the same scale as the
            // requirement lines.
            return ((int)Math.Round(baseScore * genFactor), true);
        }

        m = IntelUltra.Match(name);
        if (m.Success)
        {
            int tier = m.Groups[1].Value[0] - '0';
            // Tier 9 lands on the default arm. For example "Ultra 7" scores 122 × 1.62 = 197.64,
            // which rounds to 198.
            int baseScore = tier switch { 5 => 100, 7 => 122, _ => 140 };
            return ((int)Math.Round(baseScore * 1.62), true); // Ultra ≈ 13th-gen equivalent
        }

        m = RyzenRegex.Match(name);
        if (m.Success)
        {
            int tier = m.Groups[1].Value[0] - '0';
            int model = m.Groups[2].Value[0] - '0';
            // Example: "Ryzen 5 5600X" has tier 5 and model digit 5, so it scores 100 × 1.35 =
            // 135.
            int baseScore = tier == 3 ? 75 : tier == 5 ? 100 : tier == 7 ? 118 : 132;
            double genFactor = model switch
            {
                1 => 0.80, 2 => 0.90, 3 => 1.10, 4 => 1.05, 5 => 1.35, 6 => 1.30, 7 => 1.60, 8 => 1.50, _ => 1.80,
            };
            // Any model digit without its own arm, 9 among them, takes the factor 1.80.
            return ((int)Math.Round(baseScore * genFactor), true);
        }

        // Nothing matched — guess from the logical processor count.
        return (Math.Clamp(Environment.ProcessorCount * 9, 25, 120), false);
    }

    /// <summary>
    /// These scores use the same scale as the per-game GPU requirements. The order of entries here
    /// does not affect matching, because ScoreGpu sorts by name length on every call.
    /// </summary>
    private static readonly (string Name, int Score)[] GpuTable =
    [
        ("RTX 5090", 520), ("RTX 5080", 400), ("RTX 5070 Ti", 370), ("RTX 5070", 320),
        ("RTX 5060 Ti", 250), ("RTX 5060", 220), ("RTX 4090", 440), ("RTX 4080 SUPER", 370),
        ("RTX 4080", 360), ("RTX 4070 Ti SUPER", 330), ("RTX 4070 Ti", 315), ("RTX 4070 SUPER", 300),
        ("RTX 4070", 270), ("RTX 4060 Ti", 225), ("RTX 4060", 190), ("RTX 3090 Ti", 320),
        ("RTX 3090", 300), ("RTX 3080 Ti", 290), ("RTX 3080", 270), ("RTX 3070 Ti", 235),
        ("RTX 3070", 225), ("RTX 3060 Ti", 200), ("RTX 3060", 170), ("RTX 3050", 125),
        ("RTX 2080 Ti", 230), ("RTX 2080 SUPER", 200), ("RTX 2080", 190), ("RTX 2070 SUPER", 180),
        ("RTX 2070", 165), ("RTX 2060 SUPER", 160), ("RTX 2060", 140),
        ("GTX 1660 Ti", 120), ("GTX 1660 SUPER", 120), ("GTX 1660", 110), ("GTX 1650 SUPER", 90),
        ("GTX 1650", 70), ("GTX 1080 Ti", 190), ("GTX 1080", 155), ("GTX 1070 Ti", 145),
        ("GTX 1070", 130), ("GTX 1060", 100), ("GTX 1050 Ti", 55), ("GTX 1050", 45), ("GT 1030", 25),
        ("GTX 980 Ti", 105), ("GTX 980", 85), ("GTX 970", 75), ("GTX 960", 50), ("GTX 950", 40),
        ("GTX 780", 55), ("GTX 770", 45), ("GTX 760", 32), ("GTX 750 Ti", 30), ("GTX 750", 25),
        ("GTX 660", 30), ("GTX 650", 20), ("GT 730", 9), ("GT 710", 6),
        ("RX 9070 XT", 380), ("RX 9070", 340), ("RX 9060 XT", 250),
        ("RX 7900 XTX", 400), ("RX 7900 XT", 360), ("RX 7900 GRE", 320), ("RX 7800 XT", 300),
        ("RX 7700 XT", 260), ("RX 7600 XT", 205), ("RX 7600", 195),
        ("RX 6950 XT", 320), ("RX 6900 XT", 300), ("RX 6800 XT", 280), ("RX 6800", 260),
        ("RX 6750 XT", 230), ("RX 6700 XT", 220), ("RX 6700", 205), ("RX 6650 XT", 190),
        ("RX 6600 XT", 185), ("RX 6600", 165), ("RX 6500 XT", 80), ("RX 6400", 70),
        ("RX 5700 XT", 175), ("RX 5700", 160), ("RX 5600 XT", 140), ("RX 5500 XT", 100),
        ("RX 590", 105), ("RX 580", 95), ("RX 570", 85), ("RX 480", 88), ("RX 470", 75),
        ("RX 560", 40), ("RX 550", 25),
        ("Radeon 890M", 75), ("Radeon 880M", 65), ("Radeon 780M", 60), ("Radeon 760M", 45),
        ("Radeon 680M", 50), ("Vega 11", 35), ("Vega 8", 30), ("Vega 7", 30),
        ("Arc B580", 215), ("Arc B570", 190), ("Arc A770", 190), ("Arc A750", 175), ("Arc A580", 150),
        ("Arc A380", 70), ("Iris Xe", 25), ("UHD Graphics 770", 16), ("UHD Graphics 7", 14),
        ("UHD Graphics 6", 12), ("HD Graphics", 8),
    ];

    internal static (int Score, bool Matched) ScoreGpu(string name)
    {
        // Runs of whitespace are collapsed so that driver names with doubled spaces still contain
        // the single-spaced table keys.
        string normalized = Regex.Replace(name, @"\s+", " ");
        // Longest name first, so "RTX 4070" never shadows "RTX 4070 Ti".
        foreach ((string model, int score) in GpuTable.OrderByDescending(e => e.Name.Length))
        {
            // Matching is a case-insensitive substring test. "NVIDIA GeForce RTX 4070 Ti SUPER"
            // tries "RTX 4070 Ti SUPER" before "RTX 4070 Ti" and scores 330. Names of equal length
            // keep their table order because OrderByDescending is stable.
            if (normalized.Contains(model, StringComparison.OrdinalIgnoreCase))
                return (score, true);
        }

        // Radeon iGPU fallback — modern GCN/RDNA AMD with integrated graphics.
        if (normalized.Contains("Radeon", StringComparison.OrdinalIgnoreCase) &&
            normalized.Contains("Graphics", StringComparison.OrdinalIgnoreCase))
            return (30, false);

        // Any other adapter scores 10 with Matched = false, so Measure reports the GPU as a guess.
        return (10, false); // basic integrated Intel HD/UHD
    }

    /// <summary>
    /// Each adapter in this device class has a numbered subkey such as 0000 or 0001 holding its
    /// DriverDesc.
    /// </summary>
    private const string DisplayClassKey =
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Best GPU on the machine, from the display-class adapters in the registry.</summary>
    private static (string Name, int Score, bool Known) DetectGpu()
    {
        // This placeholder is returned when no adapter qualifies: name "—", score 0, Known false.
        var best = ("—", 0, false);

        // Only the subkeys 0000 through 0007 are examined.
        for (int i = 0; i < 8; i++)
        {
            // The index is padded to four digits, so i = 3 reads subkey "0003".
            string key = $@"{DisplayClassKey}\{i:0000}";
            // A subkey whose DriverDesc is missing, not a string, or empty is skipped.
            if (RegistryHelper.GetValue(key, "DriverDesc") is not string name || name.Length == 0)
                continue;
            // Software display adapters are left out here so that they cannot be picked as the
            // best GPU.
            if (SystemInfo.IsSoftwareDisplayAdapter(key, name)) continue;

            (int score, bool known) = ScoreGpu(name);
            // The comparison is strict, so among equal scores the lowest-numbered subkey wins.
            // Even an unmatched adapter scoring 10 replaces the placeholder's 0.
            if (score > best.Item2) best = (name, score, known);
        }

        return best;
    }
}
