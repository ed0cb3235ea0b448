/*
 * Builds a profile of the machine, turns it into a list of suggestions, and applies the ones the
 * user picks. BuildProfile gathers memory, system-drive space, SSD status, GPU name, junk size and
 * the active power plan. The Add*Recommendations methods read that profile and append suggestions
 * that either point at a catalog tweak through TweakId or carry their own CustomApply action.
 * Analyze(profile) then drops the tweak-backed suggestions that are unsupported or already in the
 * desired state. Apply runs every chosen tweak in one TweakEngine batch and afterwards each custom
 * action in turn; ScanDrivers builds a separate driver suggestion on demand.
 */
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Reads the state of the machine (hardware, Windows state, junk sizes, registry settings) and proposes
/// concrete actions, each one traced to why it was suggested. Spies nothing and changes nothing until the
/// user confirms a suggestion.
/// </summary>
internal static class AnalyzerService
{
    /// <summary>
    /// Registry class key whose numbered subkeys DetectGpu reads for each adapter's DriverDesc.
    /// </summary>
    private const string DisplayClassKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// The full "Optimize for me" analysis. The profile scans themselves are the heaviest part — the
    /// junk sizes walk folder trees — so building it costs seconds and must run off the UI thread;
    /// the caller awaits the result.
    /// </summary>
    internal static AnalysisResult Analyze()
    {
        // Passing measureJunk: true walks every default cleaner target and reads the active power
        // plan, so the profile used here is complete.
        var result = Analyze(BuildProfile(measureJunk: true));
        Logger.Info($"Analyzer: {result.Recommendations.Count} recommendation(s), {result.AlreadyOptimized} already optimized");
        return result;
    }

    /// <summary>
    /// Just the recommended system tweaks — for launch-time automation that must not wait for the
    /// whole analysis or scan anything.
    /// </summary>
    internal static IReadOnlyList<Recommendation> RecommendTweaks()
        => Analyze(BuildProfile(measureJunk: false)).Recommendations.Where(r => r.TweakId != null).ToList();

    /// <summary>
    /// Shared by both entry points: collects every candidate, then keeps only what still needs
    /// doing.
    /// </summary>
    private static AnalysisResult Analyze(SystemProfile profile)
    {
        var recommendations = new List<Recommendation>();
        AddStorageRecommendations(profile, recommendations);
        AddMemoryRecommendations(profile, recommendations);
        AddGpuRecommendations(profile, recommendations);
        AddPowerRecommendations(profile, recommendations);
        AddPrivacyRecommendations(recommendations);
        AddResponsivenessRecommendations(recommendations);

        var alreadyOptimized = 0;
        var pending = new List<Recommendation>();
        foreach (var recommendation in recommendations)
        {
            // Custom-action suggestions have no tweak state to compare, so they are always kept.
            if (recommendation.TweakId is null)
            {
                pending.Add(recommendation);
                continue;
            }

            var tweak = TweakCatalog.All.FirstOrDefault(t => t.Id == recommendation.TweakId);
            // A tweak id missing from the catalog or unsupported on this Windows build drops the
            // suggestion silently; it is neither counted nor shown.
            if (tweak is null || !tweak.SupportsCurrentWindows(SystemInfo.WindowsBuild))
                continue;

            // A tweak already at DesiredState counts toward AlreadyOptimized instead of being
            // offered again.
            if (TweakEngine.GetState(tweak) == recommendation.DesiredState)
                alreadyOptimized++;
            else
                pending.Add(recommendation);
        }

        // OrderBy sorts by the numeric order of RecommendationImpact and is stable, so suggestions
        // with equal impact keep the order the Add* methods appended them.
        return new AnalysisResult(profile,
            pending.OrderBy(r => r.Impact).ToList(),
            alreadyOptimized);
    }

    /// <summary>
    /// A "make it faster" suggestion backed by a catalog tweak, titled like the tweak itself.
    /// </summary>
    private static Recommendation ForTweak(string id, string tweakId,
        RecommendationImpact impact, Text reason)
        => new()
        {
            Id = id,
            Title = TweakCatalog.All.First(t => t.Id == tweakId).Title,
            Reason = reason,
            Impact = impact,
            TweakId = tweakId,
        };

