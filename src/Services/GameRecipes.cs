/*
 * Builds a fixed set of per-game tuning recipes, each pairing catalog tweaks with a reason and
 * listing settings to change inside the game itself. Each recipe's steps are resolved against
 * TweakCatalog once, when the static list is built, and any step whose tweak isn't Safe is
 * dropped. OnThisPc guesses which recipe games are installed by matching program names from the
 * registry uninstall keys and Epic manifests, or by checking launcher folders. Missing narrows a
 * recipe to the tweaks this Windows build supports that aren't already on, and Apply hands those
 * to TweakEngine in a single batch.
 */
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.UI;

namespace AldaLor.Services;

/// <summary>One step of a <see cref="GameRecipe"/>: the tweak, and the reason this game gets it.</summary>
internal sealed record RecipeStep(TweakDefinition Tweak, Text Why);

/// <summary>One game's tuning: which tweaks help it most, and what to set inside the game.</summary>
internal sealed record GameRecipe(
    string Id,
    string Name,
    Text Kind,
    IReadOnlyList<RecipeStep> Steps,
    IReadOnlyList<Text> InGame);

/// <summary>
/// The pro recipes: per-game tuning built on what already ships. A recipe only ever
/// points the user at tweaks the catalog has — it adds no new write code path — and
/// every write it triggers goes through the same verifying <see cref="TweakEngine"/>.
/// </summary>
internal static class GameRecipes
{
    /// <summary>
    /// These reason texts must stay declared above All, because static initializers run in textual
    /// order; if one were moved below, the recipes would be built while it is still null.
    /// </summary>
    private static readonly Text GameMode = new Text(
        "Windows gives the game priority over what runs in the background.",
        "O Windows dá prioridade pro jogo sobre o que roda em segundo plano.");

    private static readonly Text NoRecording = new Text(
        "Stops Windows recording the game in the background, which costs frames.",
        "Para a gravação do jogo em segundo plano pelo Windows, que custa FPS.");

    private static readonly Text MouseAim = new Text(
        "Aim depends on muscle memory: the same hand movement must always turn the same amount.",
        "Mira depende de memória muscular: o mesmo movimento da mão tem que virar sempre o mesmo tanto.");

    private static readonly Text Foreground = new Text(
        "The processor's attention goes to the window in front — the game.",
        "A atenção do processador vai pra janela da frente — o jogo.");

    private static readonly Text NoNetCap = new Text(
        "Lifts the network limit Windows applies while sound or video is playing.",
        "Tira o limite de rede que o Windows põe enquanto toca som ou vídeo.");

    private static readonly Text GameScheduling = new Text(
        "Raises the priority Windows gives to games' processor and graphics work.",
        "Sobe a prioridade que o Windows dá ao trabalho de processador e de vídeo dos jogos.");

    /// <summary>
    /// Used only by the Minecraft recipe, where it takes the place of the network-throttling step
    /// the other recipes use.
    /// </summary>
    private static readonly Text TcpNoDelay = new Text(
        "The small pieces of data this game sends leave at once instead of waiting to be bundled.",
        "Os dados pequenos que esse jogo manda saem na hora, em vez de esperar pra serem juntados.");

