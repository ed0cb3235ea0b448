/*
 * A chat page that looks at the PC in the background on its first activation, greets with a score,
 * and offers up to three kinds of fix: deleting leftover files, switching off startup programs and
 * switching on tweaks. Every fix goes through a card that lists what will change. Only the Filled
 * button on that card runs it, step by step; the page then looks at the PC again and flips the
 * offer rows to done in place. The same conversation runs Game Mode on and off, a speed test with
 * a DNS offer, and explanations of the current load. `_look` is the shared snapshot that offers,
 * buttons and the score all read, and `_busy` lets only one exchange run at a time through `Run`.
 * A side panel shows the score, the Game Mode state and live meters, sampled every 2 seconds only
 * while the page is on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// The front page of the app: Seven in a conversation. It greets, sums the PC up, offers the
/// fixes with what each one does, and does them the instant the person says yes.
/// </summary>
internal sealed class HomePage : PageBase
{
    /// <summary>
    /// Each icon is a one-character string built from a code point and handed to a CardRow, which
    /// draws it as that row's glyph.
    /// </summary>
    private static readonly string IconTrash = char.ConvertFromUtf32(0xE74D);
    private static readonly string IconPower = char.ConvertFromUtf32(0xE7E8);
    private static readonly string IconBolt = char.ConvertFromUtf32(0xE945);
    private static readonly string IconGlobe = char.ConvertFromUtf32(0xE774);
    private static readonly string IconScreen = char.ConvertFromUtf32(0xE7F4);
    private static readonly string IconGame = char.ConvertFromUtf32(0xE7FC);
    private static readonly string IconFolder = char.ConvertFromUtf32(0xE8B7);
    private static readonly string IconWarning = char.ConvertFromUtf32(0xE7BA);

    // One word per kind of fix: these tell a marked offer (see below) from the rest.
    private const string Junk = "junk";
    private const string Startup = "startup";
    /// <summary>
    /// Pending has no case of its own for this word: any kind that is neither Junk nor Startup
    /// falls through to the tweaks check.
    /// </summary>
    private const string Tweaks = "tweaks";

    /// <summary>
    /// The host's navigation callback, called with a page name such as nameof(MonitorPage),
    /// "StartupPage" or "GameModePage.1".
    /// </summary>
    private readonly Action<string> _open;
    private readonly ChatView _chat;
    private readonly HomeSidePanel _side;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread; Sample moves the slow reading onto a worker
    /// itself. It is started and stopped only by StartLive and StopLive.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock;
    /// <summary>
    /// Every offer row from every OffersCard shown so far, so SyncOffers can flip all copies of a
    /// kind to done. The list only grows; rows are never removed from it.
    /// </summary>
    private readonly List<(string Kind, CardRow Row)> _offers = new();
    /// <summary>
    /// Every "Fix all" bar and its button from each OffersCard, kept so that SyncOffers can hide
    /// the bar or renumber its label as findings drop.
    /// </summary>
    private readonly List<(CardButtons Bar, ChatButton Button)> _fixAlls = new();
    /// <summary>
    /// Guards _generation and _monitor, which the UI thread and the background task that opens the
    /// monitor both touch.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Set by the task that StartLive launches, and only if that start is still current. It stays
    /// null until the monitor opens, and again after StopLive; Sample falls back to other readings
    /// while it is null.
    /// </summary>
    private SystemMonitor? _monitor;
    /// <summary>
    /// Bumped by every StartLive and StopLive. A monitor whose opening started under an older value
    /// is disposed instead of kept.
    /// </summary>
    private int _generation;
    /// <summary>
    /// 1 while a reading is in flight, 0 otherwise; it is swapped with Interlocked so overlapping
    /// ticks skip instead of piling up.
    /// </summary>
    private int _sampling;

    /// <summary>
    /// The last CPU reading, kept so "My PC is slow" can talk about it. The clock asks for a
    /// new one every 2 seconds: a number that is nearly 2 seconds old is close enough.
    /// </summary>
    private double? _cpu;

    /// <summary>
    /// Why Seven says what he says. It is answered in the background when the screen opens;
    /// until it arrives, nothing is offered yet.
    /// </summary>
    private PcLook? _look;

    /// <summary>The options the person may be choosing between, waiting for their word.</summary>
    private ChatCard? _question;

    /// <summary>
    /// One opening, not one every time somebody comes back to the page: coming back only
    /// follows what the other screens changed.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True for the whole of a Run. A second exchange is dropped, Open holds its greeting, and
    /// FollowOtherScreens and OnGameSwitch stay out while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while Game Mode is being switched on or off. ShowGameMode then leaves the "Switching…"
    /// label alone, and ShowTray shows the game chips.
    /// </summary>
    private bool _switching;

    /// <summary>Seven already fixed something in this conversation.</summary>
    private bool _acted;

    /// <summary>The person already said something in this conversation.</summary>
    private bool _talked;

    // Seven speaks English by default; the language setting picks the Portuguese text.
    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>
    /// Builds the chat and the side panel and wires the clock and events. The live readings do not
    /// start here: they begin in OnActivated.
    /// </summary>
    internal HomePage(Action<string> open)
        : base(L("Chat", "Conversa"), string.Empty)
    {
        _open = open;

        // _chat is added before _side, so it sits at index 0 of Controls; WinForms docks it last,
        // and Fill takes only the space the right-docked panel leaves.
        _chat = new ChatView { Dock = DockStyle.Fill };
        _side = new HomeSidePanel { Dock = DockStyle.Right };
        _side.GameSwitchClicked += (_, _) => OnGameSwitch();

        Controls.Add(_chat);
        Controls.Add(_side);

        // The interval is 2000 ms, which is the age bound that the _cpu comment relies on.
        _clock = new System.Windows.Forms.Timer { Interval = 2000 };
        _clock.Tick += (_, _) => Sample();

        // Game Mode can be flipped elsewhere: follow as soon as it happens instead of
        // waiting for the next activation.
        HomeAdvisor.GameModeChanged += OnGameModeChanged;

        // _look is still null here, so the score shows its "Looking…" placeholder until Open fills
        // it in.
        ShowScore();
        ShowGameMode();
        ShowTray();

        // The door home: everything else is a click away in the menu on the left.
        _side.SetNote(L("Rather do it by hand? The usual screens are still in the menu on the left.", "Prefere mexer direto? As telas de sempre continuam no menu ao lado."));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The event is static, so without this unsubscribe it would keep a reference to the
            // page after disposal.
            HomeAdvisor.GameModeChanged -= OnGameModeChanged;
            // StopLive bumps the generation, so a monitor that is still being opened on a worker
            // disposes itself when it finishes.
            StopLive();
            _clock.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Leaving the page stops the clock and releases the monitor; coming back opens a new one.
    /// </summary>
    internal override void OnDeactivated() => StopLive();

    /// <summary>
    /// The first activation opens the conversation. Later ones only re-check what other screens may
    /// have changed, so the chat history is kept.
    /// </summary>
    internal override void OnActivated()
    {
        StartLive();
        ShowGameMode();

        if (_started)
        {
            FollowOtherScreens();
            return;
        }

        _started = true;

        // The time is in 24-hour form, e.g. "Today, 14:05", and marks where this conversation
        // began.
        var note = L($"Today, {DateTime.Now:HH:mm}", $"Hoje, {DateTime.Now:HH:mm}");
        _chat.Add(new ChatNote(note));

        Open();
    }

    /// <summary>
    /// You handled something on another screen, and my offers here still said it was waiting.
    /// They are worked out again in the background.
    /// </summary>
    private async void FollowOtherScreens()
    {
        // This is skipped when an exchange is running, because that exchange refreshes _look
        // itself. It is also skipped before the first look arrives, since there is nothing to
        // compare yet.
        if (_busy || _look is not { } held) return;

        try
        {
            // This is the same Refresh that Fix calls after its work, here with alsoPile off, and
            // it runs on a worker because it reads the system.
            var fresh = await Task.Run(() => HomeAdvisor.Refresh(held, alsoPile: false));
            // If another path replaced _look while this was running (Fix, an undo), the fresh
            // result is older than what is held, so it is dropped.
            if (IsDisposed || _busy || !ReferenceEquals(_look, held)) return;

            // Nothing a card offers changed: no rebuild, no flash, no word. Most visits end here.
            if (fresh.Tweaks.Count == held.Tweaks.Count && fresh.CanWait.Count == held.CanWait.Count
                && fresh.Startup.Count == held.Startup.Count && fresh.JunkBytes == held.JunkBytes)
            {
                _look = fresh;
                return;
            }

            _look = fresh;

            // Only the offers are updated in place: the cards Seven is already showing do not flicker.
            SyncOffers();
        }
        catch (Exception ex)
        {
            Logger.Error(nameof(HomePage) + ".FollowOtherScreens", ex);
        }
    }

    /// <summary>
    /// This hands work from background tasks to the UI thread with BeginInvoke. Before the handle
    /// exists, or after disposal, the work is dropped. The inner check catches a page that was
    /// disposed between queueing and running.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => { if (!IsDisposed) action(); })); }
        catch (InvalidOperationException) { /* the window went away while the work was running */ }
    }

    private ChatBubble Say(string markup) => _chat.Add(new ChatBubble(markup));

    /// <summary>
    /// Returns the thinking placeholder so the caller can Remove it once the awaited work is done.
    /// </summary>
    private ChatThinking Wait(string doing) => _chat.Add(new ChatThinking(doing));

    /// <summary>
    /// No delay at all with the reduced motion option on (Animator.Enabled false).
    /// The short pause between the person's word and Seven's next step only makes sense when things move, and
    /// with motion off it is just dead air in the middle of a conversation.
    /// </summary>
    private static Task Beat(int ms = 320) => Animator.Enabled ? Task.Delay(ms) : Task.CompletedTask;

    // --- Running what Seven promised ---------------------------------------------------------

    private async void Run(Func<Task> exchange, string? said = null)
    {
        // Only one exchange runs at a time: a click while another is in progress is ignored
        // without a word.
        if (_busy || IsDisposed) return;
        _busy = true;
        _chat.Busy = true;

        // Any options card still waiting is retired first, so its buttons cannot start a second,
        // stale exchange later.
        _question?.Retire();
        _question = null;

        // BeginConversation and the excited mascot are paired with their undo calls in finally, so
        // a failing exchange still resets them.
        AssistantService.BeginConversation();
        MascotAnimator.SetExcited(true);
        try
        {
            // This records that the person took part, even when the exchange has no bubble of its
            // own. Open reads it to decide whether to scroll back to the top.
            _talked = true;
            if (said is not null)
            {
                _chat.Add(new ChatBubble(said, mine: true));
                await Beat();
            }

            // The exchange is awaited inside try, so anything it throws is logged and answered
            // with a bubble. It never escapes this async void.
            if (!IsDisposed) await exchange();
        }
        catch (Exception ex)
        {
            Logger.Error(nameof(HomePage) + ".Run", ex);
            if (!IsDisposed) Say(L("Something went wrong on my side. The details are in the app's log.", "Deu algo errado por aqui. Os detalhes ficaram no log do app."));
        }
        finally
        {
            MascotAnimator.SetExcited(false);
            AssistantService.EndConversation();
            // _busy is cleared before the refresh below, so ShowTray sees the new _acted and Game
            // Mode state when it picks its heading and chips.
            _busy = false;
            if (!IsDisposed)
            {
                _chat.Busy = false;
                ShowGameMode();
                ShowTray();
                // Measured again once the exchange is over, so the answer lands in full.
                _chat.Relayout();
            }
        }
    }

    /// <summary>
    /// The card is remembered so that the next Run retires it, whichever button or chip starts that
    /// Run.
    /// </summary>
    private void Ask(ChatCard card)
    {
        _question = card;
        _chat.Add(card);
    }

    /// <summary>
    /// Builds an answer button. Clicking it retires the card named in closes and then runs the
    /// exchange with the button's own text as the person's bubble.
    /// </summary>
    private ChatButton Button(string text, ChatButtonStyle style, Func<Task> exchange, ChatCard? closes = null) =>
        new(text, style, () =>
        {
            closes?.Retire();             // choosing leaves no trace of the options behind
            Run(exchange, said: text);
        });

    // --- The navigation tray ------------------------------------------------------------------

    /// <summary>
    /// Chips that start the common conversations right away: the set changes while Game Mode
    /// is on.
    /// </summary>
    private void ShowTray()
    {
        // A chip runs its exchange with its own label as what the person said.
        ChatButton Chip(string text, Func<Task> exchange)
            => new(text, ChatButtonStyle.Chip, () => Run(exchange, text));

        // While Game Mode is on, or being switched, the tray offers only the game chips and has no
        // heading.
        if (HomeAdvisor.GameModeOn || _switching)
        {
            _chat.SetTray(null,
                Chip(L("I'm done playing", "Terminei de jogar"), DonePlaying),
                Chip(L("My game is stuttering", "Meu jogo está travando"), GameStutters),
                Chip(L("Test my internet", "Testar minha internet"), TestInternet));
            return;
        }

        // "Or" only while there are offers nobody has acted on yet.
        var offersWereAsked = _look is { Findings: > 0 } && !_acted;
        // The heading starts with "Or" only when the greeting showed offers that nothing has acted
        // on yet. Once any fix or DNS change lands, _acted drops it.
        _chat.SetTray(
            offersWereAsked ? L("Or click what you need right now:", "Ou clique no que você precisa agora:") : L("Click what you need right now:", "Clique no que você precisa agora:"),
            Chip(L("I'm going to play now", "Vou jogar agora"), PlayNow),
            Chip(L("My PC is slow", "Meu PC está lento"), PcIsSlow),
            Chip(L("Bad internet", "Internet ruim"), TestInternet),
            Chip(L("Free up space", "Liberar espaço"), () => AskClean(asNext: true)));
    }

    /// <summary>
    /// Runs once, from the first activation. A failed LookAsync is only logged: look stays null and
    /// the greeting says the answers still work.
    /// </summary>
    private async void Open()
    {
        var wait = Wait(L("Looking at your PC…", "Olhando o seu PC…"));
        PcLook? look = null;
        try
        {
            look = await HomeAdvisor.LookAsync();
        }
        catch (Exception ex) { Logger.Error(nameof(HomePage) + ".Open", ex); }

        // Clicking a chip while the PC is being looked at must not be talked over.
        while (_busy && !IsDisposed) await Task.Delay(150);
        if (IsDisposed) return;
        // The placeholder comes off only after any running exchange ends, so the greeting follows
        // that exchange instead of appearing in the middle of it.
        _chat.Remove(wait);

        if (look is null)
        {
            Say(L(Hello() + "! I couldn't look at the PC just now — but the answers below work all the same.", Hello() + "! Não consegui olhar o PC agora — mas as respostas aí embaixo funcionam do mesmo jeito."));
            return;
        }

        // From here on, the offers, the score panel and the tray's "Or" heading all read this
        // snapshot.
        _look = look;
        PerfLog.Note("home: the look at the PC arrived");
        ShowScore();
        ShowTray();

        var count = look.Findings;
        // The bands are 90 and up, 70–89, 50–69 and below 50, the same as the side panel's band.
        // For example, a score of 72 reads "It's doing well".
        var verdict = look.Score >= 90 ? L("It's in great shape", "Ele está ótimo")
                    : look.Score >= 70 ? L("It's doing well", "Ele está bem")
                    : look.Score >= 50 ? L("It's so-so", "Ele está mais ou menos")
                    : L("It needs some care", "Ele precisa de cuidado");

        // Findings counts what can be fixed here, and Troubles what only the check-up explains.
        // With no findings but some troubles, the summary points at the troubles card instead of
        // saying all is fine.
        var summary = count switch
        {
            0 when look.Troubles.Count > 0 => L("I have nothing to fix by myself, but look at this:", "Não tenho nada pra arrumar sozinho, mas olha isto:"),
            0 => L("I found nothing to fix right now.", "Não achei nada pra arrumar agora."),
            1 => L("I found 1 thing that could be better:", "Achei 1 coisa que dá pra melhorar:"),
            _ => L($"I found {count} things that could be better:", $"Achei {count} coisas que dá pra melhorar:"),
        };

        // Only when the person has not said anything yet does the chat scroll back to the top.
        var firstContact = !_talked;

        Say(L($"{Hello()}! I've just looked at your PC. {verdict}, with a score of **{look.Score} out of 100**. {summary}", $"{Hello()}! Acabei de olhar o seu PC. {verdict}, com nota **{look.Score} de 100**. {summary}"));

        // The offers card appears only when there is something to fix; the tray chips still work
        // without it.
        if (count > 0)
            _chat.Add(OffersCard(look));

        // What the scans cannot fix: advice only, with a button to the check-up.
        if (look.Troubles.Count > 0)
            _chat.Add(TroublesCard(look));

        // This scrolls to the top only when the person has not clicked anything yet, so a chip
        // answer they are reading is not scrolled away.
        if (firstContact) _chat.ShowFromTop();
    }

    /// <summary>
    /// Issues found on the PC that have no fix Seven may run, with a button to open the
    /// check-up where they are explained.
    /// </summary>
    private ChatCard TroublesCard(PcLook look)
    {
        // The troubles are joined into one line, e.g. two troubles read "A · B. That is what
        // weighs most on the score."
        var count = look.Troubles.Count;
        var what = string.Join(" · ", look.Troubles.Select(trouble => trouble.Value));
        return new ChatCard(
            new CardRow(IconWarning,
                count == 1 ? L("The check-up found 1 problem", "O check-up achou 1 problema") : L($"The check-up found {count} problems", $"O check-up achou {count} problemas"),
                what + L(". That is what weighs most on the score.", ". É o que mais pesa na nota."),
                new ChatButton(L("See check-up", "Ver check-up"), ChatButtonStyle.Outline, () => { AnalyzePage.ShowHealthNext(); _open(nameof(AnalyzePage)); })) { Tone = Theme.Warning });
    }

    /// <summary>
    /// The greeting for the time of day. The options themselves live in
    /// <see cref="AssistantService"/>, so everyone greets the same way.
    /// </summary>
    private static string Hello()
    {
        // Passes the current hour, 0–23, to the shared greeting table and then picks the language.
        var (en, pt) = AssistantService.HelloAt(DateTime.Now.Hour);
        return L(en, pt);
    }

    /// <summary>
    /// What Seven can fix here, in plain words, one row per kind, with a "Fix all" button
    /// that shows itself the moment there is more than one.
    /// </summary>
    private ChatCard OffersCard(PcLook look, CardRow? extra = null)
    {
        // A row is added for each kind the snapshot still has, and each one is registered in
        // _offers through Offer. The optional extra row goes after the offers, is not registered,
        // and so is never marked done.
        var card = new ChatCard();

        if (look.HasJunk)
            Offer(Junk, new CardRow(IconTrash, JunkTitle(look), L("Temporary files and update leftovers. Deleting them touches nothing of yours.", "Temporários e sobras de atualização. Apagar não mexe em nada seu."),
                Button(L("Clean", "Limpar"), ChatButtonStyle.Outline, () => AskClean(asNext: false))));

        if (look.HasStartup)
        {
            var count = look.Startup.Count;
            var idle = look.CanWait.Count;
            Offer(Startup, new CardRow(IconPower,
                count == 1 ? L("1 program opens with Windows", "1 programa abre junto com o Windows") : L($"{count} programs open with Windows", $"{count} programas abrem junto com o Windows"),
                idle == 1 ? L("1 of them doesn't need to open by itself. Switching it off uninstalls nothing.", "1 deles não precisa abrir sozinho. Desligar não desinstala nada.") : L($"{idle} of them don't need to open by themselves. Switching them off uninstalls nothing.", $"{idle} deles não precisam abrir sozinhos. Desligar não desinstala nada."),
                Button(L("See which", "Ver quais"), ChatButtonStyle.Outline, AskStartup)));
        }

        if (look.HasTweaks)
        {
            var count = look.Tweaks.Count;
            Offer(Tweaks, new CardRow(IconBolt,
                count == 1 ? L("1 tweak recommended for this PC", "1 ajuste recomendado pra este PC") : L($"{count} tweaks recommended for this PC", $"{count} ajustes recomendados pra este PC"),
                count == 1 ? L("It is safe, and it can be undone later.", "É seguro, e dá pra desfazer depois.") : L("They are safe, and they can be undone later.", "São seguros, e dá pra desfazer depois."),
                Button(L("See tweaks", "Ver ajustes"), ChatButtonStyle.Outline, AskTweaks)));
        }

        if (extra is not null) card.Add(extra);

        // The click is set after construction because it reads fixAll.Text at click time. That
        // label may have been renamed by SyncOffers, e.g. from "Fix all 3 now" to "Fix both now".
        var fixAll = new ChatButton(FixAllLabel(look.Findings), ChatButtonStyle.Filled, null);
        fixAll.Click = () => Run(() => AskAll(), said: fixAll.Text);
        // With a single finding the bar is hidden, since that row's own button already does the
        // job; SyncOffers shows or hides it later.
        var bar = new CardButtons(fixAll) { Note = L("Before I touch anything, I show what will change.", "Antes de mexer, eu mostro o que vai mudar."), Visible = look.Findings > 1 };
        // Each bar is kept, so a later sync updates every "Fix all" the chat is still showing, not
        // only the newest.
        _fixAlls.Add((bar, fixAll));
        card.Add(bar);

        return card;

        // Records the row under its kind and puts it on the card, so SyncOffers can find it later.
        void Offer(string kind, CardRow row)
        {
            _offers.Add((kind, row));
            card.Add(row);
        }
    }

    /// <summary>
    /// The size comes from the snapshot's JunkBytes, so SyncOffers can retitle the row after a
    /// refresh.
    /// </summary>
    private static string JunkTitle(PcLook look) => L(HomeAdvisor.Size(look.JunkBytes) + " of leftover files", HomeAdvisor.Size(look.JunkBytes) + " de arquivos sobrando");

    // --- The offers, marked done as they happen -------------------------------------------------

    private static string FixAllLabel(int count) => count == 2 ? L("Fix both now", "Resolver as 2 agora") : L($"Fix all {count} now", $"Resolver as {count} agora");

    /// <summary>
    /// Returns true while the snapshot still has work of that kind. With no snapshot, every kind
    /// reads as not pending, so its row would show "Done".
    /// </summary>
    private bool Pending(string kind)
        => _look is { } look && kind switch
        {
            Junk => look.HasJunk,
            Startup => look.HasStartup,
            _ => look.HasTweaks,
        };

    /// <summary>
    /// Updates the existing rows and bars in place. gained is the score change to report, and it is
    /// passed straight to ShowScore.
    /// </summary>
    private void SyncOffers(int gained = 0)
    {
        // States flip in place: recreating a row would light it up again.
        foreach (var (kind, row) in _offers)
        {
            // A null DoneText means the row is still on offer; any other value marks it done.
            row.DoneText = Pending(kind) ? null : L("Done", "Feito");
            // A junk row that is still pending gets its title resized to the bytes left after the
            // refresh.
            if (kind == Junk && _look is { HasJunk: true } look) row.Title = JunkTitle(look);
        }

        foreach (var (bar, fixAll) in _fixAlls)
        {
            // The bar shows only with two or more findings, e.g. 3 becomes "Fix all 3 now" and 2
            // becomes "Fix both now". At 1 or 0 it hides and keeps its last label.
            var count = _look?.Findings ?? 0;
            bar.Visible = count > 1;
            if (count > 1) fixAll.Text = FixAllLabel(count);
        }

        // The score and its footnote follow the same snapshot; the Relayout re-measures rows whose
        // text changed.
        ShowScore(gained);
        _chat.Relayout();
    }

    /// <summary>
    /// A card with thirty lines buries the message: past the limit, the first few are read
    /// out and the rest is one honest line.
    /// </summary>
    private static IReadOnlyList<ListEntry> Shortened(IReadOnlyList<ListEntry> entries, int keep)
        => entries.Count <= keep + 1
            ? entries
            : entries.Take(keep).Append(new ListEntry(L($"and {entries.Count - keep} more", $"e mais {entries.Count - keep}"), Faint: true)).ToList();

    // --- Scans as cards you can decline ---------------------------------------------------

    /// <summary>Which temporaries it would throw away, in plain words.</summary>
    private static CardList JunkList(IReadOnlyList<JunkPile> piles, int keep = 8)
    {
        // The total counts every pile, including those that Shortened folds into one line. With
        // keep 8, nine piles are all listed, since keep + 1 still fits, while twelve show eight
        // and then "and 4 more".
        var bytes = piles.Sum(pile => pile.Bytes);
        return new CardList(L("Delete " + HomeAdvisor.Size(bytes) + " of leftover files", "Apagar " + HomeAdvisor.Size(bytes) + " de arquivos sobrando"),
            Shortened(piles.Select(pile => new ListEntry(pile.Target.Title.Value, HomeAdvisor.Size(pile.Bytes))).ToList(), keep))
        { Note = L("This can't be undone. It doesn't touch photos, documents or programs.", "Isso não dá pra desfazer. Não mexe em fotos, documentos nem programas."), Warning = true };
    }

    /// <summary>Who would stop opening on their own, in plain words.</summary>
    private static CardList StartupList(IReadOnlyList<StartupEntry> entries, int keep = 8)
        => new(entries.Count == 1 ? L("Switch off 1 startup program", "Desligar 1 programa da inicialização") : L($"Switch off {entries.Count} startup programs", $"Desligar {entries.Count} programas da inicialização"),
            Shortened(entries.Select(entry => new ListEntry(HomeAdvisor.NameOf(entry), entry.Publisher.Length > 0 ? entry.Publisher : null)).ToList(), keep))
        { Note = L("They stay installed and open when you click them. It can be undone.", "Eles continuam instalados e abrem quando você clicar. Dá pra desfazer.") };

    /// <summary>The tweaks Seven picked, with what each one does.</summary>
    private static CardList TweakList(IReadOnlyList<TweakAdvice> advice, bool withReasons)
        => new(advice.Count == 1 ? L("Switch on 1 recommended tweak", "Ligar 1 ajuste recomendado") : L($"Switch on {advice.Count} recommended tweaks", $"Ligar {advice.Count} ajustes recomendados"),
            Shortened(advice.Select(item => new ListEntry(item.Title.Value, null, withReasons ? item.Why.Value : null)).ToList(), withReasons ? 6 : 8))
        { Note = HomeAdvisor.MakesRestorePoint ? L("They are safe and can be undone. I try to make a Windows restore point first, just in case.", "São seguros e dá pra desfazer. Antes eu tento criar um ponto de restauração do Windows, por garantia.") : L("They are safe, and they can be undone later.", "São seguros, e dá pra desfazer depois.") };

    // --- Doing what was promised, showing the amounts ------------------------------------------

    /// <summary>What Seven says when a card is declined: that nothing was touched.</summary>
    private Task NeverMind()
    {
        Say(L("All right, I haven't touched anything.", "Tudo bem, não mexi em nada."));
        // Returns a finished task so that it fits Button's Func<Task>, like the real answers.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The temporaries, asked about before anything is deleted. There is no undo: the card
    /// says so before asking, not after.
    /// </summary>
    private async Task AskClean(bool asNext)
    {
        // The scan runs fresh on a worker rather than trusting the snapshot's JunkBytes, so the
        // card names what is on disk right now.
        var wait = Wait(L("Checking what can go…", "Vendo o que dá pra apagar…"));
        var piles = await Task.Run(HomeAdvisor.ScanJunk);
        if (IsDisposed) return;
        _chat.Remove(wait);

        var bytes = piles.Sum(pile => pile.Bytes);
        // Anything under 1 MiB (1,048,576 bytes) counts as nothing to clean. For example, 600 KB
        // of piles gets the "already clean" answer and a link to the disk map instead.
        if (bytes < 1024 * 1024)
        {
            Say(L("I found nothing left over: on my side this disk is already clean.", "Não achei nada sobrando: por aqui o disco já está limpo."));
            _chat.Add(new ChatCard(new CardRow(IconFolder, L("See what takes up the disk", "Ver o que ocupa o disco"), L("The disk map lists the folders from biggest to smallest. It only looks.", "O mapa do disco mostra as pastas da maior pra menor. Ele só olha."),
                new ChatButton(L("Open the map", "Abrir o mapa"), ChatButtonStyle.Outline, () => _open("DiskMapPage")))));
            return;
        }

        // From the tray chip the amount is new, so it is stated. From the offer row the title has
        // already shown it.
        Say(asNext
            ? L("I can free **" + HomeAdvisor.Size(bytes) + "**. This is exactly what goes — nothing happens until you say so:", "Dá pra liberar **" + HomeAdvisor.Size(bytes) + "**. Olha exatamente o que sai — nada acontece até você mandar:")
            : L("This is exactly what I would delete. Nothing happens until you say so:", "Olha exatamente o que eu apagaria. Nada acontece até você mandar:"));
        // The Delete button is bound to these scanned piles, so it deletes exactly what the card
        // lists, without scanning again.
        var card = new ChatCard(JunkList(piles));
        card.Add(new CardButtons(
            Button(L("Delete now", "Apagar agora"), ChatButtonStyle.Filled, () => Fix(piles, null, null), closes: card),
            Button(L("Not now", "Agora não"), ChatButtonStyle.Outline, NeverMind, closes: card)));
        Ask(card);
    }

    /// <summary>
    /// This reads the list from the snapshot without scanning again. With no snapshot, or once the
    /// list has been handled, it answers that nothing is left.
    /// </summary>
    private Task AskStartup()
    {
        var idle = _look?.CanWait ?? Array.Empty<StartupEntry>();
        if (idle.Count == 0)
        {
            Say(L("Nothing left to switch off there.", "Aí não sobrou nada pra desligar."));
            return Task.CompletedTask;
        }

        Say(idle.Count == 1 ? L("This one opens by itself and could wait until you click it:", "Este abre sozinho e pode esperar você clicar nele:") : L($"These {idle.Count} open by themselves and could wait until you click them:", $"Estes {idle.Count} abrem sozinhos e podem esperar você clicar neles:"));
        var card = new ChatCard(StartupList(idle));
        // The "Pick one by one" button is a plain ChatButton, not made with Button. It does not go
        // through Run or retire the card; it only navigates.
        card.Add(new CardButtons(
            Button(idle.Count == 1 ? L("Switch it off", "Desligar") : L("Switch off all " + idle.Count + "", "Desligar os " + idle.Count + ""), ChatButtonStyle.Filled, () => Fix(null, idle, null), closes: card),
            Button(L("Not now", "Agora não"), ChatButtonStyle.Outline, NeverMind, closes: card),
            new ChatButton(L("Pick one by one", "Escolher um por um"), ChatButtonStyle.Outline, () => _open("StartupPage"))));
        Ask(card);
        return Task.CompletedTask;
    }

    private Task AskTweaks()
    {
        // As with startup, this uses the snapshot's list; the card shows each tweak's reason, up
        // to six before the "more" line.
        var advice = _look?.Tweaks ?? Array.Empty<TweakAdvice>();
        if (advice.Count == 0)
        {
            Say(L("Those are all on already.", "Esses já estão todos ligados."));
            return Task.CompletedTask;
        }

        Say(advice.Count == 1 ? L("This is the one, and why it helps on this PC:", "É este aqui, e por que ele ajuda neste PC:") : L("These are the ones, and why each helps on this PC:", "São estes, e por que cada um ajuda neste PC:"));
        var card = new ChatCard(TweakList(advice, withReasons: true));
        card.Add(new CardButtons(
            Button(advice.Count == 1 ? L("Switch it on", "Ligar") : L("Switch on all " + advice.Count + "", "Ligar os " + advice.Count + ""), ChatButtonStyle.Filled, () => Fix(null, null, advice), closes: card),
            Button(L("Not now", "Agora não"), ChatButtonStyle.Outline, NeverMind, closes: card),
            new ChatButton(L("See every tweak", "Ver todos os ajustes"), ChatButtonStyle.Outline, () => _open("TweaksPage"))));
        Ask(card);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The big button: ALL of it, named before it happens.
    /// </summary>
    private async Task AskAll()
    {
        // The snapshot is taken once, so the card and the Go ahead button stay consistent even if
        // _look is replaced during the scan.
        var look = _look;
        if (look is null || look.Findings <= 0)
        {
            Say(L("There is nothing left to fix.", "Não sobrou nada pra resolver."));
            return;
        }

        IReadOnlyList<JunkPile>? piles = null;
        if (look.HasJunk)
        {
            var wait = Wait(L("Putting together what will change…", "Separando o que vai mudar…"));
            piles = await Task.Run(HomeAdvisor.ScanJunk);
            if (IsDisposed) return;
            _chat.Remove(wait);
            // An empty scan drops the junk part from both the card and the later Fix, instead of
            // showing an empty list.
            if (piles.Count == 0) piles = null;
        }

        // Startup programs and tweaks come from the snapshot as they are. A kind with nothing
        // pending passes null, so Fix skips it.
        var idle = look.HasStartup ? look.CanWait : null;
        var advice = look.HasTweaks ? look.Tweaks : null;

        Say(L("Before I touch anything, this is what will change:", "Antes de mexer, olha o que vai mudar:"));
        var card = new ChatCard();
        // The lists are shorter here than on their own cards (4 piles, 5 programs, 8 tweaks
        // without reasons) because all three share one card.
        if (piles is not null) card.Add(JunkList(piles, keep: 4));
        if (idle is not null) card.Add(StartupList(idle, keep: 5));
        if (advice is not null) card.Add(TweakList(advice, withReasons: false));
        card.Add(new CardButtons(
            Button(L("Go ahead", "Pode fazer"), ChatButtonStyle.Filled, () => Fix(piles, idle, advice), closes: card),
            Button(L("Not now", "Agora não"), ChatButtonStyle.Outline, NeverMind, closes: card)));
        Ask(card);
    }

    /// <summary>
    /// Runs one step at a time, so the page never stops showing what it is doing, and ends
    /// on the score it just earned.
    /// </summary>
    private async Task Fix(IReadOnlyList<JunkPile>? junk, IReadOnlyList<StartupEntry>? startup, IReadOnlyList<TweakAdvice>? tweaks)
    {
        // The snapshot before the work is kept to compare scores at the end. Without one, Fix does
        // nothing.
        var before = _look;
        if (before is null) return;

        var steps = new CardSteps();
        // Each step index comes from steps.Add in this order, and -1 marks a step that will not
        // run. The restore point exists only alongside tweaks, and only when MakesRestorePoint is
        // set.
        var cleanStep = (junk is { Count: > 0 }) ? steps.Add(L("Delete the leftover files", "Apagar os arquivos sobrando")) : -1;
        var startupStep = (startup is { Count: > 0 }) ? steps.Add(startup.Count == 1 ? L("Switch off 1 startup program", "Desligar 1 programa da inicialização") : L($"Switch off {startup.Count} startup programs", $"Desligar {startup.Count} programas da inicialização")) : -1;
        var pointStep = (tweaks is { Count: > 0 } && HomeAdvisor.MakesRestorePoint) ? steps.Add(L("Make a Windows restore point", "Criar um ponto de restauração do Windows")) : -1;
        var tweakStep = (tweaks is { Count: > 0 }) ? steps.Add(tweaks.Count == 1 ? L("Switch on 1 tweak", "Ligar 1 ajuste") : L($"Switch on {tweaks.Count} tweaks", $"Ligar {tweaks.Count} ajustes")) : -1;
        // With nothing to do, no working card appears at all.
        if (steps.Count == 0) return;

        // "Fix all" runs several jobs one after another: the head says which step it is on.
        var things = (cleanStep >= 0 ? 1 : 0) + (startupStep >= 0 ? 1 : 0) + (tweakStep >= 0 ? 1 : 0);
        // `things` counts the kinds of fix, not the steps: junk plus tweaks with a restore point
        // makes 3 steps but reads "fixed all 2".
        var head = new CardHead(L("Working on it", "Resolvendo"));
        var working = _chat.Add(new ChatCard(head, steps));
        // `finished` is shared by the local Begin and Finish, and both the progress bar and the
        // subtitle are computed from it.
        var finished = 0;
        long freed = 0;
        FixOutcome? off = null;
        FixOutcome? on = null;

        if (cleanStep >= 0)
        {
            Begin(cleanStep, L("Deleting the leftover files…", "Apagando os arquivos sobrando…"));
            // Clean returns the number of bytes actually freed, which can be less than what was
            // scanned.
            freed = await Task.Run(() => HomeAdvisor.Clean(junk!));
            // If the page goes away mid-run, the remaining steps and the refresh are skipped: the
            // work already done stays done.
            if (IsDisposed) return;
            Finish(cleanStep, L(HomeAdvisor.Size(freed) + " freed", HomeAdvisor.Size(freed) + " liberados"));
        }

        if (startupStep >= 0)
        {
            Begin(startupStep, L("Switching startup programs off…", "Desligando programas da inicialização…"));
            off = await Task.Run(() => HomeAdvisor.SwitchOffStartup(startup!));
            if (IsDisposed) return;
            Finish(startupStep, L($"{off.Count} switched off at startup", off.Count == 1 ? "1 desligado da inicialização" : $"{off.Count} desligados da inicialização"));
        }

        if (pointStep >= 0)
        {
            Begin(pointStep, L("Making a restore point (this one takes a while)…", "Criando um ponto de restauração (esse demora um pouco)…"));
            // A refused restore point does not stop the tweaks. The step is marked skipped but
            // still counts as finished, so the progress bar keeps moving.
            var made = await Task.Run(HomeAdvisor.MakeRestorePoint);
            if (IsDisposed) return;
            if (made) Finish(pointStep, L("Restore point made", "Ponto de restauração criado"));
            else
            {
                finished++;
                steps.Set(pointStep, StepState.Skipped, L("No restore point: Windows didn't let me make one", "Sem ponto de restauração: o Windows não deixou criar"));
                steps.Progress = (double)finished / steps.Count;
                _chat.Relayout();
            }
        }

        if (tweakStep >= 0)
        {
            Begin(tweakStep, L("Switching the tweaks on…", "Ligando os ajustes…"));
            on = await Task.Run(() => HomeAdvisor.SwitchOnTweaks(tweaks!));
            if (IsDisposed) return;
            Finish(tweakStep, L($"{on.Count} switched on", on.Count == 1 ? "1 ligado" : $"{on.Count} ligados"));
        }

        // The offers drop away as each one is done.
        var after = await Task.Run(() => HomeAdvisor.Refresh(before, alsoPile: cleanStep >= 0));
        // alsoPile is on only when a clean step ran, and the refresh starts from the before
        // snapshot.
        if (IsDisposed) return;

        // The short pause lets the last step's "done" show before the working card is swapped for
        // the result.
        await Beat(450);
        if (IsDisposed) return;
        // The new snapshot replaces the old one. _acted drops the tray's "Or" and lets
        // FollowOtherScreens accept later changes.
        _look = after;
        _acted = true;
        _chat.Remove(working);
        // One kind of fix gets its own title, several get "fixed all N". The aside shows one
        // number when the score did not move, otherwise "before → after", e.g. 64 → **71**.
        var result = new ChatCard(new CardHead(things > 1 ? L($"Done, I fixed all {things}", $"Pronto, resolvi as {things}") : cleanStep >= 0 ? L("Done, cleaned", "Pronto, limpei") : startupStep >= 0 ? L("Done, switched off", "Pronto, desliguei") : L("Done, switched on", "Pronto, liguei")) { Done = true,
            Aside = before.Score == after.Score ? L($"PC score: **{after.Score}**", $"Nota do PC: **{after.Score}**") : L($"PC score: {before.Score} → **{after.Score}**", $"Nota do PC: {before.Score} → **{after.Score}**") });
        if (cleanStep >= 0)
        {
            var drive = HomeAdvisor.SystemDrive;
            // Zero bytes freed means every file was busy, so that line carries no "can't be
            // undone" note.
            result.Add(new CardLine(freed > 0 ? L(HomeAdvisor.Size(freed) + " freed on drive " + drive, HomeAdvisor.Size(freed) + " liberados no disco " + drive) : L("Nothing could be deleted: those files are in use right now", "Não deu pra apagar nada: esses arquivos estão em uso agora"))
            { Note = freed > 0 ? L("Can't be undone", "Não dá pra desfazer") : null });
        }
        // Startup changes get an Undo line that takes them back through UndoLine.
        if (off is not null) result.Add(UndoLine(off.Count == 1 ? L("1 program no longer opens with Windows", "1 programa não abre mais com o Windows") : L($"{off.Count} programs no longer open with Windows", $"{off.Count} programas não abrem mais com o Windows"), off, L("Undone: they open with Windows again, as before.", "Desfeito: eles voltaram a abrir com o Windows, como antes.")));
        if (on is not null)
        {
            result.Add(UndoLine(on.Count == 1 ? L("1 recommended tweak switched on", "1 ajuste recomendado ligado") : L($"{on.Count} recommended tweaks switched on", $"{on.Count} ajustes recomendados ligados"), on, L("Undone: those tweaks are back the way they were.", "Desfeito: esses ajustes voltaram como estavam.")));
            // The restart hint appears only when the tweak outcome says it needs one.
            if (on.NeedsRestart) result.Add(new CardText(L("Some of them only take effect after the PC restarts.", "Parte deles só passa a valer depois de reiniciar o PC.")) { Seamless = true });
        }
        _chat.Add(result);
        // The gain is after minus before. For example, 71 − 64 = 7 shows "Up 7 points just now";
        // zero or less falls back to the findings count.
        SyncOffers(gained: after.Score - before.Score);
        _side.SetNote(L("Everything it does is kept in History, with an undo button.", "Tudo que ele faz fica guardado em Histórico, com botão de desfazer."));

        // Puts progress halfway into the current step. With 3 steps and 1 finished, the bar is at
        // 1.5 / 3 = 0.5 and the subtitle reads "Step 2 of 3".
        void Begin(int step, string doing)
        {
            steps.Set(step, StepState.Running, doing);
            steps.Progress = (finished + 0.5) / steps.Count;
            head.Subtitle = L($"Step {finished + 1} of {steps.Count}.", $"Passo {finished + 1} de {steps.Count}.");
            _chat.Relayout();
        }

        // Counts the step and sets progress to its end, e.g. 2 of 3 finished gives 0.67.
        void Finish(int step, string done)
        {
            finished++;
            steps.Set(step, StepState.Done, done);
            steps.Progress = (double)finished / steps.Count;
            _chat.Relayout();
        }
    }

    /// <summary>
    /// One line that names what was done, with a button that takes it back and says so.
    /// A fix Seven could not undo keeps the line and loses the button.
    /// </summary>
    private CardLine UndoLine(string text, FixOutcome outcome, string undone)
    {
        // The undo button appears only when the outcome can be undone. Otherwise the line points
        // to History, or stays bare when nothing was changed.
        var line = new CardLine(text);

        if (!outcome.CanUndo)
        {
            if (outcome.Count > 0) line.Note = L("Undo it in History", "Desfaça no Histórico");
            return line;
        }

        // The click is set after construction because the lambda toggles undo.Busy on the button
        // itself.
        var undo = new ChatButton(L("Undo", "Desfazer"), ChatButtonStyle.Small, null);
        // Undo goes through Run like any other exchange, so it waits its turn and shows "Undo" as
        // what the person said.
        undo.Click = () => Run(async () =>
        {
            undo.Busy = true;
            _chat.Relayout();

            // Both the undo and the fresh look run on workers, in that order, so the refresh sees
            // the state after the undo.
            var back = await Task.Run(() => HomeAdvisor.Undo(outcome));
            var current = _look;
            PcLook? look = null;
            if (current is not null)
                look = await Task.Run(() => HomeAdvisor.Refresh(current, alsoPile: false));

            if (IsDisposed) return;
            undo.Busy = false;
            // On failure the button stays on the line, so the undo can be tried again.
            if (!back)
            {
                Say(L("I couldn't undo that one. The History screen shows what happened.", "Essa eu não consegui desfazer. A tela Histórico mostra o que aconteceu."));
                return;
            }

            // On success the button is removed and the line is marked undone; offers that are
            // pending again light back up through SyncOffers.
            line.Button = null;
            line.Note = L("Undone", "Desfeito");
            if (look is not null) _look = look;
            SyncOffers();
            Say(undone);
        }, said: undo.Text);

        line.Button = undo;
        return line;
    }

    // --- Game Mode --------------------------------------------------------------------------

    /// <summary>
    /// Switching Game Mode on shows each step as it happens and can be cancelled; what was
    /// already changed is put back.
    /// </summary>
    private async Task PlayNow()
    {
        // Asking twice is harmless: if Game Mode is already on, this only says so.
        if (HomeAdvisor.GameModeOn)
        {
            Say(L("Game Mode is already on. Good game!", "O Modo Jogo já está ligado. Bom jogo!"));
            return;
        }

        // Seven names the plan before touching anything: each step of the card is one line of
        // that plan, rewritten when it finishes. The work runs in the background.
        var plan = HomeAdvisor.GameModeSteps();
        // The promise is repeated under the head as each step's subtitle.
        var promise = L("When you're done, I put everything back as it was.", "Quando você terminar, eu devolvo tudo como estava.");

        // The token source lives until PlayNow returns. WorksWhileBusy keeps Cancel clickable
        // while the chat is in its busy state.
        using var cancel = new CancellationTokenSource();
        var stop = new ChatButton(L("Cancel", "Cancelar"), ChatButtonStyle.Small, null) { WorksWhileBusy = true };
        stop.Click = () => { cancel.Cancel(); stop.Enabled = false; _chat.Relayout(); };

        var head = new CardHead(L("Switching Game Mode on", "Ligando o Modo Jogo")) { Subtitle = promise, Button = stop };
        var steps = new CardSteps(plan.Select(step => step.Waiting.Value));
        _chat.Add(new ChatCard(head, steps));

        // Setting _switching keeps ShowGameMode from overwriting the "Switching on…" label and
        // switches the tray to the game chips.
        _switching = true;
        _side.SetGameMode(true, L("Switching on…", "Ligando…"), busy: true);
        ShowTray();

        var finished = 0;
        // TurnGameModeOn reports each step twice from its worker: once as (id, null) when it
        // starts, and once as (id, true or false) when it has changed something or found it
        // already set. Each report is moved to the UI thread through Ui.
        var confirmed = await Task.Run(() => HomeAdvisor.TurnGameModeOn(plan, (id, changed) => Ui(() =>
        {
            var at = -1;
            // Steps are matched by Id. A report for an unknown id, or one that arrives after
            // switching ended, is ignored.
            for (var n = 0; n < plan.Count; n++) if (plan[n].Id == id) at = n;
            if (at < 0 || !_switching) return;

            if (changed is null)
            {
                // First report: this step happens now.
                steps.Set(at, StepState.Running, plan[at].Doing.Value);
                // Progress sits halfway into the running step, e.g. 1 of 4 done gives 1.5 / 4.
                steps.Progress = (finished + 0.5) / plan.Count;
                // The subtitle uses the step's place in the plan, not the finished count, so it
                // names the step that reported.
                head.Subtitle = L($"Step {at + 1} of {plan.Count}. {promise}", $"Passo {at + 1} de {plan.Count}. {promise}");
            }
            else
            {
                finished++;
                // A step that found things already as wanted shows its Unchanged text instead of
                // Done.
                steps.Set(at, StepState.Done, (changed.Value ? plan[at].Done : plan[at].Unchanged).Value);
                steps.Progress = (double)finished / plan.Count;
            }
            _chat.Relayout();
        }), cancel.Token));

        if (IsDisposed) return;
        // _switching is cleared on both outcomes, so the side panel and tray go back to following
        // the real state once Run finishes.
        _switching = false;
        stop.Visible = false;

        // confirmed is false after a cancel. In that case the advisor has already put back what it
        // changed, as the head below then states.
        if (confirmed)
        {
            head.Title = L("Game Mode is on", "Modo Jogo ligado");
            head.Subtitle = promise;
            head.Done = true;
            steps.Progress = 1;

            Say(L("All set. Good game! When you finish, click “I'm done playing”.", "Pronto. Bom jogo! Quando terminar, clica em “Terminei de jogar”."));
            _side.SetNote(L("Everything it does is kept in History, with an undo button.", "Tudo que ele faz fica guardado em Histórico, com botão de desfazer."));
            return;
        }

        // What already had time to apply was put back, and the rest of the card reads as
        // cut off, not as failures.
        head.Title = L("Cancelled", "Cancelado");
        // The subtitle tells the person the changes were put back, and SkipRest marks the steps
        // that never ran.
        head.Subtitle = L("What I had already changed is back as it was.", "O que eu já tinha mudado voltou como estava.");
        // SkipRest marks the steps that never ran as skipped rather than failed.
        steps.SkipRest();
        steps.Progress = 0;
        Say(L("Cancelled. Game Mode is off and nothing stayed changed.", "Cancelei. O Modo Jogo está desligado e nada ficou mudado."));
    }

    /// <summary>
    /// Switching off has no cancel button. _switching holds the "Switching off…" label while the
    /// worker restores everything.
    /// </summary>
    private async Task DonePlaying()
    {
        if (!HomeAdvisor.GameModeOn)
        {
            Say(L("Game Mode is already off.", "O Modo Jogo já está desligado."));
            return;
        }

        _switching = true;
        _side.SetGameMode(false, L("Switching off…", "Desligando…"), busy: true);

        var wait = Wait(L("Putting everything back…", "Devolvendo tudo como estava…"));
        await Task.Run(HomeAdvisor.TurnGameModeOff);
        if (IsDisposed) return;
        _switching = false;
        _chat.Remove(wait);

        Say(L("Game Mode is off. Power plan, Windows updates and background services are back as they were.", "Modo Jogo desligado. Energia, atualizações do Windows e serviços de fundo voltaram como estavam."));
    }

    // --- Seven's own questions ----------------------------------------------------------------

    /// <summary>
    /// "My game is stuttering": what the memory and processor say right now, and where the
    /// recipes and the live monitor are.
    /// </summary>
    private async Task GameStutters()
    {
        // Memory is read fresh, while the processor comes from the last live reading in _cpu.
        var wait = Wait(L("Looking at what is at its limit…", "Vendo o que está no limite…"));
        var load = await Task.Run(HomeAdvisor.ReadLoad);
        if (IsDisposed) return;
        await Beat(500);
        if (IsDisposed) return;
        _chat.Remove(wait);

        var lines = new List<string>();
        // From 80% memory on, the answer names the process using the most, when one is known, e.g.
        // "Memory is at 85%, and X is using the most".
        if (load.MemoryPercent >= 80)
            lines.Add(load.HeaviestName.Length > 0 ? L($"Memory is at **{load.MemoryPercent}%**, and {load.HeaviestName} is using the most ({HomeAdvisor.Size(load.HeaviestBytes)}). Closing what you aren't using helps more than any tweak.", $"A memória está em **{load.MemoryPercent}%**, e quem mais usa é o {load.HeaviestName} ({HomeAdvisor.Size(load.HeaviestBytes)}). Fechar o que você não está usando ajuda mais que qualquer ajuste.")
                : L($"Memory is at **{load.MemoryPercent}%**. Closing what you aren't using helps more than any tweak.", $"A memória está em **{load.MemoryPercent}%**. Fechar o que você não está usando ajuda mais que qualquer ajuste."));
        else
            lines.Add(L($"Memory is fine ({load.MemoryPercent}%), so it isn't that.", $"A memória está tranquila ({load.MemoryPercent}%), então não é isso."));

        // _cpu is null when no live sample came in, and a lifted comparison with null is false, so
        // the processor line is simply left out.
        if (_cpu >= 85)
            lines.Add(L($"The processor is at **{_cpu:0}%** right now.", $"O processador está em **{_cpu:0}%** agora."));

        lines.Add(L("Two things usually fix a stuttering game:", "Duas coisas costumam resolver jogo travando:"));
        Say(string.Join(" ", lines));

        _chat.Add(new ChatCard(
            new CardRow(IconGame, L("The recipe for your game", "A receita do seu jogo"), L("VALORANT, CS2, Fortnite, LoL, Roblox, Minecraft and GTA: the Windows tweaks that matter for each, and what to set in the game's own menu.", "VALORANT, CS2, Fortnite, LoL, Roblox, Minecraft e GTA: os ajustes do Windows que importam pra cada um, e o que mexer no menu do jogo."),
                new ChatButton(L("See recipes", "Ver receitas"), ChatButtonStyle.Outline, () => _open("GameModePage.1"))),
            new CardRow(IconScreen, L("See what is at its limit", "Ver o que está no limite"), L("If the processor or the graphics card sits near 100% while you play, lowering the game's graphics does more than any tweak.", "Se o processador ou a placa de vídeo ficam perto de 100% enquanto você joga, baixar os gráficos do jogo resolve mais que qualquer ajuste."),
                new ChatButton(L("Open the monitor", "Abrir o monitor"), ChatButtonStyle.Outline, () => _open(nameof(MonitorPage))))));
    }

    /// <summary>
    /// "My PC is slow": what is weighing on this machine right now, and the offers that
    /// make it lighter.
    /// </summary>
    private async Task PcIsSlow()
    {
        // ReadLoad starts before LookAsync is awaited, so both run at the same time.
        var wait = Wait(L("Looking at what is weighing on it…", "Vendo o que está pesando…"));
        var reading = Task.Run(HomeAdvisor.ReadLoad);
        var look = _look;
        try
        {
            // A look is requested only when none is held yet. If it fails, that is logged and look
            // stays null.
            if (look is null) look = await HomeAdvisor.LookAsync();
        }
        catch (Exception ex) { Logger.Error(nameof(HomePage) + ".PcIsSlow", ex); }
        var load = await reading;
        if (IsDisposed) return;
        await Beat(500);
        if (IsDisposed) return;
        _chat.Remove(wait);

        // The new look is adopted only if nothing else set _look in the meantime.
        if (_look is null && look is not null)
        {
            _look = look;
            ShowScore();
        }

        // What is weighing on it: CPU first, then memory (with whoever is using most of it),
        // then disk, then an uptime without a restart.
        var lines = new List<string>();
        var drive = HomeAdvisor.SystemDrive;

        // The processor bar is 80% here, lower than the 85% used for a stuttering game.
        if (_cpu >= 80)
            lines.Add(L($"The processor is at **{_cpu:0}%** right now.", $"O processador está em **{_cpu:0}%** agora."));

        if (load.MemoryPercent >= 80)
            lines.Add(load.HeaviestName.Length > 0 ? L($"Memory is at **{load.MemoryPercent}%**, and {load.HeaviestName} is using the most ({HomeAdvisor.Size(load.HeaviestBytes)}).", $"A memória está em **{load.MemoryPercent}%**, e quem mais usa é o {load.HeaviestName} ({HomeAdvisor.Size(load.HeaviestBytes)}).")
                : L($"Memory is at **{load.MemoryPercent}%**.", $"A memória está em **{load.MemoryPercent}%**."));

        // The disk counts as nearly full below 15% free. For example, 60 GB free of 500 GB is 12%,
        // so the line is added. A total of 0 skips the check.
        if (load.DiskTotal > 0 && load.DiskFree < load.DiskTotal * 0.15)
            lines.Add(L($"Drive {drive} is nearly full: only {HomeAdvisor.Size(load.DiskFree)} free.", $"O disco {drive} está quase cheio: só {HomeAdvisor.Size(load.DiskFree)} livres."));

        // Five days of uptime without a restart is enough to be mentioned.
        if (load.UptimeDays >= 5)
            lines.Add(L($"The PC has been on for {load.UptimeDays} days without a restart — restarting alone helps a lot.", $"O PC está ligado há {load.UptimeDays} dias sem reiniciar — só reiniciar já ajuda bastante."));

        // When nothing is over its limit, the answer gives the plain readings instead. The
        // processor part is left out when there is no live sample.
        if (lines.Count == 0)
        {
            var processor = _cpu is { } cpu ? L($"processor at {cpu:0}%, ", $"processador em {cpu:0}%, ") : string.Empty;
            lines.Add(L($"Right now it doesn't look overloaded: {processor}memory at {load.MemoryPercent}%.", $"Agora ele não parece sobrecarregado: {processor}memória em {load.MemoryPercent}%."));
            if (load.HeaviestName.Length > 0)
                lines.Add(L($"What uses the most memory is {load.HeaviestName} ({HomeAdvisor.Size(load.HeaviestBytes)}).", $"Quem mais usa memória é o {load.HeaviestName} ({HomeAdvisor.Size(load.HeaviestBytes)})."));
        }

        var monitorCard = new CardRow(IconScreen, L("See what is weighing on it now", "Ver o que está pesando agora"), L("Processor, memory and graphics card, live — the same numbers Task Manager shows.", "Processador, memória e placa de vídeo ao vivo — os mesmos números do Gerenciador de Tarefas."),
            new ChatButton(L("Open the monitor", "Abrir o monitor"), ChatButtonStyle.Outline, () => _open(nameof(MonitorPage))));

        // Offers come with the monitor row as their extra row. The offer rows join _offers, so
        // they flip to done like the greeting's.
        if (look is { Findings: > 0 })
        {
            lines.Add(L("These make it lighter:", "Estas coisas deixam ele mais leve:"));
            Say(string.Join(" ", lines));
            _chat.Add(OffersCard(look, extra: monitorCard));
        }
        else
        {
            lines.Add(L("I have nothing waiting to be fixed here, but you can watch it live:", "Não tenho nada esperando pra arrumar, mas dá pra acompanhar ao vivo:"));
            Say(string.Join(" ", lines));
            _chat.Add(new ChatCard(monitorCard));
        }
    }

    /// <summary>
    /// "Bad internet": a speed test, then a verdict. The DNS change only happens when the
    /// person picks it, and never on VPN or virtual connections.
    /// </summary>
    private async Task TestInternet()
    {
        // The test is only a measurement: the DNS change further down needs its own click.
        Say(L("I'll measure your connection now. It takes about 25 seconds — pause downloads and videos if you can.", "Vou medir sua internet agora. Leva uns 25 segundos. Se der, pausa downloads e vídeos."));

        // One card for the whole measurement: it never grows and then shrinks back.
        using var cancel = new CancellationTokenSource();
        var stop = new ChatButton(L("Cancel", "Cancelar"), ChatButtonStyle.Small, null) { WorksWhileBusy = true };
        stop.Click = () => { cancel.Cancel(); stop.Enabled = false; _chat.Relayout(); };

        var head = new CardHead(L("Testing the internet", "Testando a internet")) { Button = stop };
        // The four steps line up with the first four values of the sample's Phase.
        var steps = new CardSteps(L("Reach the test server", "Chegar no servidor de teste"), L("Measure the ping (response time)", "Medir o ping (tempo de resposta)"), L("Measure the download", "Medir o download"), L("Measure the upload", "Medir o upload"));
        _chat.Add(new ChatCard(head, steps));

        var finishedWords = new[] { L("Test server reached", "Servidor de teste encontrado"), L("Ping measured", "Ping medido"), L("Download measured", "Download medido"), L("Upload measured", "Upload medido") };
        // The weights add up to 1.0, with download and upload carrying the most, since they take
        // most of the time.
        var weight = new[] { 0.05, 0.15, 0.45, 0.35 };
        // Set once the test task returns, so late progress samples are thrown away.
        var over = false;
        // The last phase text shown; an identical one is not set again.
        var shown = string.Empty;

        var result = await HomeAdvisor.TestInternetAsync(new Progress<SpeedSample>(sample =>
        {
            // A sample can still arrive a beat after the task resolved: it must not fill in
            // lines that were already closed.
            if (over || IsDisposed) return;

            // Any phase of 4 or more counts as past all four steps, so the index never goes
            // outside the arrays.
            var current = Math.Min((int)sample.Phase, 4);
            // Every step before the current one is marked done, even when its own samples were
            // never seen.
            for (var n = 0; n < current && n < 4; n++)
                if (steps.StateOf(n) != StepState.Done) steps.Set(n, StepState.Done, finishedWords[n]);

            if (current < 4)
            {
                var phase = current switch
                {
                    0 => L("Reaching the test server…", "Chegando no servidor de teste…"),
                    1 => L($"Measuring the ping… {sample.Value:0} ms", $"Medindo o ping… {sample.Value:0} ms"),
                    2 => L($"Measuring the download… {sample.Value:0} Mbps", $"Medindo o download… {sample.Value:0} Mbps"),
                    _ => L($"Measuring the upload… {sample.Value:0} Mbps", $"Medindo o upload… {sample.Value:0} Mbps"),
                };
                // Progress is the finished weights plus the current one scaled by the sample. For
                // example, download halfway gives 0.05 + 0.15 + 0.45 × 0.5 = 0.425.
                steps.Progress = weight.Take(current).Sum() + weight[current] * Math.Clamp(sample.Progress, 0, 1);
                // The text includes the rounded value, so it changes with every new whole ms or
                // Mbps. An unchanged text returns before Set and Relayout.
                if (phase == shown) return;
                shown = phase;
                steps.Set(current, StepState.Running, phase);
            }
            _chat.Relayout();
        }), cancel.Token);

        over = true;     // gates the live handler out before the head and the verdict bubble settle

        if (IsDisposed) return;
        stop.Visible = false;

        if (result.Error is not null)
        {
            // Cancelling is not a failure: the person said stop, not that the connection broke.
            var cancelled = result.Error == "cancelled";
            // Errors are told apart by the "cancelled" string: a cancel reads as the person's
            // choice, anything else as a failed test.
            head.Title = cancelled ? L("Test cancelled", "Teste cancelado") : L("The test didn't finish", "O teste não terminou");
            // The steps that never ran are marked skipped, and the bar goes back to zero.
            steps.SkipRest();
            steps.Progress = 0;

            Say(cancelled
                ? L("Cancelled. Nothing was changed — it was only a measurement.", "Cancelei. Não mudei nada — era só uma medição.")
                : L("I couldn't measure it: the internet seems to be down, or the test server didn't answer.", "Não consegui medir: parece que a internet caiu, ou o servidor de teste não respondeu."));
            return;
        }

        head.Title = L("Your internet right now", "Sua internet agora");
        head.Done = true;
        steps.Progress = 1;
        // The first step names the server when the result has one; otherwise it keeps the generic
        // "reached" text.
        steps.Set(0, StepState.Done, result.Server.Length > 0 ? L("Test server: " + result.Server, "Servidor de teste: " + result.Server) : finishedWords[0]);
        steps.Set(1, StepState.Done, L($"Ping: {result.PingMs:0} ms", $"Ping: {result.PingMs:0} ms"));
        steps.Set(2, StepState.Done, L($"Download: {result.DownloadMbps:0} Mbps", $"Download: {result.DownloadMbps:0} Mbps"));
        steps.Set(3, StepState.Done, L($"Upload: {result.UploadMbps:0} Mbps", $"Upload: {result.UploadMbps:0} Mbps"));
        _chat.Relayout();

        // The DNS look runs only after the numbers are on screen, so the person is not kept
        // waiting on it.
        var look = await Task.Run(HomeAdvisor.LookAtDns);
        if (IsDisposed) return;

        var provider = look.Provider;
        var links = look.Links;

        // "Good" needs both ping of 40 ms or less and download of 25 Mbps or more, and "fair"
        // needs 90 ms or less and 10 Mbps or more. For example, 35 ms and 50 Mbps is good, 60 ms
        // and 30 Mbps is fair, and 30 ms with 8 Mbps is weak.
        var verdict = result is null
            ? L($"Your internet is weak right now: **{result.DownloadMbps:0} Mbps** of download and {result.PingMs:0} ms of ping. On Wi-Fi, getting closer to the router or using a cable usually helps.", $"Sua internet está fraca agora: **{result.DownloadMbps:0} Mbps** de download e {result.PingMs:0} ms de ping. No Wi-Fi, chegar perto do roteador ou usar cabo costuma ajudar.")
            : result.PingMs <= 40 && result.DownloadMbps >= 25
                ? L($"Your internet is good: **{result.PingMs:0} ms** of ping is fine for online games, and {result.DownloadMbps:0} Mbps is plenty for video.", $"Sua internet está boa: **{result.PingMs:0} ms** de ping dá pra jogar online numa boa, e {result.DownloadMbps:0} Mbps sobra pra vídeo.")
                : result.PingMs <= 90 && result.DownloadMbps >= 10
                    ? L($"Your internet is fair: it works, but **{result.PingMs:0} ms** of ping is a bit high for competitive games.", $"Sua internet está razoável: dá pra usar, mas **{result.PingMs:0} ms** de ping é meio alto pra jogo competitivo.")
                    : L($"Your internet is weak right now: **{result.DownloadMbps:0} Mbps** of download and {result.PingMs:0} ms of ping. On Wi-Fi, getting closer to the router or using a cable usually helps.", $"Sua internet está fraca agora: **{result.DownloadMbps:0} Mbps** de download e {result.PingMs:0} ms de ping. No Wi-Fi, chegar perto do roteador ou usar cabo costuma ajudar.");

        // Only real cable or Wi-Fi connections are Seven's to switch; VPN and virtual ones are left alone.
        if (links.Real.Count == 0)
        {
            // With no real connection there is no offer. The VPN note is added only when the
            // active links are all VPN or virtual.
            Say(links.OnlyVpnOrVirtual
                ? verdict + " " + L("The only connection I see on is a VPN or a virtual one (" + string.Join(", ", links.LeftAlone) + "), and I don't touch the DNS of those — so I have no DNS change to offer.", "A única conexão ligada que eu vejo é de VPN ou virtual (" + string.Join(", ", links.LeftAlone) + "), e no DNS dessas eu não mexo — então não tenho troca de DNS pra oferecer.")
                : verdict);
            return;
        }

        // VPN names are joined with each language's own word for "and".
        var vpn = HomeAdvisor.Join(links.Vpn, "and");
        var vpnPt = HomeAdvisor.Join(links.Vpn, "e");
        var vpnOn = links.Vpn.Count > 0;

        // Already on a major provider's DNS there is nothing to gain.
        if (provider is not null)
        {
            // A connection already on a known provider gets no offer, only the verdict, with a VPN
            // note when one is on.
            Say(verdict + " " + L("Your DNS is already " + provider.Name.En + "'s, so there is nothing to gain there.", "Seu DNS já é o da " + provider.Name.Pt + ", então aí não tem o que ganhar.")
                + (vpnOn ? " " + L("(With the VPN on — " + vpn + " — it is the VPN's own DNS that answers.)", "(Com a VPN ligada — " + vpnPt + " — quem responde é o DNS da própria VPN.)") : string.Empty));
            return;
        }

        // From here on, the verdict and the offer come as separate pieces.
        Say(verdict);

        // `via` describes the real connection's current DNS, either automatic or a named primary
        // address.
        var via = look.Automatic
            ? L("uses your provider's DNS", "usa o DNS do seu provedor")
            : L("uses another DNS (" + look.Primary + ")", "usa outro DNS (" + look.Primary + ")");
        // There are three wordings: with a VPN on, the offer speaks only of the normal connection
        // by name; otherwise it contrasts the provider's DNS or the other address with the one
        // offered.
        var text = vpnOn
            ? L($"With your VPN ({vpn}) on, its own DNS is the one that answers — I don't touch it. Your normal connection ({links.Real[0]}) {via}; I can put Cloudflare's (1.1.1.1) there, usually faster when the VPN is off. It can be undone.", $"Com a sua VPN ({vpnPt}) ligada, quem responde é o DNS dela — nela eu não mexo. A sua conexão normal ({links.Real[0]}) {via}; nela dá pra pôr o da Cloudflare (1.1.1.1), que costuma ser mais rápido com a VPN desligada. Dá pra desfazer.")
            : look.Automatic
                ? L("Today you use your provider's. Cloudflare's (1.1.1.1) usually answers faster. It doesn't change your speed, and it can be undone.", "Hoje você usa o do seu provedor. O da Cloudflare (1.1.1.1) costuma responder mais rápido. Não muda a sua velocidade, e dá pra desfazer.")
                : L("Today your connection uses another DNS (" + look.Primary + "). Cloudflare's (1.1.1.1) usually answers faster. It doesn't change your speed, and it can be undone.", "Hoje a sua conexão usa outro DNS (" + look.Primary + "). O da Cloudflare (1.1.1.1) costuma responder mais rápido. Não muda a sua velocidade, e dá pra desfazer.");

        // vpnOn is passed along so that the result line can say the VPN was left as it was.
        var cloudflare = HomeAdvisor.Cloudflare;
        var card = new ChatCard();
        card.Add(new CardRow(IconGlobe, L("A faster DNS makes sites start opening sooner", "Um DNS mais rápido faz os sites começarem a abrir antes"), text,
            Button(L("Use Cloudflare", "Usar Cloudflare"), ChatButtonStyle.Outline, () => UseDns(cloudflare, vpnOn), closes: card)));
        // The offer waits as the open question, so the next chip or answer retires it.
        Ask(card);
    }

    /// <summary>
    /// The change runs on a worker. Its outcome counts the connections changed and carries what the
    /// undo needs.
    /// </summary>
    private async Task UseDns(DnsProvider provider, bool vpnOn)
    {
        var wait = Wait(L("Changing the DNS…", "Trocando o DNS…"));
        var outcome = await Task.Run(() => HomeAdvisor.UseDns(provider));
        if (IsDisposed) return;
        _chat.Remove(wait);

        // A count of zero means no real connection was found at the time of the change, so nothing
        // was changed and no card is shown.
        if (outcome.Count == 0)
        {
            Say(L("I found no cable or Wi-Fi connection on to change (a VPN's DNS I leave alone), so I left everything as it was.", "Não achei nenhuma conexão de cabo ou Wi-Fi ligada pra trocar (no DNS de VPN eu não mexo), então deixei tudo como estava."));
            return;
        }

        var text = outcome.Count == 1
            ? L(provider.Name.En + " DNS (" + provider.PrimaryV4 + ") on your connection", $"DNS da {provider.Name.Pt} ({provider.PrimaryV4}) na sua conexão")
            : L($"{provider.Name.En} DNS ({provider.PrimaryV4}) on {outcome.Count} connections", $"DNS da {provider.Name.Pt} ({provider.PrimaryV4}) em {outcome.Count} conexões");
        if (vpnOn)
            text += L(" — the VPN stayed as it was", " — a VPN ficou como estava");

        // The DNS change counts as acting, so the tray drops its "Or".
        _acted = true;
        _chat.Add(new ChatCard(new CardHead(L("Done, DNS changed", "Pronto, troquei o DNS")) { Done = true },
            UndoLine(text, outcome, L("Undone: the DNS is back to what it was.", "Desfeito: o DNS voltou a ser o de antes."))));
        _side.SetNote(L("Everything it does is kept in History, with an undo button.", "Tudo que ele faz fica guardado em Histórico, com botão de desfazer."));
    }

    /// <summary>
    /// Fills the side panel's score from the snapshot. gained is positive only right after a fix.
    /// </summary>
    private void ShowScore(int gained = 0)
    {
        if (_look is not { } look)
        {
            _side.SetScore(null, L("Looking…", "Olhando…"), L("Just a moment", "Só um instante"));
            return;
        }

        // Same bands as the greeting's verdict: 90, 70, 50.
        var band = look.Score >= 90 ? L("Great", "Ótimo") : look.Score >= 70 ? L("Good", "Bom") : look.Score >= 50 ? L("Fair", "Regular") : L("Weak", "Fraco");

        // A gain takes priority over the findings count, e.g. gained 1 reads "Up 1 point just
        // now".
        var footnote = gained > 0
            ? (gained == 1 ? L("Up 1 point just now", "Subiu 1 ponto agora") : L($"Up {gained} points just now", $"Subiu {gained} pontos agora"))
            : look.Findings switch
            {
                0 => L("Nothing to fix", "Nada pra arrumar"),
                1 => L("1 thing to improve", "1 coisa pra melhorar"),
                _ => L($"{look.Findings} things to improve", $"{look.Findings} coisas pra melhorar"),
            };

        _side.SetScore(look.Score, band, footnote);
    }

    // --- The Game mode switch ------------------------------------------------------------------

    private void OnGameModeChanged(object? sender, EventArgs e) =>
        Ui(() => { ShowGameMode(); if (!_busy) ShowTray(); });

    /// <summary>
    /// This is called on every clock tick as well, so the "On for" minutes keep advancing.
    /// </summary>
    private void ShowGameMode()
    {
        // This returns early during a switch, so the tick does not replace the "Switching…" label.
        if (_switching) return;              // while switching, the label already reads "Switching…"

        if (!HomeAdvisor.GameModeOn)
        {
            _side.SetGameMode(false, L("Off", "Desligado"));
            return;
        }

        var since = HomeAdvisor.GameModeSince;
        // A missing start time counts as 0 minutes, which reads as "just now". For example, 135
        // minutes reads "On for 2 h 15 min".
        var minutes = since is null ? 0 : (int)(DateTime.Now - since.Value).TotalMinutes;
        var label = minutes < 1 ? L("On since just now", "Ligado agora")
                  : minutes < 60 ? L($"On for {minutes} min", $"Ligado há {minutes} min")
                  : L($"On for {minutes / 60} h {minutes % 60} min", $"Ligado há {minutes / 60} h {minutes % 60} min");
        _side.SetGameMode(true, label);
    }

    /// <summary>
    /// The side switch takes the same path as the chips, with the matching words as the person's
    /// bubble.
    /// </summary>
    private void OnGameSwitch()
    {
        // The switch is ignored during an exchange; it does not queue.
        if (_busy) return;
        if (HomeAdvisor.GameModeOn)
            Run(DonePlaying, said: L("I'm done playing", "Terminei de jogar"));
        else
            Run(PlayNow, said: L("I'm going to play now", "Vou jogar agora"));
    }

    /// <summary>
    /// The live readings run only while this page is shown.
    /// </summary>
    private void StartLive()
    {
        // The chat is told it is on screen even when the clock was already running.
        _chat.OnScreen = true;

        // A running clock means live readings are already set up, so no second monitor is opened.
        if (_clock.Enabled) return;

        int generation;
        // This start takes a new generation number; only a monitor opened under it may be kept.
        lock (_gate) { generation = ++_generation; }
        _clock.Start();

        // Opened off the UI thread; one that outlived the activation that asked for it is
        // closed right there.
        _ = Task.Run(() =>
        {
            // Opening the monitor happens on a worker, so the first readings come from the
            // fallback path until it is ready.
            var monitor = new SystemMonitor(true);
            lock (_gate)
            {
                // The monitor is kept only if no StopLive or later StartLive has run since this
                // one.
                if (generation == _generation)
                {
                    _monitor = monitor;
                    return;
                }
            }
            // A stale monitor is disposed outside the lock, on the same worker that opened it.
            monitor.Dispose();
        });

        Sample();
        // A second reading shortly after, once the monitor has had time to open.
        Animator.Delay((this, "first-reading"), 1100, Sample, this);
    }

    private void StopLive()
    {
        // The chat is marked off screen and the clock stopped first, so no new tick starts a
        // reading.
        _chat.OnScreen = false;
        _clock.Stop();

        SystemMonitor? monitor;
        lock (_gate)
        {
            // The generation is bumped so that a monitor still being opened is thrown away on
            // arrival.
            _generation++;
            monitor = _monitor;
            _monitor = null;
        }
        // The monitor taken here is disposed on a worker, outside the lock.
        if (monitor is not null) _ = Task.Run(monitor.Dispose);
    }

    /// <summary>
    /// Reads on a thread of its own: a sample can be slow, and on the UI thread it would
    /// show up as a stall.
    /// </summary>
    private void Sample()
    {
        // Skips ticks when the page has been disposed or is not placed in a parent yet.
        if (IsDisposed || Parent is null) return;

        // Nothing is read while the window is hidden or minimized.
        var window = FindForm();
        // A hidden or minimized window gets no reading; this check comes before the flag, so such
        // a tick does not take it.
        if (window is null || !window.Visible || window.WindowState == FormWindowState.Minimized) return;
        // The Game Mode label is refreshed on each visible tick, even when a reading is still in
        // flight.
        ShowGameMode();

        // One reading at a time.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;

        SystemMonitor? monitor;
        // The monitor is read under the lock. It may be null before the opening task finishes, or
        // after StopLive.
        lock (_gate) monitor = _monitor;

        _ = Task.Run(() =>
        {
            try
            {
                // With no monitor, there is no sample, and the CPU and GPU meters show "—".
                var sample = monitor?.Sample();

                double memory;
                // Memory comes from the sample first, then from Native.GetMemoryStatus, and is 0
                // when both are missing.
                if (sample is not null) memory = sample.RamPercent;
                else if (Native.GetMemoryStatus() is { } status) memory = status.MemoryLoad;
                else memory = 0;

                // diskUsed −1 means unknown, and diskFree starts at 1 so "nearly full" cannot show
                // without a real reading.
                double diskUsed = -1, diskFree = 1;
                try
                {
                    var info = new System.IO.DriveInfo(HomeAdvisor.SystemDrive);
                    if (info.TotalSize > 0)
                    {
                        // For example, 50 GB free of 500 GB gives diskFree 0.10 and diskUsed 90.
                        diskFree = (double)info.AvailableFreeSpace / info.TotalSize;
                        diskUsed = (1 - diskFree) * 100;
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { }

                // The painting goes back to the UI thread; Ui drops it if the page is gone by
                // then.
                Ui(() => ShowLive(sample, memory, diskUsed, diskFree));
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // The window went away between the check above and here: nothing to paint on.
            }
            finally
            {
                // The flag is released in finally, so a failed reading does not block all later
                // ones.
                Interlocked.Exchange(ref _sampling, 0);
            }
        });
    }

    private void ShowLive(MonitorSample? sample, double memory, double diskUsed, double diskFree)
    {
        // A missing sample clears _cpu, so the chat answers leave the processor out rather than
        // quote an old value.
        _cpu = sample?.CpuPercent;
        // Meters 0 to 3 are CPU, GPU, memory and disk. They turn to alert at 90% CPU, 95% GPU and
        // 90% memory.
        _side.SetMeter(0, sample?.CpuPercent, sample?.CpuPercent is { } cpu ? $"{cpu:0}%" : "—", sample?.CpuPercent >= 90);
        _side.SetMeter(1, sample?.GpuPercent, sample?.GpuPercent is { } gpu ? $"{gpu:0}%" : "—", sample?.GpuPercent >= 95);
        _side.SetMeter(2, memory, $"{memory:0}%", memory >= 90);

        // An unknown disk reading shows "—". Otherwise the alert and the "nearly full" tag appear
        // below 15% free, the same bar that PcIsSlow uses.
        if (diskUsed < 0)
            _side.SetMeter(3, null, "—", false);
        else
            _side.SetMeter(3, diskUsed, diskFree < 0.15 ? L($"{diskUsed:0}% · nearly full", $"{diskUsed:0}% · quase cheio") : $"{diskUsed:0}%", diskFree < 0.15);
    }
}