    /// <summary>
    /// With measureJunk false the profile has JunkBytes 0, an empty plan name and an unknown
    /// PowerPlanFast. The rec.clean suggestion is then never made, and the power-plan suggestion is
    /// made but later dropped by RecommendTweaks because it has no TweakId.
    /// </summary>
    private static SystemProfile BuildProfile(bool measureJunk)
    {
        // Total physical bytes converted to GiB with one decimal, e.g. 17,179,869,184 becomes
        // 16.0; a null memory status gives 0.
        var ramGb = Math.Round((long)(Native.GetMemoryStatus()?.TotalPhys ?? 0) / 1024d / 1024d / 1024d, 1);

        double freeGb = 0, totalGb = 0;
        try
        {
            // The root of the system directory is measured, e.g. C:\Windows\System32 gives C:\. An
            // empty system path falls back to "/", and a null root falls back to C:\.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } system ? system : "/") ?? "C:\\");
            freeGb = Math.Round(drive.AvailableFreeSpace / 1024d / 1024d / 1024d, 1);
            totalGb = Math.Round(drive.TotalSize / 1024d / 1024d / 1024d, 1);
        }
        catch (Exception ex) { Logger.Error("AnalyzerService.BuildProfile(drive)", ex); }

        // The loop runs even when measureJunk is false, but then it adds nothing and junk stays 0.
        var junk = 0L;
        foreach (var target in CleanerService.Targets)
            if (measureJunk && CleanerService.CheckedByDefault(target))
                junk += CleanerService.Scan(target).Bytes;

        var plan = measureJunk ? PowerPlanService.Active() : null;

        // DriveIncursSeekPenalty on disk 0 returning true means a spinning drive, so IsSsd is its
        // negation. Null leaves IsSsd unknown, and then no SSD suggestions are made.
        return new SystemProfile(
            IsSsd: Native.DriveIncursSeekPenalty(0) is { } spin ? !spin : null,
            RamGb: ramGb,
            FreeGb: freeGb,
            TotalGb: totalGb,
            GpuName: DetectGpu(),
            PowerPlanName: plan?.Name ?? string.Empty,
            JunkBytes: junk,
            PowerPlanFast: plan is { } p ? PowerPlanService.IsFast(p) : null);
    }

