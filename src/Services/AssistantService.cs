/*
 * Builds everything the companion says, in English and Portuguese, and hands each line to
 * listeners through the Said event, which the assistant setting gates. Initialize marks the
 * existing history as seen and subscribes to history, achievement and level events. History
 * changes go through a one-shot timer, so a burst of changes becomes a single reaction in React.
 * Tips are rebuilt from live disk, memory, uptime and progress state on every request. Greet and
 * NextTip choose among them and keep a five-entry list of recent ids to avoid repeats. Reactions
 * stay quiet while a conversation counter is above zero and for 2.5 seconds after it drops.
 */
using System.IO;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.UI.Pages;

namespace AldaLor.Services;

/// <summary>
/// What the companion says: tips about this PC, explanations of each page, and reactions to what
/// the app does.
/// </summary>
internal static class AssistantService
{
    /// <summary>
    /// Lock object taken by ScheduleReaction around the timer and by React around Seen and _undone,
    /// because React runs on a thread-pool timer thread rather than the caller's thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Ids of history records already accounted for. Initialize fills it with everything present at
    /// launch. React relies on HashSet.Add returning false for known ids, so each record can
    /// trigger at most one reaction, and old entries never do.
    /// </summary>
    private static readonly HashSet<string> Seen = new();
    /// <summary>
    /// Ids of the last tips spoken, oldest first, capped at five entries by Remember. NextTip skips
    /// ids in here whenever a fresh candidate exists.
    /// </summary>
    private static readonly List<string> RecentTips = [];
    /// <summary>
    /// Created on the first ScheduleReaction and reused afterwards; each change pushes its single
    /// firing further into the future.
    /// </summary>
    private static System.Threading.Timer? _debounce;
    /// <summary>
    /// Number of undone history records seen at the last check. React compares a fresh count
    /// against it, and a rise means the user just undid something.
    /// </summary>
    private static int _undone;
    /// <summary>
    /// Local time of the previous poke; MinValue makes the very first poke start a new burst.
    /// </summary>
    private static DateTime _lastPoke = DateTime.MinValue;
    /// <summary>
    /// Length of the current run of pokes, each less than 3 seconds after the one before.
    /// </summary>
    private static int _pokeBurst;
    /// <summary>
    /// UTC time of the last app level-up. CelebrateThemeLevel stays quiet for 3 seconds after it,
    /// so the same XP gain doesn't produce two bubbles.
    /// </summary>
    private static DateTime _lastLevelUp = DateTime.MinValue;

    /// <summary>Fires for every line she says.</summary>
    internal static event EventHandler<AssistantLine>? Said;

    /// <summary>Whether she talks at all.</summary>
    internal static bool Enabled => SettingsService.Current.Assistant;
    /// <summary>
    /// Raised only through NotifyEnabledChanged, so listeners learn of a flip only when the code
    /// that changed the setting calls that method.
    /// </summary>
    internal static event EventHandler? EnabledChanged;

    /// <summary>Called by whoever flips the setting.</summary>
    internal static void NotifyEnabledChanged() => EnabledChanged?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Called once when the home screen comes up. Everything already in the history is remembered as "seen",
    /// so she doesn't shout old news on launch — she only reacts to what happens while she's on screen.
    /// </summary>
    internal static void Initialize()
    {
        // Every record already in history at launch is marked seen, so the first React after
        // startup only reports changes made from now on.
        foreach (var r in SettingsService.Current.History)
        {
            Seen.Add(r.Id);
            // Seeding the undone count from the same history stops the first React from mistaking
            // old undos for a fresh one.
            if (r.Undone) _undone++;
        }

        // History changes only restart the debounce timer. The history is read later in React,
        // after changes have stopped arriving for 1.2 seconds.
        HistoryService.Changed += (_, _) => ScheduleReaction();
        AchievementService.Unlocked += (_, a) => Announce(a);
        LevelService.LevelUp += (_, jump) => CelebrateLevel(jump.From, jump.To);
        LevelService.ThemeLevelUp += (_, jump) => CelebrateThemeLevel(jump.Pack, jump.From, jump.To);
    }

    /// <summary>
    /// Every spoken line ends up here. When the setting is off the line is dropped rather than
    /// queued, so nothing is said later when it is turned back on.
    /// </summary>
    internal static void Say(AssistantLine line)
    {
        if (!Enabled) return;
        // Listeners get a null sender, because the class is static and has no instance to pass.
        Said?.Invoke(null, line);
    }

    // ----- reacting to what the companion is actually doing -----

    /// <summary>Counts conversations in progress: reactions stay quiet while one is running.</summary>
    private static int _conversing;
    /// <summary>
    /// Tick-count deadline in milliseconds that EndConversation sets; Conversing stays true until
    /// Environment.TickCount passes it, even after the counter reaches zero.
    /// </summary>
    private static long _conversingUntil;

    /// <summary>
    /// Quiet while at least one conversation is open, or until the grace deadline passes.
    /// Environment.TickCount is used because it counts milliseconds since boot and does not jump
    /// when the wall clock is changed.
    /// </summary>
    private static bool Conversing => Volatile.Read(ref _conversing) > 0 || Environment.TickCount < Volatile.Read(ref _conversingUntil);

    /// <summary>
    /// Each call must be paired with EndConversation, or the counter never returns to zero and
    /// every reaction stays silent.
    /// </summary>
    internal static void BeginConversation() => Interlocked.Increment(ref _conversing);

    /// <summary>And stays quiet for a moment after, so a reaction that was already waiting doesn't pop in
    /// right away.</summary>
    internal static void EndConversation()
    {
        // The grace deadline is written before the counter drops. When the count reaches zero, the
        // 2.5-second window is therefore already in place, and a waiting reaction can't slip in
        // between the two steps.
        Volatile.Write(ref _conversingUntil, Environment.TickCount + 2500);
        Interlocked.Decrement(ref _conversing);
    }

    /// <summary>
    /// Used for reactions that should not interrupt. A line that arrives during a conversation or
    /// its grace period is discarded, not delayed.
    /// </summary>
    internal static void SayReaction(AssistantLine line)
    {
        if (!Conversing) Say(line);
    }

    /// <summary>The greeting for the given hour, in English and Portuguese.</summary>
    internal static (string En, string Pt) HelloAt(int hour) =>
        hour is >= 5 and < 12 ? ("Good morning", "Bom dia") :
        hour is >= 12 and < 18 ? ("Good afternoon", "Boa tarde") : ("Good evening", "Boa noite");

    /// <summary>
    /// Picks one opening line, in priority order. With helloSaid set, it says only the most urgent
    /// tip or nothing. Otherwise it reports medals earned in earlier runs, then an urgent tip
    /// prefixed with the greeting, and finally a plain greeting with a hint to click.
    /// </summary>
    internal static void Greet(bool helloSaid = false)
    {
        // Uses the local hour, so 4:30 in the morning still counts as evening, because HelloAt's
        // morning only starts at 5.
        var (en, pt) = HelloAt(DateTime.Now.Hour);
        if (helloSaid)
        {
            // The hello was already said: only the most urgent tip, if there is one.
            var tip = Candidates().FirstOrDefault(t => t.Urgent);
            // FirstOrDefault on a value tuple returns the default tuple when nothing matches, and
            // its null Line is how "no urgent tip" is detected.
            if (tip.Line == null) return;
            // Remembering the tip here means a click right after the greeting moves on to a
            // different tip.
            Remember(tip.Id);
            Say(tip.Line);
            return;
        }

        // Medals earned before this run win over urgent tips. In that case no tip is remembered,
        // so the first click can still bring up the urgent one.
        if (AchievementService.EarnedBeforeThisRun > 0)
        {
            var n = AchievementService.EarnedBeforeThisRun;
            // The line carries a button label and the page it opens, so the bubble can take the
            // user to the medals page.
            Say(new AssistantLine(new($"{en}! You already have {n} medal(s) waiting for you.", $"{pt}! Você já tem {n} conquista(s) esperando por você."),
                AssistantMood.Happy, new("See medals", "Ver conquistas"), nameof(AchievementsPage)));
            return;
        }

        var urgent = Candidates().FirstOrDefault(t => t.Urgent);
        if (urgent.Line != null)
        {
            // The urgent tip is recorded so NextTip won't repeat it straight after the greeting.
            Remember(urgent.Id);
            // The with-expression copies the tip and replaces only its message, keeping the tip's
            // mood and button. For example, the memory tip keeps its Alert mood but now starts
            // with "Good morning! ".
            Say(urgent.Line with { Message = new(en + "! " + urgent.Line.Message.En, pt + "! " + urgent.Line.Message.Pt) });
            return;
        }

        // Reached only when there are no earlier medals and no urgent tip; this line has the
        // default mood and no button.
        Say(new AssistantLine(new(en + "! I'm here in the corner — click me whenever you want a tip.", pt + "! Tô aqui no cantinho — é só me clicar quando quiser uma dica.")));
    }