    /// <summary>The recipes, with tweaks that aren't safe or aren't in the catalog left out.</summary>
    internal static IReadOnlyList<GameRecipe> All { get; } =
    [
        // ── Valorant
        Recipe("valorant", "VALORANT", new Text("Tactical shooter", "Tiro tático"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("gaming.mouse-acceleration", MouseAim),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
            ("gaming.games-task-priority", GameScheduling),
        ],
        [
            new Text("Display mode: Fullscreen.", "Modo de exibição: Tela cheia."),
            new Text("NVIDIA Reflex Low Latency: On + Boost (if your card has it).", "NVIDIA Reflex Low Latency: Ligado + Boost (se a sua placa tiver)."),
            new Text("Multithreaded Rendering: On.", "Renderização Multithread: Ligada."),
            new Text("Limit FPS in menus and in the background, not in the match.", "Limite o FPS no menu e em segundo plano, não na partida."),
        ]),

        // ── Counter-Strike 2
        Recipe("cs2", "Counter-Strike 2", new Text("Tactical shooter", "Tiro tático"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("gaming.mouse-acceleration", MouseAim),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
            ("gaming.games-task-priority", GameScheduling),
        ],
        [
            new Text("Display mode: Fullscreen.", "Modo de exibição: Tela cheia."),
            new Text("NVIDIA Reflex: Enabled + Boost (if your card has it).", "NVIDIA Reflex: Ativado + Boost (se a sua placa tiver)."),
            new Text("V-Sync off; cap the FPS a little above your monitor's refresh rate.", "V-Sync desligado; limite o FPS um pouco acima da taxa do seu monitor."),
            new Text("Shadows and effects on low make enemies easier to see and FPS steadier.", "Sombras e efeitos no baixo deixam o inimigo mais fácil de ver e o FPS mais estável."),
        ]),

        // ── Fortnite
        Recipe("fortnite", "Fortnite", new Text("Battle royale", "Battle royale"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("gaming.mouse-acceleration", MouseAim),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
            ("gaming.games-task-priority", GameScheduling),
        ],
        [
            new Text("Rendering mode: Performance, on a weak PC.", "Modo de renderização: Desempenho, em PC fraco."),
            new Text("Window mode: Fullscreen.", "Modo de janela: Tela cheia."),
            new Text("View distance on medium; shadows off.", "Distância de visão no médio; sombras desligadas."),
            new Text("Cap the FPS at your monitor's refresh rate so it stays steady.", "Limite o FPS na taxa do seu monitor pra ele ficar estável."),
        ]),

        // ── League of Legends
        Recipe("lol", "League of Legends", new Text("MOBA", "MOBA"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
        ],
        [
            new Text("Window mode: Fullscreen.", "Modo de janela: Tela cheia."),
            new Text("Frame rate cap: your monitor's refresh rate, or uncapped on a strong PC.", "Limite de quadros: a taxa do seu monitor, ou sem limite em PC forte."),
            new Text("Shadows off is the setting that frees the most FPS.", "Sombras desligadas é a opção que mais libera FPS."),
            new Text("In the client's settings: tick “Enable Low Spec Mode” and “Close client during game”.", "Nas configurações do cliente: marque “Ativar modo de baixo desempenho” e “Fechar o cliente durante a partida”."),
        ]),

        // ── Roblox
        Recipe("roblox", "Roblox", new Text("Platform", "Plataforma"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
        ],
        [
            new Text("Graphics mode: Manual, then lower the quality bar until it runs smooth.", "Modo gráfico: Manual, e baixe a barra de qualidade até rodar liso."),
            new Text("Maximum frame rate: set it to your monitor's refresh rate.", "Taxa máxima de quadros: coloque a taxa do seu monitor."),
            new Text("Fullscreen with F11.", "Tela cheia com F11."),
        ]),

        // ── Minecraft
        Recipe("minecraft", "Minecraft", new Text("Sandbox", "Sandbox"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("perf.system-responsiveness", Foreground),
            ("net.nagle", TcpNoDelay),
        ],
        [
            new Text("Render distance: 8 to 12 chunks.", "Distância de renderização: 8 a 12 chunks."),
            new Text("Graphics: Fast. Smooth lighting: off on a weak PC.", "Gráficos: Rápido. Iluminação suave: desligada em PC fraco."),
            new Text("Max framerate: your monitor's refresh rate.", "FPS máximo: a taxa do seu monitor."),
            new Text("Java edition: give it 4 GB of memory in the launcher if you have 16 GB.", "Edição Java: dê 4 GB de memória no launcher se você tem 16 GB."),
        ]),

        // ── GTA V / FiveM
        Recipe("gta", "GTA V / FiveM", new Text("Open world", "Mundo aberto"),
        [
            ("gaming.game-mode", GameMode),
            ("gaming.game-dvr", NoRecording),
            ("perf.system-responsiveness", Foreground),
            ("net.throttling", NoNetCap),
            ("gaming.games-task-priority", GameScheduling),
        ],
        [
            new Text("MSAA off — it is the heaviest setting; use FXAA.", "MSAA desligado — é a opção mais pesada; use FXAA."),
            new Text("Population density and variety at half.", "Densidade e variedade da população na metade."),
            new Text("Grass quality on normal; extended distance scaling off.", "Qualidade da grama no normal; escala de distância estendida desligada."),
            new Text("Keep video memory use below the bar the game shows.", "Mantenha o uso de memória de vídeo abaixo da barra que o jogo mostra."),
        ]),
    ];