    /// <summary>The first display adapter's name that isn't a software adapter.</summary>
    private static string DetectGpu()
    {
        // Only subkeys 0000 to 0005 are checked. The first with a non-empty DriverDesc that is not
        // a software adapter wins, so an empty result means none qualified.
        for (var index = 0; index < 6; index++)
        {
            var sub = $@"{DisplayClassKey}\{index:0000}";
            if (RegistryHelper.GetValue(sub, "DriverDesc") is string d && d.Length > 0
                && !SystemInfo.IsSoftwareDisplayAdapter(sub, d))
            {
                return d;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// A plain case-insensitive substring test, so any name containing one of these four words
    /// counts. An empty GpuName matches none.
    /// </summary>
    private static bool IsDedicatedGpu(string name)
        => name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Arc", StringComparison.OrdinalIgnoreCase);

    private static void AddStorageRecommendations(SystemProfile profile, List<Recommendation> list)
    {
        // Only an IsSsd of true triggers these; false and unknown both skip them.
        if (profile.IsSsd == true)
        {
            list.Add(ForTweak("rec.sysmain", "perf.sysmain", RecommendationImpact.High,
                new Text("Your Windows drive is an SSD: loading programs ahead of time hardly helps on it and only wears the drive.",
                         "O disco do seu Windows é SSD: nele, carregar programas com antecedência quase não ajuda e só gasta o disco.")));
            list.Add(ForTweak("rec.prefetcher", "perf.prefetcher", RecommendationImpact.Medium,
                new Text("On an SSD like yours, those quick-start files cost disk writes without making anything open faster.",
                         "Num SSD como o seu, esses arquivos de abertura rápida gastam o disco sem fazer nada abrir mais depressa.")));
            list.Add(ForTweak("rec.lastaccess", "system.ntfs-last-access", RecommendationImpact.Medium,
                new Text("Avoids a write to the disk every time a file is merely read.",
                         "Evita uma gravação no disco toda vez que um arquivo é só lido.")));
        }

        // Threshold is 1 GiB, 1,073,741,824 bytes, of junk found across the default cleaner
        // targets.
        if (profile.JunkBytes > 1024L * 1024 * 1024)
        {
            list.Add(new Recommendation
            {
                Id = "rec.clean",
                Title = new Text("Clean temporary files", "Limpar arquivos temporários"),
                Reason = new Text(
                    $"Found {SystemInfo.FormatBytes(profile.JunkBytes)} of leftover files: temporary files and what updates left behind.",
                    $"Achei {SystemInfo.FormatBytes(profile.JunkBytes)} de arquivos sobrando: temporários e sobras de atualização."),
                Impact = RecommendationImpact.High,
                CustomApply = () =>
                {
                    // Each default target is scanned again at apply time, just before Clean,
                    // rather than reusing the measurement taken in BuildProfile.
                    foreach (var target in CleanerService.Targets)
                        if (CleanerService.CheckedByDefault(target))
                        {
                            CleanerService.Scan(target);
                            CleanerService.Clean(target);
                        }
                },
            });
        }

        // An unknown total size counts as a ratio of 1, so no hibernation suggestion is made when
        // the drive couldn't be read. Example: 50 GB free of 238 GB gives about 0.21, below 0.25,
        // so it is suggested.
        var freeRatio = profile.TotalGb > 0 ? profile.FreeGb / profile.TotalGb : 1;
        if (freeRatio < 0.25)
        {
            list.Add(ForTweak("rec.hibernation", "perf.hibernation", RecommendationImpact.High,
                new Text($"Only {profile.FreeGb} GB free on the disk — deleting the hibernation file gives back up to about {profile.RamGb} GB.",
                         $"Só {profile.FreeGb} GB livres no disco — apagar o arquivo da hibernação devolve até uns {profile.RamGb} GB.")));
        }
    }

    /// <summary>
    /// RamGb is rounded to one decimal, so 7.9 GB falls below the 8 GB cut and gets no suggestion.
    /// </summary>
    private static void AddMemoryRecommendations(SystemProfile profile, List<Recommendation> list)
    {
        if (profile.RamGb >= 8)
        {
            list.Add(ForTweak("rec.svchost", "perf.svchost-split", RecommendationImpact.Medium,
                new Text($"With {profile.RamGb} GB of memory, putting Windows services together in fewer processes uses less of it.",
                         $"Com {profile.RamGb} GB de memória, juntar os serviços do Windows em menos processos gasta menos dela.")));
        }
    }

    private static void AddGpuRecommendations(SystemProfile profile, List<Recommendation> list)
    {
        // Without a matching GPU name none of the four gaming and network suggestions below are
        // made.
        if (!IsDedicatedGpu(profile.GpuName)) return;

        list.Add(ForTweak("rec.gamedvr", "gaming.game-dvr", RecommendationImpact.High,
            new Text($"This PC has a graphics card for games ({profile.GpuName}): recording the match in the background costs FPS.",
                     $"Este PC tem placa de vídeo pra jogos ({profile.GpuName}): gravar a partida em segundo plano custa FPS.")));
        list.Add(ForTweak("rec.fso", "gaming.fullscreen-optimizations", RecommendationImpact.Medium,
            new Text("Lets a game take the whole screen for itself, which can lower the delay of your commands.",
                     "Deixa o jogo ficar com a tela inteira só pra ele, o que pode diminuir o atraso dos comandos.")));
        list.Add(ForTweak("rec.gamespriority", "gaming.games-task-priority", RecommendationImpact.Medium,
            new Text("Asks Windows for more processor and graphics card priority for games.",
                     "Pede pro Windows mais prioridade de processador e de placa de vídeo pros jogos.")));
        list.Add(ForTweak("rec.netthrottle", "net.throttling", RecommendationImpact.Medium,
            new Text("Windows holds the network back while sound or video is playing; online games do better without that limit.",
                     "O Windows segura a rede enquanto tem som ou vídeo tocando; jogo online vai melhor sem esse limite.")));
    }

    /// <summary>
    /// Fallback names matched as substrings when the plan's speed is unknown, e.g. "Ultimate
    /// Performance" matches "Ultimate".
    /// </summary>
    private static readonly string[] HighPerformancePlanNames =
        ["High performance", "Alto desempenho", "Ultimate", "Desempenho máximo", "AldaLor Max"];

    private static void AddPowerRecommendations(SystemProfile profile, List<Recommendation> list)
    {
        // A known PowerPlanFast decides on its own: false adds the suggestion even when the name
        // matches. Only a null value falls back to name matching, and an empty name matches
        // nothing.
        if (profile.PowerPlanFast
            ?? HighPerformancePlanNames.Any(name => profile.PowerPlanName.Contains(name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        list.Add(new Recommendation
        {
            Id = "rec.powerplan",
            Title = new Text("Switch to a high-performance power plan", "Mudar para um plano de alto desempenho"),
            Reason = new Text(
                $"The power plan in use is \"{profile.PowerPlanName}\" — the AldaLor Max plan stops the processor from holding back.",
                $"O plano de energia em uso é \"{profile.PowerPlanName}\" — o plano AldaLor Max não deixa o processador segurar a velocidade."),
            Impact = RecommendationImpact.High,
            CustomApply = PowerPlanService.ActivateMaxPlan,
        });
    }

    /// <summary>
    /// Asks Windows Update whether any drivers are waiting; the result folds into the same
    /// recommendation list so the user can pick them in the same dialog as the tweaks. Null when
    /// there's nothing to update — WU unavailable or the machine already current.
    /// </summary>
    internal static Recommendation? ScanDrivers()
    {
        // Any exception from the scan is logged and treated the same as having nothing to offer.
        DriverScanResult result;
        try
        {
            result = DriverUpdateService.Scan();
        }
        catch (Exception ex)
        {
            Logger.Error("AnalyzerService.ScanDrivers", ex);
            return null;
        }

        if (!result.Ok || result.Updates.Count == 0)
            return null;

        // The ids are captured now, so the install later targets exactly the updates listed in
        // this suggestion.
        var ids = result.Updates.Select(u => u.Id).ToList();
        // At most three titles are named, e.g. five updates give "A, B, C…" under the title
        // "Update 5 driver(s)".
        var names = string.Join(", ", result.Updates.Take(3).Select(u => u.Title));
        if (result.Updates.Count > 3)
            names += "…";

        return new Recommendation
        {
            Id = "rec.drivers",
            Title = new Text($"Update {result.Updates.Count} driver(s)", $"Atualizar {result.Updates.Count} driver(s)"),
            Reason = new Text(
                $"Windows Update has these waiting: {names}",
                $"O Windows Update tem estes esperando: {names}"),
            Impact = RecommendationImpact.High,
            CustomApply = () => DriverUpdateService.Install(ids),
        };
    }

    /// <summary>
    /// Suggests the privacy switches, one recommendation each, with a reason written from what the
    /// switch does in the end.
    /// </summary>
    private static void AddPrivacyRecommendations(List<Recommendation> list)
    {
        // All four are added regardless of the profile; Analyze later removes the ones already
        // set.
        foreach (var (id, tweakId, reason) in new[]
        {
            ("rec.telemetry", "privacy.telemetry", new Text(
                "Windows is sending Microsoft the full set of data about how this PC is used.",
                "O Windows está mandando pra Microsoft o conjunto completo de dados de uso deste PC.")),
            ("rec.adid", "privacy.advertising-id", new Text(
                "Apps can follow you around the system with an advertising code that is yours alone.",
                "Os apps conseguem te seguir pelo sistema com um código de anúncios que é só seu.")),
            ("rec.startads", "privacy.start-menu-ads", new Text(
                "Windows installs partner apps on its own and shows suggestions in the Start menu.",
                "O Windows instala apps de parceiros por conta própria e mostra sugestões no menu Iniciar.")),
            ("rec.activity", "privacy.activity-history", new Text(
                "What you open is noted down and sent to your Microsoft account.",
                "O que você abre é anotado e mandado pra sua conta Microsoft.")),
        })
        {
            list.Add(ForTweak(id, tweakId, RecommendationImpact.Medium, reason));
        }
    }

    /// <summary>
    /// Added unconditionally at Low impact; their current state alone decides whether they are
    /// shown.
    /// </summary>
    private static void AddResponsivenessRecommendations(List<Recommendation> list)
    {
        list.Add(ForTweak("rec.menudelay", "perf.menu-delay", RecommendationImpact.Low,
            new Text("Windows waits almost half a second before opening each menu; without it everything feels quicker.",
                     "O Windows espera quase meio segundo pra abrir cada menu; sem isso tudo parece mais rápido.")));
        list.Add(ForTweak("rec.startupdelay", "perf.startup-delay", RecommendationImpact.Low,
            new Text("Skips the pause Windows makes before opening the programs that start with it.",
                     "Pula a pausa que o Windows faz antes de abrir os programas que iniciam junto com ele.")));
        list.Add(ForTweak("rec.errorreporting", "privacy.error-reporting", RecommendationImpact.Low,
            new Text("Crash reports stop being sent to Microsoft.",
                     "Os relatórios de falha deixam de ser mandados pra Microsoft.")));
    }

    /// <summary>Executes the chosen recommendations; returns the registry result for an honest report.</summary>
    internal static TweakApplyResult Apply(IReadOnlyList<Recommendation> chosen)
    {
        // Keyed by TweakId, so if two chosen suggestions share a tweak the later one's
        // DesiredState wins.
        var desired = new Dictionary<string, bool>();
        foreach (var recommendation in chosen)
        {
            if (recommendation.TweakId is not null)
                desired[recommendation.TweakId] = recommendation.DesiredState;
        }

        // All tweak changes go to TweakEngine in one call. With none chosen, an all-zero result
        // with no restarts is returned instead.
        var result = desired.Count > 0
            ? TweakEngine.ApplyChanges(desired)
            : new TweakApplyResult(0, 0, RestartRequired: false, ExplorerRestartRequired: false);

        // Custom actions run after the tweaks, in the order chosen. A failing action is logged and
        // the rest still run.
        foreach (var recommendation in chosen)
        {
            if (recommendation.CustomApply is null) continue;
            try { recommendation.CustomApply(); }
            catch (Exception ex) { Logger.Error($"AnalyzerService.Apply({recommendation.Id})", ex); }
        }

        // The returned result reflects only the tweak batch; custom actions and their failures are
        // not counted in it.
        return result;
    }
}