    /// <summary>Clicking her cycles through her tips, urgent ones first, avoiding the last few she said.</summary>
    internal static void NextTip()
    {
        // Candidates re-reads the system each time, so a tip about disk or memory reflects the
        // state at the moment of the click.
        var all = Candidates().ToList();
        // With no candidates the click does nothing.
        if (all.Count == 0) return;

        // An urgent tip wins unless it is among the last five said. For example, if the memory tip
        // was just spoken, the next click falls through to a random pick among the tips not said
        // recently.
        var pick = all.FirstOrDefault(c => c.Urgent && !RecentTips.Contains(c.Id));
        if (pick.Line == null)
        {
            var fresh = all.Where(c => !RecentTips.Contains(c.Id)).ToList();
            // When all candidates were said recently, the whole list is used, so a click always
            // produces a line even with few tips.
            var pool = fresh.Count > 0 ? fresh : all;
            // Random.Shared is thread-safe and needs no seed handling; any candidate in the pool
            // is equally likely.
            pick = pool[Random.Shared.Next(pool.Count)];
        }

        Remember(pick.Id);
        Say(pick.Line);
    }

    /// <summary>
    /// Keeps a sliding window of the last five ids. Adding a sixth drops the oldest, so a tip
    /// becomes eligible again after five other lines.
    /// </summary>
    private static void Remember(string id)
    {
        RecentTips.Add(id);
        if (RecentTips.Count > 5) RecentTips.RemoveAt(0);
    }

    /// <summary>Everything she can say, most urgent first. Urgent lines are the ones spoken when she's
    /// greeting someone who just came back to the app.</summary>
    private static IEnumerable<(string Id, AssistantLine Line, bool Urgent)> Candidates()
    {
        // Tips are gathered in a fixed order: elevation, disk, memory, uptime, health, speed test,
        // theme, history, nearest medal, secret, games. The urgent flag then moves some of them to
        // the front.
        var tips = new List<(string Id, AssistantLine Line, bool Urgent)>();

        // Missing administrator rights is urgent, because most tweaks fail without them.
        if (!SystemInfo.IsElevated)
            tips.Add(("elevation", new AssistantLine(new("I'm running without administrator rights, so several tweaks will fail. Close the app and open it with \"Run as administrator\".", "Tô sem permissão de administrador, então vários ajustes vão falhar. Fecha o app e abre com \"Executar como administrador\"."),
                AssistantMood.Alert), true));

        // Reading drive sizes can throw, for example when the drive isn't ready. The error is
        // logged and only the disk tip is skipped; the other tips still build.
        try
        {
            // Checks the drive that holds the system directory, for example C:\ for
            // C:\Windows\System32. "/" is used when SystemDirectory is empty, and "C:\" when no
            // root can be derived.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } system ? system : "/") ?? "C:\\");
            // Free space as a fraction of the drive. A reported size of zero counts as fully free
            // (1), which avoids dividing by zero and produces no tip. Example: 50 GB free on 500
            // GB gives 0.10.
            var free = drive.TotalSize > 0 ? (double)drive.AvailableFreeSpace / drive.TotalSize : 1;
            // Below 12% free is urgent and points to the cleaner; from 12% up to 25% is a
            // non-urgent nudge toward the disk map. Example: 100 GB free of 500 GB is 0.20, which
            // gives the soft tip.
            if (free < 0.12)
                tips.Add(("disk", new AssistantLine(new($"Drive {drive.Name.TrimEnd('\\')} is down to {SystemInfo.FormatBytes(drive.AvailableFreeSpace)} free. Shall we clean it?",
                        $"O disco {drive.Name.TrimEnd('\\')} tá com só {SystemInfo.FormatBytes(drive.AvailableFreeSpace)} livres. Bora limpar?"),
                    AssistantMood.Alert, new("Open Cleaner", "Abrir Limpeza"), nameof(CleanerPage)), true));
            else if (free < 0.25)
                tips.Add(("disk-soft", new AssistantLine(new($"{SystemInfo.FormatBytes(drive.AvailableFreeSpace)} free on {drive.Name.TrimEnd('\\')}. The disk map shows what is eating it.",
                        $"{SystemInfo.FormatBytes(drive.AvailableFreeSpace)} livres em {drive.Name.TrimEnd('\\')}. O mapa do disco mostra o que tá comendo espaço."),
                    AssistantMood.Normal, new("Open disk map", "Abrir mapa do disco"), nameof(DiskMapPage)), false));
        }
        catch (Exception ex) { Logger.Warn("Assistant disk tip: " + ex.Message); }

        // The property pattern skips the tip when GetMemoryStatus returns null. The 85% threshold
        // matches the figure the monitor page's help gives.
        if (Native.GetMemoryStatus() is { } mem && mem.MemoryLoad >= 85)
            tips.Add(("memory", new AssistantLine(new($"Memory is at {mem.MemoryLoad}% right now. Closing what you're not using helps in games.",
                    $"A memória tá em {mem.MemoryLoad}% agora. Fechar o que não usa ajuda nos jogos."),
                AssistantMood.Alert), true));

        // The Stopwatch counts from boot, so this is the uptime. Five days is 432,000,000
        // ms.
        var up = TimeSpan.FromSeconds(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);
        // The day count shown is whole days, so 5.9 days of uptime reads as "5 days".
        if (up.TotalDays >= 5)
            tips.Add(("uptime", new AssistantLine(new($"This PC has been on for {up.Days} days without a restart. A restart clears a lot of it.",
                    $"O PC tá ligado há {up.Days} dias sem reiniciar. Reiniciar limpa bastante coisa.")), false));

        // The health check-up: never run, or not run today.
        var history = SettingsService.Current.HealthHistory;
        // Today's date in the same yyyy-MM-dd shape as the stored check-up dates. The comparison
        // is a plain string match, so both sides must use this format.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // No check-ups gives "health-none". If the last entry isn't today it gives "health-old"
        // and names that date. A check-up done today gives no health tip at all.
        if (history.Count == 0)
            tips.Add(("health-none", new AssistantLine(new("You haven't run the PC check-up yet — it reads the errors Windows itself recorded. It is in Home, on the “PC analysis” tab.",
                    "Você ainda não fez o check-up do PC — ele lê os erros que o próprio Windows registrou. Fica no Início, na aba “Análise do PC”."),
                AssistantMood.Normal, new("Open PC analysis", "Abrir a Análise do PC"), nameof(AnalyzePage)), false));
        else if (history[^1].Date != today)
            tips.Add(("health-old", new AssistantLine(new($"Last PC check-up: {history[^1].Date}. One a day keeps the score honest.",
                    $"Último check-up do PC: {history[^1].Date}. Um por dia mantém a nota em dia."),
                AssistantMood.Normal, new("Open PC analysis", "Abrir a Análise do PC"), nameof(AnalyzePage)), false));

        // Offered only while the recorded number of speed tests is still zero.
        if (SettingsService.Current.Achievements.SpeedTests == 0)
            tips.Add(("speed", new AssistantLine(new("Want to know your real ping? The speed test is in Internet — I measure it against Cloudflare's servers.",
                    "Quer saber seu ping de verdade? O teste de velocidade fica em Internet — eu meço nos servidores da Cloudflare."),
                AssistantMood.Normal, new("Test speed", "Testar velocidade"), nameof(SpeedTestPage)), false));

        // Keyed on the "light-mode" achievement: the theme tip disappears once that medal is
        // unlocked.
        if (!AchievementService.IsUnlocked("light-mode"))
            tips.Add(("theme", new AssistantLine(new("Want Windows wearing my colours? “App theme in Windows” is in Settings, under Looks.",
                    "Quer o Windows com a minha cara? O “Tema do app no Windows” fica nas Configurações, em Aparência."),
                AssistantMood.Normal, new("Open Settings", "Abrir Configurações"), nameof(SettingsPage)), false));

        // Mentioned only when at least one recorded change can still be undone, as
        // HistoryService.CanUndo judges each record.
        if (SettingsService.Current.History.Any(HistoryService.CanUndo))
            tips.Add(("history", new AssistantLine(new("Remember: everything I changed is in the History, and most of it can be undone.",
                    "Lembra: tudo o que eu mudei tá no Histórico, e quase tudo dá pra desfazer."),
                AssistantMood.Normal, new("Open History", "Abrir Histórico"), nameof(HistoryPage)), false));

        // Her closest pending medal, with the same progress text the medal's own explanation uses.
        if (AchievementService.Closest() is { } near)
        {
            // An empty progress text leaves out the ": progress" suffix entirely. The tip id
            // includes the medal id, so each medal counts as a separate tip in the recent list.
            var progress = AchievementService.ProgressText(near, AchievementService.Snapshot());
            tips.Add(("medal-" + near.Id, new AssistantLine(new($"You're close to the “{near.Title.En}” medal{(progress.Length > 0 ? ": " + progress : "")}.",
                    $"Você tá perto da conquista “{near.Title.Pt}”{(progress.Length > 0 ? ": " + progress : "")}."),
                AssistantMood.Normal, new("See medals", "Ver conquistas"), nameof(AchievementsPage)), false));
        }

        // The poking hint stays in rotation until the achievement it leads to is unlocked.
        if (!AchievementService.IsUnlocked("friendly-reminder"))
            tips.Add(("secret", new AssistantLine(new("Psst… they say something happens if you keep poking me.", "Psiu… dizem que acontece alguma coisa se você ficar me cutucando.")), false));

        // Added unconditionally, so the list always has at least this tip.
        tips.Add(("games", new AssistantLine(new("Before buying a game, check “Will it run?”, in Game Mode — I compare it with your parts.",
                    "Antes de comprar um jogo, olha o “Roda o jogo?”, dentro do Modo Jogo — eu comparo com as suas peças."),
                AssistantMood.Normal, new("Open it", "Abrir"), nameof(GamesPage)), false));

        // Ordering by a descending bool puts urgent tips first, and LINQ's ordering is stable, so
        // insertion order is kept inside each group. Elevation therefore outranks disk, and disk
        // outranks memory, when Greet takes the first urgent one.
        return tips.OrderByDescending(t => t.Urgent).Select(t => (t.Id, t.Line, t.Urgent));
    }