    /// <summary>
    /// How each recipe's game shows on this PC: words in an installed program's
    /// name, and folders its launcher leaves behind.
    /// </summary>
    private static readonly Dictionary<string, (string[] Names, string[] Folders)> Traces = new()
    {
        ["valorant"] = (["valorant"], []),
        ["cs2"] = (["counter-strike 2", "counter-strike: global offensive"], []),
        ["fortnite"] = (["fortnite"], []),
        ["lol"] = (["league of legends"], []),
        ["roblox"] = (["roblox"], [@"%LOCALAPPDATA%\Roblox\Versions"]),
        ["minecraft"] = (["minecraft"],
        [
            @"%APPDATA%\.minecraft",
            @"%LOCALAPPDATA%\Packages\Microsoft.4297127D64EC6_8wekyb3d8bbwe",
            @"%LOCALAPPDATA%\Packages\Microsoft.MinecraftUWP_8wekyb3d8bbwe",
        ]),
        ["gta"] = (["grand theft auto v", "fivem"], [@"%LOCALAPPDATA%\FiveM"]),
    };

    /// <summary>
    /// Runs once per recipe while All is being initialized, so each recipe reflects the catalog as
    /// it is at that moment.
    /// </summary>
    private static GameRecipe Recipe(
        string id, string name, Text kind,
        (string TweakId, Text Why)[] steps, Text[] inGame)
    {
        // Only safe tweaks from the catalog ride along; an unknown id is skipped.
        List<RecipeStep> resolved = [];
        // Steps keep the order they are listed in, and that order is what Missing and Apply later
        // see.
        foreach ((string tweakId, Text why) in steps)
        {
            // The id match is exact and case-sensitive, so an id that is misspelled or not in the
            // catalog yields null.
            TweakDefinition? tweak = TweakCatalog.All.FirstOrDefault(t => t.Id == tweakId);
            // A step is dropped if its id is unknown or its tweak's risk is anything but Safe. For
            // example, if net.throttling weren't Safe, the League of Legends recipe would end up
            // with 3 steps instead of 4. A recipe can therefore end up with no steps at all.
            if (tweak != null && tweak.Risk == TweakRisk.Safe)
            {
                resolved.Add(new RecipeStep(tweak, why));
            }
        }

        // The in-game tips are passed through without filtering, since they only describe settings
        // and never write anything.
        return new GameRecipe(id, name, kind, resolved, inGame);
    }