    // What she says on each page; every click explains a different part of it.
    private static readonly Dictionary<string, int> Explained = new();

    // The store's help while some themes are still locked: where keys go and how they work.
    private static readonly Text[] StoreHelpWithLocks =
    [
        new("Each theme is a mascot plus the colours the whole app wears — me included.", "Cada tema é um mascote mais as cores que o app inteiro veste — eu incluído."),
        new("Got a key from zenraren? Paste it in the box at the top and the theme opens on this PC.", "Pegou uma key com o zenraren? Cola ela na caixa lá em cima e o tema abre neste PC."),
        new("Keys are checked here on your PC — no internet needed, and they stay unlocked for good.", "As keys são conferidas aqui no seu PC — sem internet, e o tema fica liberado pra sempre."),
        new($"Every theme has its own level: whatever XP I earn while a theme is on, it earns too. At level {5}, some themes get a new skin — the Skins button on their card.",
            $"Cada tema tem o próprio nível: todo XP que eu ganho com um tema ligado, ele ganha também. No nível {5}, alguns temas ganham skin nova — é o botão Skins no cartão deles.")
    ];

    /// <summary>
    /// Help lines for each page, keyed by the page class name. Keys with a ".1" suffix belong to a
    /// page's second tab. ExplainPage cycles through each array one line per click.
    /// </summary>
    private static readonly Dictionary<string, Text[]> PageHelp = new()
    {
        [nameof(HomePage)] =
        [
            new("This is where we talk: I look at your PC, tell you what I found, and you pick what I do by clicking an answer. There's nothing to type.",
                "Aqui a gente conversa: eu olho o seu PC, digo o que achei e você escolhe o que eu faço clicando numa resposta. Não precisa digitar nada."),
            new("I always show what will change before touching anything. Whatever I do goes to the History with an Undo button — only cleaning can't come back.",
                "Eu sempre mostro o que vai mudar antes de mexer. O que eu fizer vai pro Histórico com botão de desfazer — só a limpeza não tem volta."),
            new("The score on the right is the check-up's, less a few points for what is still waiting to be fixed. Fix it and the score goes up.",
                "A nota aí do lado é a do check-up, menos uns pontos pelo que ainda falta resolver. Resolveu, a nota sobe."),
            new("Rather do it by hand? Every screen is still in the menu on the left, and the “PC analysis” tab up there has the full check-up.",
                "Prefere mexer direto? Todas as telas continuam no menu ao lado, e a aba “Análise do PC” aí em cima tem o check-up completo.")
        ],
        [nameof(MonitorPage)] =
        [
            new("Processor, memory and graphics card, live — the same numbers Task Manager shows, updated every second.",
                "Processador, memória e placa de vídeo ao vivo — os mesmos números do Gerenciador de Tarefas, atualizados a cada segundo."),
            new("The graph is the last minute. Leave it open while you play and look afterwards: whichever part sat near 100% is what held the game back.",
                "O gráfico é o último minuto. Deixa aberto enquanto joga e olha depois: a peça que ficou perto de 100% é a que segurou o jogo."),
            new("Memory above 85% all the time means too much open at once — closing what you're not using helps more than any tweak.",
                "Memória acima de 85% o tempo todo é coisa demais aberta — fechar o que não usa ajuda mais que qualquer ajuste.")
        ],
        [nameof(GameModePage)] =
        [
            new("One button before you play: power at maximum, Windows updates paused, background services paused and the programs you chose closed.",
                "Um botão antes de jogar: energia no máximo, atualizações do Windows pausadas, serviços de fundo pausados e os programas que você escolheu fechados."),
            new("Everything it changes is written down first. Switching it off — here or in the History — puts it all back.",
                "Tudo o que ele muda é anotado antes. Desligar — aqui ou no Histórico — devolve tudo como estava."),
            new("In “Your games”, “Switch recipe on” shows the Windows tweaks that matter for that game and switches them on when you say yes. The “Recipes per game” tab has each recipe in full, with what to set in the game's own menu.",
                "Em “Seus jogos”, o “Ligar receita” mostra os ajustes do Windows que importam pra aquele jogo e liga quando você disser sim. A aba “Receitas por jogo” tem cada receita inteira, com o que mexer no menu do próprio jogo."),
            new("“Choose”, in “Close heavy programs”, opens the list of what is open right now: tick what should close, and whether it opens again afterwards.",
                "O “Escolher”, em “Fechar programas pesados”, abre a lista do que está aberto agora: marque o que deve fechar, e se abre de novo depois."),
            new("With “Switch on by itself when I open a game” on, I switch Game Mode on when a game I know opens and off when it closes. “Add a game” teaches me one I don't know.",
                "Com o “Ligar sozinho quando eu abrir um jogo” ligado, eu ligo o Modo Jogo quando um jogo que eu conheço abre e desligo quando ele fecha. O “Adicionar jogo” me ensina um que eu não conheço."),
            new("I never touch a game's files or memory — only Windows around it. Anti-cheats have nothing to complain about.",
                "Eu nunca mexo nos arquivos nem na memória do jogo — só no Windows em volta. O anticheat não tem do que reclamar.")
        ],
        [$"{nameof(GameModePage)}.1"] =
        [
            new("One recipe per game: the Windows tweaks that matter for that game, ticked when they are already on.",
                "Uma receita por jogo: os ajustes do Windows que importam pra aquele jogo, marcados quando já estão ligados."),
            new("“Switch on what's missing” applies only the safe ones still off. It all goes to the History, where one click undoes it.",
                "O “Ligar o que falta” aplica só os seguros que ainda estão desligados. Vai tudo pro Histórico, onde um clique desfaz."),
            new("The list at the bottom of each card is for the game's own menu — I never touch a game's files, so that part is yours.",
                "A lista no fim de cada cartão é pro menu do próprio jogo — eu nunca mexo nos arquivos do jogo, então essa parte é com você.")
        ],
        [nameof(StartupPage)] =
        [
            new("These are the programs that open by themselves when the PC starts. Each one makes the start slower and stays using memory.",
                "Esses são os programas que abrem sozinhos quando o PC liga. Cada um deixa a inicialização mais lenta e fica usando memória."),
            new("Switching one off deletes nothing: it's the same switch as Task Manager's. The program still opens when you click it.",
                "Desligar um não apaga nada: é o mesmo interruptor do Gerenciador de Tarefas. O programa continua abrindo quando você clicar nele."),
            new("Leave on what you want ready the moment the PC starts — antivirus, the sound driver. Launchers and updaters can usually go.",
                "Deixe ligado o que você quer pronto assim que o PC liga — antivírus, o driver de som. Launchers e atualizadores normalmente podem sair.")
        ],
        [nameof(AnalyzePage)] =
        [
            new("This screen looks at your PC and suggests only what makes sense for it — an SSD gets different advice than a hard drive.",
                "Esta tela olha o seu PC e sugere só o que faz sentido pra ele — um SSD recebe conselhos diferentes de um HD."),
            new("“PC health”, up there, is the check-up: it reads the errors Windows itself recorded and gives the day a score.",
                "O “Saúde do PC”, aí em cima, é o check-up: ele lê os erros que o próprio Windows registrou e dá uma nota pro dia."),
            new("Tick what you want and press Apply. Everything you apply here can be undone in the History.",
                "Marque o que quiser e clique em Aplicar. Tudo o que você aplicar aqui dá pra desfazer no Histórico.")
        ],
        [nameof(TweaksPage)] =
        [
            new("Each switch is one Windows setting, with a plain name and a line saying what changes. The “?” shows the technical name.",
                "Cada interruptor é uma configuração do Windows, com um nome simples e uma frase dizendo o que muda. O “?” mostra o nome técnico."),
            new("The buttons on top filter by subject: performance, games, privacy, looks, internet and system. The search also finds technical names.",
                "Os botões de cima filtram por assunto: desempenho, jogos, privacidade, aparência, internet e sistema. A busca também acha nomes técnicos."),
            new("Nothing changes until you click “Apply changes”. The ones tagged “Advanced” have a cost: read the line before switching them on.",
                "Nada muda até você clicar em “Aplicar alterações”. Os marcados “Avançado” têm um custo: leia a frase antes de ligar.")
        ],
        [nameof(CleanerPage)] =
        [
            new("When this opens I look at the disk by myself — only looking. The big number is what can be freed right now, and the bar shows the disk: what stays, what goes and what is free.",
                "Quando esta tela abre eu olho o disco sozinho — só olho. O número grande é o que dá pra liberar agora, e a barra mostra o disco: o que fica, o que sai e o que está livre."),
            new("On the right is exactly what goes. Tick or untick a line and the number, the bar and the button follow at once.",
                "Na direita está exatamente o que vai sair. Marque ou desmarque uma linha e o número, a barra e o botão mudam na hora."),
            new("I only tick what is safe to delete. The Recycle Bin starts unticked because it may have something of yours: take a look before emptying it.",
                "Eu só marco o que é seguro apagar. A Lixeira vem desmarcada porque pode ter coisa sua: dá uma olhada antes de esvaziar."),
            new("Cleaning can't be undone, so it never runs on its own: the button shows the list and waits for your yes. Photos, games and documents never go.",
                "Limpeza não tem como desfazer, por isso ela nunca roda sozinha: o botão mostra a lista e espera o seu sim. Fotos, jogos e documentos nunca entram.")
        ],
        [nameof(DiskMapPage)] =
        [
            new("This is where your disk went: folders from biggest to smallest. Click one to go inside it.",
                "Aqui é pra onde o seu disco foi: as pastas da maior pra menor. Clique numa pra entrar nela."),
            new("It only looks — nothing is deleted here. Use “Open in Explorer” when you find the culprit.",
                "Ele só olha — nada é apagado aqui. Use “Abrir no Explorer” quando achar o culpado.")
        ],
        [nameof(ShredderPage)] =
        [
            new("This deletes files so that nothing can bring them back: it writes over the file a few times before deleting it.",
                "Isso apaga arquivos de um jeito que nada traz de volta: ele escreve por cima do arquivo algumas vezes antes de apagar."),
            new("You can also search by name to find everything a program left behind.",
                "Também dá pra procurar pelo nome pra achar tudo o que um programa deixou pra trás."),
            new("Windows' own folders are protected, and nothing goes until you type APAGAR.",
                "As pastas do próprio Windows são protegidas, e nada some até você digitar APAGAR.")
        ],
        [nameof(PowerPage)] =
        [
            new("The power plan decides how much the processor is allowed to work. Balanced saves energy; the others don't.",
                "O plano de energia decide o quanto o processador pode trabalhar. O Equilibrado economiza; os outros não."),
            new("“AldaLor Max” is mine: processor always at 100%, no sleeping USB or disk. Great for games, heavier on the power bill.",
                "O “AldaLor Max” é meu: processador sempre a 100%, sem suspender USB nem disco. Ótimo pra jogo, pesado na conta de luz."),
            new("At the bottom, “Switch the PC off later”: in an hour, or when the downloads are done. Cancel whenever you like.",
                "Lá embaixo tem o “Desligar o PC depois”: em uma hora, ou quando os downloads terminarem. Dá pra cancelar quando quiser.")
        ],
        [nameof(DnsPage)] =
        [
            new("DNS is the phone book of the internet. A faster one makes sites start loading sooner — it doesn't change your speed.",
                "O DNS é a lista telefônica da internet. Um mais rápido faz os sites começarem a abrir antes — ele não muda a sua velocidade."),
            new("Cloudflare is the quick one, Quad9 blocks scam sites, AdGuard blocks ads. Automatic puts your router's back.",
                "O Cloudflare é o rápido, o Quad9 bloqueia sites de golpe, o AdGuard bloqueia anúncios. O Automático devolve o do seu roteador."),
            new("I change the DNS of your real connection only — cable or Wi-Fi. A VPN keeps its own: while it is on, that is the one that answers.",
                "Eu troco o DNS só da sua conexão de verdade — cabo ou Wi-Fi. Uma VPN fica com o dela: enquanto estiver ligada, é o dela que responde."),
            new("“Forget saved addresses” is for when a site stopped opening on this PC only: Windows looks its address up again.",
                "O “Esquecer endereços salvos” é pra quando um site parou de abrir só neste PC: o Windows procura o endereço dele de novo.")
        ],
        [nameof(SpeedTestPage)] =
        [
            new("Press “Start test”: about 25 seconds against Cloudflare's servers for ping, download and upload.",
                "Clique em “Iniciar teste”: uns 25 segundos nos servidores da Cloudflare pra medir ping, download e upload."),
            new("Ping is what a game feels — under 40 ms is good. Download is what a stream needs.",
                "O ping é o que o jogo sente — abaixo de 40 ms é bom. O download é o que a stream precisa."),
            new("Close downloads and streams first, or the numbers come out lower than they really are.",
                "Feche downloads e streams antes, senão os números saem menores do que realmente são.")
        ],
        [nameof(DriversPage)] =
        [
            new("Drivers come from Windows Update itself here — never from a random driver site.",
                "Os drivers aqui vêm do próprio Windows Update — nunca de um site de driver aleatório."),
            new("“Missing DLLs”, up there, installs what games ask for: Visual C++, DirectX and .NET.",
                "O “DLL faltando”, aí em cima, instala o que os jogos pedem: Visual C++, DirectX e .NET."),
            new("The scan asks Windows and can take a few minutes; you can keep using the app while it runs.",
                "A busca pergunta pro Windows e pode levar alguns minutos; dá pra continuar usando o app enquanto isso.")
        ],
        [nameof(GamesPage)] =
        [
            new("I compare your processor, graphics card and memory with what each game asks for.",
                "Eu comparo seu processador, placa de vídeo e memória com o que cada jogo pede."),
            new("The bars show minimum and recommended, and the line on the right says what's holding the game back.",
                "As barras mostram o mínimo e o recomendado, e a linha da direita diz o que está segurando o jogo."),
            new("It's an estimate from the published requirements — the real FPS also depends on resolution and settings.",
                "É uma estimativa pelos requisitos publicados — o FPS real também depende da resolução e das configurações.")
        ],
        [nameof(AppsPage)] =
        [
            new("These install straight from the official source, through Windows' own installer. No download site in the middle.",
                "Esses instalam direto da fonte oficial, pelo instalador do próprio Windows. Sem site de download no meio."),
            new("If an app is already on the PC, the button turns into Update.",
                "Se o app já estiver no PC, o botão vira Atualizar."),
            new("The icons are the real ones, read from what is installed here.",
                "Os ícones são os de verdade, lidos do que está instalado aqui."),
            new("The “Remove Windows apps” tab takes off the apps that came with Windows — News, Clipchamp, Solitaire. Any of them comes back from the Microsoft Store.",
                "A aba “Tirar apps do Windows” tira os apps que vieram com o Windows — Notícias, Clipchamp, Paciência. Qualquer um volta pela Microsoft Store.")
        ],
        [$"{nameof(AppsPage)}.1"] =
        [
            new("These are the apps that came with Windows and most people never open — News, Clipchamp, Solitaire.",
                "Esses são os apps que vieram com o Windows e quase ninguém abre — Notícias, Clipchamp, Paciência."),
            new("Removing one only takes it off your user account. Any of them comes back from the Microsoft Store.",
                "Tirar um só remove ele da sua conta de usuário. Qualquer um volta pela Microsoft Store."),
            new("The list is hand-picked: nothing Windows needs to work is on it.",
                "A lista é escolhida a dedo: nada que o Windows precisa pra funcionar aparece nela.")
        ],
        [nameof(HardwarePage)] =
        [
            new("Everything inside this machine: processor, motherboard, BIOS, each stick of memory and the graphics card.",
                "Tudo o que tem dentro desta máquina: processador, placa-mãe, BIOS, cada pente de memória e a placa de vídeo."),
            new("“Copy report” puts it all on the clipboard — handy for asking someone for help.",
                "O “Copiar relatório” joga tudo na área de transferência — bom pra pedir ajuda pra alguém.")
        ],
        [nameof(ContextMenuPage)] =
        [
            new("These are shortcuts for the right-click menu: open the command window already in the folder, become the owner of a locked file, check that a download arrived whole.",
                "Esses são atalhos pro menu do botão direito: abrir a janela de comandos já na pasta, virar dono de um arquivo travado, conferir se um download chegou inteiro."),
            new("Switch on the ones you want and click “Apply changes”: I show the list first. Turn one off and it disappears from the menu again.",
                "Ligue os que quiser e clique em “Aplicar alterações”: eu mostro a lista antes. Desligue um e ele some do menu de novo.")
        ],
        [nameof(HistoryPage)] =
        [
            new("Everything the app changed on this PC is written down here, newest first.",
                "Tudo o que o app mudou neste PC fica anotado aqui, do mais novo pro mais antigo."),
            new("Tweaks, Game Mode, DNS, power plan, startup programs and the right-click menu have an Undo button. Cleaning and destroyed files don't come back.",
                "Ajustes, Modo Jogo, DNS, plano de energia, programas da inicialização e menu do botão direito têm botão Desfazer. Limpeza e arquivos destruídos não voltam."),
            new("“Undo everything” unwinds them from the newest to the oldest, in order.",
                "O “Desfazer tudo” desfaz do mais novo pro mais antigo, na ordem certa.")
        ],
        [nameof(AchievementsPage)] =
        [
            new("Click any medal and I'll tell you exactly what to do to get it.",
                "Clique em qualquer conquista que eu te digo exatamente o que fazer pra conseguir ela."),
            new("The ring around a locked medal is how far along you are.",
                "O anel em volta de uma conquista trancada é o quanto você já andou nela."),
            new("When you complete them all I celebrate by turning golden — that's the Shiny theme from the Store.",
                "Quando você completa todas, eu comemoro ficando dourado — é o tema Shiny da Loja."),
            new("At Halloween, Black Friday and Christmas I dress up, and opening the app those days earns an event medal. Those are extras: they don't count towards the total.",
                "No Halloween, na Black Friday e no Natal eu me fantasio, e abrir o app nesses dias dá uma conquista de evento. Elas são um extra: não entram no total das conquistas.")
        ],
        [nameof(StorePage)] =
        [
            new("Each theme is a mascot plus the colours the whole app wears — me included.",
                "Cada tema é um mascote mais as cores que o app inteiro veste — eu incluído."),
            new("With your licence every theme is already unlocked: press Use on the one you want and the whole app changes.",
                "Com a sua licença todos os temas já vêm liberados: clica em Usar no que você quiser e o app inteiro muda."),
            new("Some themes have a second look for the same mascot — the Skins button on their card. Those are unlocked too.",
                "Alguns temas têm um segundo visual pro mesmo mascote — é o botão Skins no cartão deles. Também já vêm liberados."),
            new("Every theme has its own level: whatever XP I earn while a theme is on, it earns too.",
                "Cada tema tem o próprio nível: todo XP que eu ganho com um tema ligado, ele ganha também.")
        ],
        [nameof(SettingsPage)] =
        [
            new("Four groups: General, Looks, Mascot and This app. Under Mascot you can turn my tips off — I won't take it personally.",
                "São quatro grupos: Geral, Aparência, Mascote e Este app. Em Mascote dá pra desligar minhas dicas — eu não levo pro lado pessoal."),
            new("“App theme in Windows”, under Looks, dresses Windows itself in dark mode, the theme's colour and my wallpaper.",
                "O “Tema do app no Windows”, em Aparência, deixa o próprio Windows em modo escuro, com a cor do tema e o meu papel de parede."),
            new("“Save a way back before applying tweaks” is on by default. I'd leave it on.",
                "O “Guardar um caminho de volta antes de aplicar ajustes” vem ligado. Eu deixaria ligado."),
            new("Missed something from the old menu? “See what changed”, under This app, shows where each of the old screens went.",
                "Sentiu falta de alguma coisa do menu antigo? O “Ver o que mudou”, em Este app, mostra onde ficou cada tela de antes.")
        ],
        [nameof(AboutPage)] =
        [
            new("This app was made from scratch by zenraren — the buttons down here open his X and copy his Discord. The About screen now lives inside Settings.",
                "Este app foi feito do zero pelo zenraren — os botões aqui embaixo abrem o X dele e copiam o Discord. O Sobre agora mora dentro das Configurações."),
            new("I'm the app's mascot, a Pokémon — fan art, no official connection.",
                "Eu sou o mascote do app, um Pokémon — arte de fã, sem ligação oficial.")
        ]
    };

    // ----- her explanation of whatever page you're on -----

    internal static void ExplainPage(string pageName)
    {
        // A tab ("Page.1") without help of its own falls back to its page's. While themes are still
        // locked, the store explains keys instead.
        var tab = pageName.IndexOf('.');
        // Only a dot after the first character counts as a tab suffix. For example,
        // "GameModePage.2" has no entry, so it falls back to "GameModePage", while "AppsPage.1"
        // keeps its own lines.
        if (!PageHelp.ContainsKey(pageName) && tab > 0) pageName = pageName[..tab];
        // A page without help, or with an empty array, gets a general tip instead, so clicking on
        // any page still produces a line.
        if (!PageHelp.TryGetValue(pageName, out var all) || all.Length == 0) { NextTip(); return; }

        // The store's lines are swapped for the key-focused set while themes remain locked. Both
        // sets share the "StorePage" counter, which the modulo below keeps in range.
        if (pageName == nameof(StorePage) && !ThemeStore.NothingLeftToUnlock) all = StoreHelpWithLocks;
        // Explained holds the next index to say. The modulo guards against a counter left over
        // from an array of another length. Example: HardwarePage has two lines, so clicks give
        // index 0, 1, 0, 1 and so on.
        var i = Explained.GetValueOrDefault(pageName) % all.Length;
        // The stored value is already wrapped, so it never grows past the array length.
        Explained[pageName] = (i + 1) % all.Length;
        Say(new AssistantLine(all[i]));
    }