    /// <summary>
    /// The ids of the recipes' games that look installed: a program in the Windows
    /// uninstall list or an Epic manifest carries one of their names, or a folder
    /// their launcher leaves exists.
    /// </summary>
    internal static HashSet<string> OnThisPc()
    {
        // Recipe ids are lowercase constants, so an ordinal comparison is enough for later
        // lookups.
        HashSet<string> found = new(StringComparer.Ordinal);
        // Any exception escaping this block still returns the ids found before it was thrown, so
        // the result can be partial rather than empty.
        try
        {
            // The names are collected once and reused for every game, so the registry and the
            // manifests are each read a single time.
            List<string> installed = InstalledNames();
            foreach ((string id, (string[] names, string[] folders)) in Traces)
            {
                // The match is a case-insensitive substring test, so a program named "Minecraft
                // Launcher" counts for minecraft. Duplicate names in the list don't affect the
                // result.
                bool byName = installed.Any(program => names.Any(
                    name => program.Contains(name, StringComparison.OrdinalIgnoreCase)));
                // Unresolved %VAR% tokens are left in place by ExpandEnvironmentVariables, so such
                // a path doesn't exist. Directory.Exists also returns false instead of throwing
                // when a path can't be checked.
                bool byFolder = folders.Any(
                    folder => Directory.Exists(Environment.ExpandEnvironmentVariables(folder)));
                // Either signal is enough by itself. Recipes without a Traces entry are never
                // reported.
                if (byName || byFolder)
                {
                    found.Add(id);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the caller still receives the set built so far.
            Logger.Warn("Couldn't look for installed games: " + ex.Message);
        }

        return found;
    }

    /// <summary>
    /// What this PC is known to have installed: the Windows uninstall list and each
    /// Epic game's manifest. All best-effort — a launcher that isn't there simply
    /// contributes nothing, and a manifest that won't read is skipped rather than
    /// shown as an error.
    /// </summary>
    private static List<string> InstalledNames()
    {
        // The local function below adds to this list through a closure, and the Epic block adds to
        // it as well.
        List<string> names = [];
        ReadUninstall(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        // This key holds the uninstall entries of 32-bit programs on 64-bit Windows, which the
        // first key does not list.
        ReadUninstall(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        // Per-user installs are registered under the current user's hive and would be missed by
        // the machine-wide keys alone.
        ReadUninstall(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

        // Local functions may be called before their declaration, which is why the three calls
        // above compile.
        void ReadUninstall(RegistryKey hive, string path)
        {
            try
            {
                using RegistryKey? root = hive.OpenSubKey(path);
                // A missing key returns null rather than throwing, and it simply adds nothing.
                if (root == null)
                {
                    return;
                }

                foreach (string sub in root.GetSubKeyNames())
                {
                    // Each subkey gets its own try, so one unreadable entry doesn't stop the rest
                    // of the hive from being read.
                    try
                    {
                        using RegistryKey? key = root.OpenSubKey(sub);
                        string? name = key?.GetValue("DisplayName") as string;
                        // Entries without a string DisplayName, or with an empty one, are skipped.
                        if (name != null && name.Length > 0)
                        {
                            names.Add(name);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        try
        {
            // The manifests live under the machine-wide application data folder, not under the
            // user's profile.
            string epic = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Epic\EpicGamesLauncher\Data\Manifests");
            if (Directory.Exists(epic))
            {
                // Only files ending in .item are read as manifests.
                foreach (string file in Directory.EnumerateFiles(epic, "*.item"))
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
                        // The property pattern rejects a null result, which is what GetString
                        // returns for a JSON null, as well as an empty string. A non-string value
                        // makes GetString throw, and the catch below absorbs that.
                        if (doc.RootElement.TryGetProperty("DisplayName", out JsonElement name)
                            && name.GetString() is { Length: > 0 } label)
                        {
                            names.Add(label);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // The list can hold duplicates and is empty if nothing could be read.
        return names;
    }

    /// <summary>The recipe's tweaks this Windows build supports and that are currently off.</summary>
    internal static IReadOnlyList<RecipeStep> Missing(GameRecipe recipe)
    {
        // The build number is read once, rather than once per step.
        int build = SystemInfo.WindowsBuild;
        // Any state other than a definite true counts as missing. That includes false and, if
        // GetState can return null, an unknown state too. Filtering keeps the recipe's step order.
        return recipe.Steps.Where(step => step.Tweak.SupportsCurrentWindows(build)
                                          && TweakEngine.GetState(step.Tweak) != true).ToList();
    }

    /// <summary>Applies the recipe's missing tweaks at once and reports the result.</summary>
    internal static TweakApplyResult Apply(GameRecipe recipe)
    {
        // ToDictionary throws on a repeated key, so a recipe must not list the same tweak id
        // twice. Each value is true because Apply only turns tweaks on.
        var enable = Missing(recipe).ToDictionary(step => step.Tweak.Id, _ => true);
        // When nothing is missing, a zero result is returned without calling TweakEngine, so an
        // already-applied recipe triggers no writes.
        return enable.Count == 0
            ? new TweakApplyResult(0, 0, false, false)
            : TweakEngine.ApplyChanges(enable);
    }
}