    // ----- what each switch is and what it changes -----

    internal static void ExplainTweak(TweakDefinition tweak, bool turningOn)
    {
        // Each part takes .Value, which returns the text in the current app language. Turning a
        // switch on explains what it does, and turning it off says it goes back to the Windows
        // default.
        var parts = new List<string>
        {
            turningOn
                ? new Text($"“{tweak.Title.En}”: {tweak.Description.En}", $"“{tweak.Title.Pt}”: {tweak.Description.Pt}").Value
                : new Text($"With “{tweak.Title.En}” switched off, this goes back to the way Windows comes.", $"Com “{tweak.Title.Pt}” desligado, isso volta a ser como o Windows vem de fábrica.").Value
        };
        // A full restart takes precedence over an Explorer restart, so at most one restart note is
        // added.
        if (tweak.RequiresRestart)
            parts.Add(new Text("It needs a PC restart to take effect.", "Precisa reiniciar o PC pra valer.").Value);
        else if (tweak.RequiresExplorerRestart)
            parts.Add(new Text("The taskbar restarts for it to take effect.", "A barra de tarefas reinicia pra valer.").Value);
        // Always ends with the reminder, because toggling a switch only marks it; nothing is
        // written until the user applies.
        parts.Add(new Text("Nothing changes until you click “Apply changes”.", "Nada muda até você clicar em “Aplicar alterações”.").Value);

        // Each part is already in the current language, so the joined line serves both sides.
        var line = string.Join(" ", parts);
        // A Risky tweak shows the Alert mood; every other risk level uses the Normal mood.
        Say(new AssistantLine(new(line, line), tweak.Risk == TweakRisk.Risky ? AssistantMood.Alert : AssistantMood.Normal));
    }

    /// <summary>What a switch actually writes, for whoever wants the exact key or command.</summary>
    internal static string TechnicalTarget(TweakDefinition tweak)
    {
        // Builds a short label of what a tweak writes. Example: three registry ops with the first
        // at HKEY_CURRENT_USER\X\Y, value Z, give "HKCU\X\Y\Z and 2 more registry values". A tweak
        // with no ops and no OnApply returns an empty string.
        var parts = new List<string>();
        if (tweak.RegistryOps.Count > 0)
        {
            // Only the first registry operation is named; the rest are counted.
            var first = tweak.RegistryOps[0];
            var name = Short(first.Path) + "\\" + first.Name;
            // With exactly two ops the wording is singular ("1 more registry value"); with three
            // or more it is plural.
            parts.Add(tweak.RegistryOps.Count == 1
                ? name
                : ((Text)new($"{name} and {tweak.RegistryOps.Count - 1} more registry value{(tweak.RegistryOps.Count == 2 ? "" : "s")}", $"{name} e mais {tweak.RegistryOps.Count - 1} valor{(tweak.RegistryOps.Count == 2 ? "" : "es")} do registro")).Value);
        }
        // An OnApply action is described generically, since the code can't name it. The "plus"
        // wording is used only when registry values were listed before it.
        if (tweak.OnApply != null)
            parts.Add(tweak.RegistryOps.Count > 0 ? new Text("plus a Windows service or command", "mais um serviço ou comando do Windows").Value : new Text("a Windows service or command", "um serviço ou comando do Windows").Value);
        // Parts are joined with a comma; with only one part there is no separator.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Abbreviates the three hive names, then shortens long paths to fit a tooltip-sized label.
    /// </summary>
    private static string Short(string registryPath)
    {
        // Only these three hives are abbreviated; any other root stays spelled out.
        var p = registryPath.Replace("HKEY_CURRENT_USER", "HKCU").Replace("HKEY_LOCAL_MACHINE", "HKLM").Replace("HKEY_CLASSES_ROOT", "HKCR");
        // Paths of 44 characters or fewer are returned whole.
        if (p.Length <= 44) return p;
        var parts = p.Split('\\');
        // Keeps the hive and the last key with an ellipsis between them. Example:
        // HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection is 55 characters and becomes
        // HKLM\…\DataCollection. A long path with fewer than three segments is returned unchanged.
        return parts.Length >= 3 ? parts[0] + "\\…\\" + parts[^1] : p;
    }

    // ----- a theme, and the jokes around it -----

    /// <summary>How a theme is unlocked, or that it already is.</summary>
    internal static void ExplainTheme(ThemePack pack)
    {
        // One line per unlock kind, each with a button to the page where the unlock happens. Any
        // unlock kind not matched here is treated as already owned.
        Say(pack.Unlock switch
        {
            ThemeUnlock.Medals => new AssistantLine(new($"“{pack.Name.En}” opens when every medal is unlocked — that's the golden one.",
                    $"O “{pack.Name.Pt}” abre quando todas as conquistas estiverem completas — é o dourado."),
                AssistantMood.Normal, new("See medals", "Ver conquistas"), nameof(AchievementsPage)),
            ThemeUnlock.Key => new AssistantLine(new($"“{pack.Name.En}” opens with a key. zenraren hands them out on Discord — paste it in the box up there.",
                    $"O “{pack.Name.Pt}” abre com uma key. O zenraren entrega elas no Discord — cole a sua na caixa aí em cima."),
                AssistantMood.Normal, new("Where to ask", "Onde pedir"), nameof(AboutPage)),
            ThemeUnlock.Level => new AssistantLine(new($"“{pack.Name.En}” opens at level {pack.Level} — I'm level {LevelService.Level}. Using the app gives me XP: medals, health checks, every change you make.",
                    $"O “{pack.Name.Pt}” abre no nível {pack.Level} — eu tô no nível {LevelService.Level}. Usar o app me dá XP: conquistas, análise de saúde, cada ajuste que você faz."),
                AssistantMood.Normal, new("See my level", "Ver meu nível"), nameof(AchievementsPage)),
            ThemeUnlock.Secret => new AssistantLine(new("That one is a secret — only a special key from zenraren opens it.",
                    "Esse é secreto — só uma key especial do zenraren abre ele.")),
            _ => new AssistantLine(new($"“{pack.Name.En}” is already yours.", $"O “{pack.Name.Pt}” já é seu."))
        });
    }

    /// <summary>
    /// A secret unlock gets its own line; every other key unlock gets the generic "key accepted"
    /// line.
    /// </summary>
    internal static void CelebrateTheme(ThemePack pack)
    {
        Say(new AssistantLine(pack.Unlock == ThemeUnlock.Secret
                ? new($"…A secret key. {pack.Name.En} came out of the Distortion World — it is in your store now.", $"…Uma key secreta. O {pack.Name.Pt} saiu do Mundo Distorcido — agora ele está na sua Loja.")
                : new($"Key accepted — “{pack.Name.En}” is on. New mascot, new colours, everywhere.", $"Key aceita — “{pack.Name.Pt}” no ar. Mascote novo, cores novas, no app inteiro."),
            AssistantMood.Happy));
    }

    /// <summary>Only the themes this PC hasn't unlocked yet are named as a reward: with a licence all of
    /// them are already open.</summary>
    private static void CelebrateLevel(int from, int to)
    {
        // Stored first, so a theme level-up that arrives within 3 seconds sees this time and stays
        // quiet.
        _lastLevelUp = DateTime.UtcNow;
        var rank = LevelService.TitleFor(to);
        // A change in rank is detected by comparing the English titles of the old and new level.
        var rankChanged = LevelService.TitleFor(from).En != rank.En;
        // Rewards with a level above the old one and up to the new one count, so a jump from 4 to
        // 6 includes rewards at 5 and 6 but not at 4. With an active licence everything is already
        // open, so no reward is named.
        var unlocked = LicenseService.IsActivated ? new List<LevelReward>() : LevelService.Rewards.Where(r => r.Level > from && r.Level <= to).ToList();
        var en = $"Level {to}!" + (rankChanged ? " I'm a " + rank.En + " now." : "");
        var pt = $"Nível {to}!" + (rankChanged ? " Agora eu sou " + rank.Pt + "." : "");

        // When rewards opened, the button leads to the store instead of the level screen.
        if (unlocked.Count > 0)
        {
            // Several rewards are joined into one quoted list, for example “A”, “B”.
            en += " And “" + string.Join("”, “", unlocked.Select(r => r.Pack.Name.En)) + "” just opened in the store.";
            pt += " E o tema “" + string.Join("”, “", unlocked.Select(r => r.Pack.Name.Pt)) + "” abriu na Loja.";
            // Returns after this line, so the level-up produces one bubble whether or not rewards
            // opened.
            Say(new AssistantLine(new(en, pt), AssistantMood.Happy, new("Open the store", "Abrir a Loja"), nameof(StorePage)));
            return;
        }

        // A plain level-up, or any level-up under a licence, points to the level screen.
        Say(new AssistantLine(new(en, pt), AssistantMood.Happy, new("See my level", "Ver meu nível"), nameof(AchievementsPage)));
    }

    /// <summary>A per-theme level-up: announce the jump and, of the skins still locked, the next one.</summary>
    private static void CelebrateThemeLevel(ThemePack pack, int from, int to)
    {
        // Uses the same range as app rewards: skins with a level above from and up to to. Only the
        // first unlocked skin is named, even when a jump opens several.
        var unlocked = LicenseService.IsActivated ? new List<ThemeSkin>() : pack.SkinsWithArt.Where(s => s.Level > from && s.Level <= to).ToList();
        if (unlocked.Count > 0)
        {
            var skin = unlocked[0];
            Say(new AssistantLine(new($"The {pack.Name.En} theme reached level {to} — and unlocked the “{skin.Name.En}” skin! Put it on with the Skins button on its card.",
                    $"O tema {pack.Name.Pt} chegou no nível {to} — e liberou a skin “{skin.Name.Pt}”! Coloca ela pelo botão Skins no cartão dele."),
                AssistantMood.Happy, new("Open the store", "Abrir a Loja"), nameof(StorePage)));
            // A skin unlock is always announced, even right after an app level-up.
            return;
        }
        // An app level-up announced a moment ago is enough for now.
        if (DateTime.UtcNow - _lastLevelUp < TimeSpan.FromSeconds(3)) return;

        // The nearest skin above the new level that isn't already unlocked. MinBy returns null
        // when none is left, and then no XP hint is added.
        var next = pack.SkinsWithArt.Where(s => s.Level > to && !ThemeStore.IsSkinUnlocked(pack, s)).MinBy(s => s.Level);
        // At or above MaxThemeLevel the line says the top was reached instead of just stating the
        // level.
        var en = to >= LevelService.MaxThemeLevel ? $"The {pack.Name.En} theme is at its top level, {to}. We really match."
            : $"The {pack.Name.En} theme is level {to} now.";
        var pt = to >= LevelService.MaxThemeLevel ? $"O tema {pack.Name.Pt} chegou no nível máximo, {to}. A gente combina mesmo."
            : $"O tema {pack.Name.Pt} subiu pro nível {to}.";
        if (next != null)
        {
            // XP still needed for this theme to reach the skin's level, as LevelService computes
            // it.
            var xpNeeded = LevelService.ThemeXpTo(pack, next.Level);
            en += $" {xpNeeded} XP more and the “{next.Name.En}” skin opens.";
            pt += $" Mais {xpNeeded} XP e libera a skin “{next.Name.Pt}”.";
        }
        // The store button goes with every theme level line, so the user can go and put the skin
        // on.
        Say(new AssistantLine(new(en, pt), AssistantMood.Happy, new("Open the store", "Abrir a Loja"), nameof(StorePage)));
    }

    /// <summary>
    /// A null skin means the user went back to the theme's base look.
    /// </summary>
    internal static void CelebrateSkin(ThemePack pack, ThemeSkin? skin)
    {
        // The colour sentence is added only when the skin carries Colors of its own.
        Say(new AssistantLine(skin is null
                ? new($"Back to my own look — {pack.Name.En} as it came.", $"De volta pro meu visual normal — o {pack.Name.Pt} de sempre.")
                : new($"New skin on: “{skin.Name.En}”!" + ((object?)skin.Colors == null ? "" : " The app's colours changed with me."),
                    $"Skin nova no ar: “{skin.Name.Pt}”!" + ((object?)skin.Colors == null ? "" : " As cores do app mudaram junto comigo.")),
            AssistantMood.Happy));
    }

    /// <summary>A master key that opened themes or skins — one line for all of them.</summary>
    internal static void CelebrateAllThemes(int opened, int skins)
    {
        // The skins count picks the wording. With no skins, the line is about themes only.
        Say(new AssistantLine(skins > 0
                ? new($"Master key! {opened} theme(s) and {skins} skin(s) just opened. Pick one below — the Skins button on a card changes my look.",
                    $"Key mestra! {opened} tema(s) e {skins} skin(s) liberados. Escolhe um aí embaixo — o botão Skins no cartão muda meu visual.")
                : new($"Master key! {opened} theme(s) just opened. Pick one below — each one swaps me for another Pokémon.",
                    $"Key mestra! {opened} tema(s) liberado(s). Escolhe um aí embaixo — cada um me troca por outro Pokémon."),
            AssistantMood.Happy));
    }

    internal static void CelebrateEverything()
    {
        // The title is looked up for level 50, so the rank named matches the level the line
        // states.
        var title = LevelService.TitleFor(50);
        Say(new AssistantLine(new($"The everything key! Every theme, every skin, every medal — and I'm level {50}, a {title.En}. The Skins button on each card changes my look.",
                $"A key que libera tudo! Todos os temas, todas as skins, todas as conquistas — e eu tô no nível {50}, {title.Pt}. O botão Skins em cada cartão muda meu visual."),
            AssistantMood.Happy));
    }

    /// <summary>
    /// Always points to the medals page; it is a celebration line, not a reaction.
    /// </summary>
    internal static void CelebrateAllMedals()
    {
        Say(new AssistantLine(new("Every medal, all at once! The golden Marshadow is on — look at me shine.",
                "Todas as conquistas de uma vez! O Marshadow dourado tá no ar — olha eu brilhando."),
            AssistantMood.Happy, new("See medals", "Ver conquistas"), nameof(AchievementsPage)));
    }

    /// <summary>What a medal is and exactly what to do to get it — or, if it's already done, when.</summary>
    internal static void ExplainAchievement(Achievement achievement)
    {
        // A finished medal shows its unlock date as day/month/year when UnlockedAt knows it.
        // Without a date the dash and date are left out.
        if (AchievementService.IsUnlocked(achievement.Id))
        {
            var on = AchievementService.UnlockedAt(achievement.Id);
            Say(new AssistantLine(new($"“{achievement.Title.En}” is done{(on is { } a ? $" — {a:dd/MM/yyyy}" : "")}. {achievement.Description.En}",
                    $"“{achievement.Title.Pt}” você já fez{(on is { } b ? $" — {b:dd/MM/yyyy}" : "")}. {achievement.Description.Pt}"),
                AssistantMood.Happy));
            return;
        }
        // A locked secret medal gives only a teasing hint, never its guide or progress.
        if (achievement.Secret)
        {
            Say(new AssistantLine(new("That one is a secret. I'll only say it has nothing to do with your PC… and everything to do with me.",
                    "Essa é secreta. Só vou dizer que ela não tem nada a ver com o seu PC… e tudo a ver comigo.")));
            return;
        }
        // The guide's second part is a how-to sentence, not a page, so no button goes with it.
        var (step, _) = AchievementService.GuideFor(achievement.Id);
        // Progress is computed from a fresh snapshot, so the number matches the current counters.
        var progress = AchievementService.ProgressText(achievement, AchievementService.Snapshot());
        // When there is no guide step, the description is used instead.
        var en = (step?.En ?? achievement.Description.En) + (progress.Length > 0 ? " You're at " + progress + "." : string.Empty);
        // Both languages follow the same rule: the guide step when present, otherwise the
        // description, then " You're at …" only when there is progress text.
        var pt = (step?.Pt ?? achievement.Description.Pt) + (progress.Length > 0 ? " Você está em " + progress + "." : string.Empty);
        Say(new AssistantLine(new(en, pt), AssistantMood.Normal));
    }

    // ----- changes made by hand, and changes made right now -----

    /// <summary>Changes that land one after another are reacted to as a single message, after a short pause.</summary>
    private static void ScheduleReaction()
    {
        // The lock keeps two history events on different threads from creating two timers.
        lock (Gate)
        {
            // A Timer built with only a callback has an infinite due time, so it stays idle until
            // Change sets one.
            _debounce ??= new System.Threading.Timer(_ => React());
            // Each call resets the single firing to 1.2 seconds from now. Example: changes at 0,
            // 500 and 1000 ms lead to one React at about 2200 ms.
            _debounce.Change(1200, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread when the debounce fires, compares history with what was seen
    /// before, and says at most one line.
    /// </summary>
    private static void React()
    {
        try
        {
            // Snapshot is taken before locking, so the lock only covers the seen and undone
            // bookkeeping.
            var all = HistoryService.Snapshot().ToList();
            var undone = all.Count(r => r.Undone);
            List<ChangeRecord> fresh;
            bool justUndid;
            lock (Gate)
            {
                // Seen.Add marks every new record as seen while filtering. Records that arrive
                // during a conversation are consumed here and are not reported later.
                fresh = all.Where(r => Seen.Add(r.Id)).ToList();
                // An undo shows up as a rise in the count of undone records, not as a new record.
                justUndid = undone > _undone;
                _undone = undone;
            }
            // No bubble pops in over a conversation in progress.
            if (Conversing) return;
            // A pure undo, with no new records alongside it, gets the "back to how it was" line.
            // If new records came with it, they take priority below.
            if (justUndid && fresh.Count == 0)
            {
                Say(new AssistantLine(new("Undone — back to how it was.", "Desfeito — voltou como estava."), AssistantMood.Happy));
                return;
            }
            // Nothing new and no undo means the timer fired with nothing to report.
            if (fresh.Count == 0) return;

            // Kind values are compared as plain strings, so they must match what the history
            // records store.
            var tweaks = fresh.Count(r => r.Kind == "tweak");
            // Several tweaks at once get one summary. Otherwise only the last new record is
            // described. Example: one tweak plus one DNS change gives tweaks = 1, so only the DNS
            // change, if it is last, is described.
            if (tweaks > 1)
            {
                Say(new AssistantLine(new($"{tweaks} tweaks applied. If anything feels odd, the History undoes them.",
                        $"{tweaks} ajustes aplicados. Se algo ficar estranho, o Histórico desfaz."),
                    AssistantMood.Happy, new("Open History", "Abrir Histórico"), nameof(HistoryPage)));
                return;
            }
            // The last new record in snapshot order decides which line is said.
            var last = fresh[^1];
            // The record's display title starts most lines.
            var title = HistoryService.TitleOf(last);
            // Each known kind adds its own follow-up to the title. An unknown kind just says the
            // title, and "shred" ignores it.
            var line = last.Kind switch
            {
                "clean" => new AssistantLine(new(title + " — there's room again.", title + ". Sobrou espaço de novo!"), AssistantMood.Happy),
                "tweak" => new AssistantLine(new(title + ". Undo it in the History if you don't like it.", title + ". Se não curtir, é só desfazer no Histórico."), AssistantMood.Happy),
                "dns" => new AssistantLine(new(title + ". If a site acts up, the History puts the old DNS back.", title + ". Se algum site estranhar, o Histórico volta o DNS antigo."), AssistantMood.Happy),
                "power" => new AssistantLine(new(title + ". More power to the processor.", title + ". Mais força pro processador."), AssistantMood.Happy),
                "app" => new AssistantLine(new(title + " — it's in the Start menu now.", title + " — já tá no menu Iniciar."), AssistantMood.Happy),
                "driver" => new AssistantLine(new(title + ". It may need a restart to finish.", title + ". Pode precisar reiniciar pra valer."), AssistantMood.Normal),
                "shred" => new AssistantLine(new("Gone. Not even I can find it now.", "Sumiu. Nem eu acho mais.")),
                "contextMenu" => new AssistantLine(new(title + ". Try it with a right-click.", title + ". Testa aí com o botão direito."), AssistantMood.Happy),
                "theme" => new AssistantLine(new("Windows is wearing my colours now. The History undoes it whenever you want.", "O Windows ficou com a minha cara. O Histórico desfaz quando você quiser."), AssistantMood.Happy),
                _ => new AssistantLine(new(title, title))
            };
            Say(line);
        }
        catch (Exception ex)
        {
            // Errors are logged here, so an exception never escapes the timer callback.
            Logger.Error("AssistantService.React", ex);
        }
    }

    /// <summary>
    /// Three score bands: 85 and above is Happy, 65 to 84 uses the default mood, and below 65 is
    /// Alert. Example: 70 lands in the middle band. Silent during a conversation.
    /// </summary>
    internal static void ReactToHealth(HealthReport report)
    {
        if (Conversing) return;
        var line = report.Score switch
        {
            >= 85 => new AssistantLine(new($"Score {report.Score}. This PC is in great shape.", $"Nota {report.Score}. Esse PC tá em ótima forma!"), AssistantMood.Happy),
            >= 65 => new AssistantLine(new($"Score {report.Score}. Not bad — have a look at the warnings below.", $"Nota {report.Score}. Tá bem, mas dá uma olhada nos avisos aí embaixo.")),
            _ => new AssistantLine(new($"Score {report.Score}. There's real stuff to fix down there.", $"Nota {report.Score}. Tem coisa de verdade pra resolver aí embaixo."), AssistantMood.Alert)
        };
        Say(line);
    }

    internal static void ReactToSpeed(SpeedResult result)
    {
        // A failed test, or one that finishes during a conversation, gets no comment.
        if (result.Error != null || Conversing) return;
        // The 0 format rounds to whole numbers, so 38.6 ms reads as 39. Ping of 40 ms or less
        // counts as good for online games and sets the Happy mood.
        var note = $"{result.PingMs:0} ms of ping and {result.DownloadMbps:0} Mbps down. {(result.PingMs <= 40 ? "Good for online games." : "A bit high for competitive games.")}";
        Say(new AssistantLine(new(note, $"{result.PingMs:0} ms de ping e {result.DownloadMbps:0} Mbps de download. {(result.PingMs <= 40 ? "Dá pra jogar online numa boa." : "Meio alto pra jogo competitivo.")}"), result.PingMs <= 40 ? AssistantMood.Happy : AssistantMood.Normal));
    }

    /// <summary>A new medal — and the last one gets a line of its own.</summary>
    private static void Announce(Achievement achievement)
    {
        // Checked after the unlock, so the final medal gets the all-medals line instead of its own
        // name.
        if (AchievementService.AllUnlocked)
        {
            Say(new AssistantLine(new("Every medal! Look at me now — the shiny Marshadow is on.",
                    "Todas as conquistas! Olha só pra mim agora — o Marshadow shiny tá ligado."), AssistantMood.Happy, new("See medals", "Ver conquistas"), nameof(AchievementsPage)));
            return;
        }
        // Any other medal is named by its title, with a button to the medals page.
        Say(new AssistantLine(new("Medal unlocked: " + achievement.Title.En + "!", "Conquista desbloqueada: " + achievement.Title.Pt + "!"), AssistantMood.Happy,
            new("See medals", "Ver conquistas"), nameof(AchievementsPage)));
    }

    /// <summary>Clicking her: four quick pokes in a row get a complaint, otherwise she says the next tip.</summary>
    internal static void Poke()
    {
        // NotePoke returns the running total, which the complaint quotes.
        var pokes = AchievementService.NotePoke();
        var now = DateTime.Now;
        // A poke within 3 seconds of the previous one extends the burst; a slower one starts over
        // at 1. Example: pokes at 0, 1, 2 and 3 seconds count 1, 2, 3, 4, so the fourth gets the
        // complaint.
        _pokeBurst = now - _lastPoke < TimeSpan.FromSeconds(3) ? _pokeBurst + 1 : 1;
        _lastPoke = now;

        if (_pokeBurst >= 4)
        {
            // Resetting to 0 means the next quick poke counts as 1 again, so the complaint needs
            // four more fast pokes.
            _pokeBurst = 0;
            Say(new AssistantLine(new($"Hey! That's {pokes} pokes. I'm a ghost, not a doorbell.", $"Ei! Já são {pokes} cutucadas. Eu sou um fantasma, não uma campainha."), AssistantMood.Alert));
            return;
        }
        // Any poke that doesn't finish a burst of four gives the next tip.
        NextTip();
    }
}
