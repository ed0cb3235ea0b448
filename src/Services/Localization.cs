/*
 * Maps string keys to English and Portuguese text pairs and picks between them at runtime. The
 * class holds one piece of shared static state, Current. Initialize sets it quietly, SetLanguage
 * changes it, persists it and notifies listeners, and T does read-only lookups into a dictionary
 * that is built once when the type is first used. The expected order is Initialize once with the
 * language read from settings, then any number of T calls, with SetLanguage whenever the user
 * picks a language. Nothing here fills placeholders, so callers format entries that contain slots
 * such as {0}.
 */
using System.Collections.Generic;

namespace AldaLor.Services;

// Small runtime translation layer: a static dictionary keyed by string, holding the English and
// Portuguese text of each entry. T(key) returns the text for the current language, or the key itself
// when it is missing. Switching language at runtime saves the choice in SettingsService.Language and
// raises LanguageChanged so open screens can re-render.
internal static class Localization
{
    /// <summary>
    /// Static event with no sender object: SetLanguage raises it with null as the sender and
    /// EventArgs.Empty, so handlers should read Localization.Current rather than look at the
    /// arguments. Because the event is static, the class keeps a reference to every subscribed
    /// handler, and so to its target object, until that handler is removed with -=. A screen that
    /// subscribes each time it is built should unsubscribe when it goes away, or old instances will
    /// keep getting notified. Handlers run synchronously on whatever thread called SetLanguage.
    /// </summary>
    internal static event System.EventHandler? LanguageChanged;

    /// <summary>
    /// Startup path for setting the language: it only assigns Current, with no equality check, no
    /// write to SettingsService and no LanguageChanged event. Using SetLanguage here with a value
    /// read from settings would write that same value straight back and notify any early
    /// subscribers. If this is never called, Current keeps its default of English. After a call,
    /// Current and SettingsService.Current.Language can differ until SetLanguage runs.
    /// </summary>
    internal static void Initialize(Language language) => Current = language;

    /// <summary>
    /// User-facing language switch, in four ordered steps: update Current, copy the value into the
    /// settings object, save settings, then raise LanguageChanged. Current is assigned before the
    /// event, so every handler that calls T or reads Current already sees the new language. If
    /// SettingsService.Save throws, the exception leaves this method after Current and the settings
    /// object have changed but before the event fires, so open screens are not re-rendered.
    /// </summary>
    internal static void SetLanguage(Language language)
    {
        // Selecting the language that is already active does nothing: no settings write and no
        // event. For example, choosing English while Current is English returns here, so a
        // settings control that re-fires its selection when it is rebuilt does not cause a save
        // and a re-render loop.
        if (Current == language) return;
        // Updated first so the rest of the method, and any handler reached through the event,
        // observes the new value. Only this method and Initialize can write it, because the setter
        // is private.
        Current = language;
        // Copies the choice into the in-memory settings object so it is included in the save on
        // the next line and is the value read back on a later launch. This depends on
        // SettingsService.Current being non-null at this point, which means settings must be
        // loaded before the first language change.
        SettingsService.Current.Language = language;
        // Save runs before the event. A handler that itself saves settings, or reads them back,
        // therefore sees the new Language already in place.
        SettingsService.Save();
        // The null-conditional call means that with no subscribers the switch still finishes
        // silently, with Current changed and saved. With several subscribers, they run in the
        // order they were added, all before SetLanguage returns. An exception in one handler stops
        // the remaining handlers and propagates to the caller of SetLanguage.
        LanguageChanged?.Invoke(null, System.EventArgs.Empty);
    }

    /// <summary>
    /// Lookup with a fallback: on a hit it returns the entry's Value, and on a miss it returns the
    /// key unchanged. For example, T("nav.home") finds the Home entry, while T("nav.homee") returns
    /// "nav.homee" itself, so a typo shows up on screen as a raw key instead of throwing. The
    /// dictionary uses the default string comparer, which is ordinal and case-sensitive, so
    /// "category.performance" misses "category.Performance". A null key makes TryGetValue throw
    /// ArgumentNullException rather than falling back. Entries with {0}, {1} or {2} come back with
    /// the slots unfilled, and the caller must pass them to string.Format with matching arguments.
    /// </summary>
    internal static string T(string key) => Strings.TryGetValue(key, out var text) ? text.Value : key;

    /// <summary>
    /// Active language, English by default until Initialize or SetLanguage assigns it. External
    /// code can read it but can only change it through those two methods, so every change made
    /// outside startup goes through the save-and-notify path. Its initializer runs together with
    /// the other static initializers before the first use of the class.
    /// </summary>
    internal static Language Current { get; private set; } = Language.English;

    /// <summary>
    /// Built once, in the static initializer, from a collection initializer that uses indexer
    /// assignment. With indexer assignment, a key written twice keeps the later text without any
    /// error, whereas Add would throw. A copied block that repeats a key therefore quietly replaces
    /// the earlier entry. Each Text is constructed with the English string first and the Portuguese
    /// string second, and that argument order must be kept for every entry. Some values rely on
    /// exact characters: "drivers.reboot" starts with a space and "shredder.doneFailed" starts with
    /// a newline, and the confirmation bodies contain \n breaks. Within a key, both languages must
    /// use the same placeholder numbers, because callers pass the same arguments to either one. The
    /// field is readonly and is only read after construction, so lookups never change it.
    /// </summary>
    private static readonly Dictionary<string, Text> Strings = new()
    {
        // Nav
        ["nav.home"] = new("Home", "Início"),
        ["nav.optimize"] = new("Optimize", "Otimizar"),
        ["nav.gameMode"] = new("Game Mode", "Modo Jogo"),
        ["nav.cleanup"] = new("Cleanup", "Limpeza"),
        ["nav.programs"] = new("Programs", "Programas"),
        ["nav.internet"] = new("Internet", "Internet"),
        ["nav.myPc"] = new("My PC", "Meu PC"),
        ["nav.store"] = new("Store", "Loja"),
        ["nav.history"] = new("History", "Histórico"),
        ["nav.settings"] = new("Settings", "Configurações"),

        // Tabs
        ["tab.chat"] = new("Chat", "Conversa"),
        ["tab.analyze"] = new("PC analysis", "Análise do PC"),
        ["tab.tweaks"] = new("Tweaks", "Ajustes"),
        ["tab.power"] = new("Power", "Energia"),
        ["tab.contextMenu"] = new("Right-click menu", "Menu do botão direito"),
        ["tab.games"] = new("Will it run?", "Roda o jogo?"),
        ["tab.cleaner"] = new("Cleaner", "Limpeza"),
        ["tab.diskMap"] = new("Disk map", "Mapa do disco"),
        ["tab.shredder"] = new("Destroy files", "Destruir arquivos"),
        ["tab.startup"] = new("Startup", "Inicialização"),
        ["tab.drivers"] = new("Drivers", "Drivers"),
        ["tab.dns"] = new("DNS", "DNS"),
        ["tab.speed"] = new("Speed test", "Teste de velocidade"),
        ["tab.monitor"] = new("Monitor", "Monitor"),
        ["tab.hardware"] = new("Hardware", "Hardware"),
        ["tab.themes"] = new("Themes", "Temas"),
        ["tab.achievements"] = new("Medals", "Conquistas"),
        ["tab.settings"] = new("Settings", "Configurações"),
        ["tab.about"] = new("About", "Sobre"),

        // Sidebar footer elevation badge
        ["nav.elevated"] = new("Running as administrator", "Executando como administrador"),
        ["nav.notElevated"] = new("Not elevated — some tweaks will fail", "Sem elevação — alguns ajustes vão falhar"),

        // Tweaks category pills
        ["category.all"] = new("All", "Todos"),
        ["category.Performance"] = new("Performance", "Desempenho"),
        ["category.Privacy"] = new("Privacy", "Privacidade"),
        ["category.Interface"] = new("Looks", "Aparência"),
        ["category.Gaming"] = new("Games", "Jogos"),
        ["category.Network"] = new("Internet", "Internet"),
        ["category.System"] = new("System", "Sistema"),
        ["category.recommended"] = new("Recommended", "Recomendados"),

        // Tweaks screen
        ["tweaks.title"] = new("Tweaks", "Ajustes"),
        ["tweaks.subtitle"] = new("Switch on what you want, then apply. Nothing changes on the PC until you click Apply changes.",
                                   "Ligue o que quiser e aplique. Nada muda no PC até você clicar em Aplicar alterações."),
        ["tweaks.search"] = new("Find a tweak", "Procurar ajuste"),
        ["tweaks.apply"] = new("Apply changes", "Aplicar alterações"),
        ["tweaks.reload"] = new("Reload", "Recarregar"),
        ["tweaks.pendingNone"] = new("Nothing waiting to be applied", "Nada esperando pra aplicar"),
        ["tweaks.pendingOne"] = new("1 change waiting for you to apply", "1 mudança esperando você aplicar"),
        ["tweaks.pendingMany"] = new("{0} changes waiting for you to apply", "{0} mudanças esperando você aplicar"),
        ["tweaks.idle"] = new("Nothing changes on the PC until you click “Apply changes”.", "Nada muda no PC até você clicar em “Aplicar alterações”."),
        ["tweaks.confirmTitle"] = new("Confirm", "Confirmar"),
        ["tweaks.confirmBody"] = new("Apply {0} change(s) to this PC?", "Aplicar {0} mudança(s) neste PC?"),
        ["tweaks.creatingRestorePoint"] = new("Making a Windows restore point…", "Criando um ponto de restauração do Windows…"),
        ["tweaks.applying"] = new("Applying…", "Aplicando…"),
        ["tweaks.doneTitle"] = new("Done", "Pronto"),
        ["tweaks.resultBody"] = new("{0} switched on, {1} switched off.", "{0} ligado(s), {1} desligado(s)."),
        ["tweaks.needsExplorer"] = new("Some changes only show up after the taskbar restarts.", "Algumas mudanças só aparecem depois que a barra de tarefas reiniciar."),
        ["tweaks.needsRestart"] = new("Some changes only take effect after you restart the PC.", "Algumas mudanças só valem depois de reiniciar o PC."),
        ["tweaks.tagSafe"] = new("Safe", "Seguro"),
        ["tweaks.tagAdvanced"] = new("Advanced", "Avançado"),
        ["tweaks.tagRisky"] = new("Risky", "Arriscado"),
        ["tweaks.needsRestartSuffix"] = new("needs a PC restart", "precisa reiniciar o PC"),
        ["tweaks.needsExplorerSuffix"] = new("needs the taskbar restarted", "precisa reiniciar a barra de tarefas"),

        // Cleaner
        ["cleaner.title"] = new("Cleaner", "Limpeza"),
        ["cleaner.subtitle"] = new("Scan first to see what can be freed, then clean what you picked.", "Analise primeiro para ver o que dá para liberar, depois limpe o que escolher."),
        ["cleaner.scan"] = new("Scan", "Analisar"),
        ["cleaner.clean"] = new("Clean selected", "Limpar selecionados"),
        ["cleaner.notScanned"] = new("Not scanned yet", "Ainda não analisado"),
        ["cleaner.scanning"] = new("Scanning…", "Analisando…"),
        ["cleaner.scanningProgress"] = new("Scanning… {0} found", "Analisando… {0} encontrados"),
        ["cleaner.canFree"] = new("{0} can be freed", "{0} podem ser liberados"),
        ["cleaner.cleaning"] = new("Cleaning…", "Limpando…"),
        ["cleaner.cleaningProgress"] = new("Cleaning… {0} freed", "Limpando… {0} liberados"),
        ["cleaner.freed"] = new("{0} freed", "{0} liberados"),
        ["cleaner.empty"] = new("empty", "vazio"),
        ["cleaner.cleaned"] = new("cleaned", "limpo"),
        ["cleaner.nothingSelected"] = new("Nothing selected.", "Nada selecionado."),
        ["cleaner.confirmTitle"] = new("Confirm cleaning", "Confirmar limpeza"),
        ["cleaner.confirmBody"] = new("Permanently delete the contents of:\n\n• {0}\n\nThis cannot be undone.",
                                       "Excluir permanentemente o conteúdo de:\n\n• {0}\n\nIsso não pode ser desfeito."),

        // Hardware
        ["hardware.title"] = new("Hardware", "Hardware"),
        ["hardware.subtitle"] = new("The parts this PC is made of, one by one.", "As peças de que este PC é feito, uma por uma."),
        ["hardware.loading"] = new("Reading hardware…", "Lendo o hardware…"),
        ["hardware.refresh"] = new("Refresh", "Atualizar"),
        ["hardware.copy"] = new("Copy report", "Copiar relatório"),
        ["hardware.copied"] = new("Report copied to clipboard", "Relatório copiado para a área de transferência"),
        ["hardware.section.os"] = new("Operating system", "Sistema operacional"),
        ["hardware.section.cpu"] = new("Processor", "Processador"),
        ["hardware.section.motherboard"] = new("Motherboard", "Placa-mãe"),
        ["hardware.section.memory"] = new("Memory", "Memória"),
        ["hardware.section.gpu"] = new("Graphics", "Placa de vídeo"),
        ["hardware.section.storage"] = new("Storage", "Armazenamento"),
        ["hardware.section.network"] = new("Network", "Rede"),
        ["hardware.cores"] = new("Cores / threads", "Núcleos / threads"),
        ["hardware.baseClock"] = new("Base clock", "Clock base"),
        ["hardware.socket"] = new("Socket", "Soquete"),
        ["hardware.cache"] = new("L2 / L3 cache", "Cache L2 / L3"),
        ["hardware.bios"] = new("BIOS", "BIOS"),
        ["hardware.totalRam"] = new("Installed", "Instalada"),
        ["hardware.slot"] = new("Slot", "Slot"),
        ["hardware.driver"] = new("Driver", "Driver"),
        ["hardware.resolution"] = new("Resolution", "Resolução"),
        ["hardware.vram"] = new("Video memory", "Memória de vídeo"),
        ["hardware.diskType"] = new("Type", "Tipo"),
        ["hardware.diskBus"] = new("Interface", "Interface"),
        ["hardware.diskHealth"] = new("Health", "Integridade"),
        ["hardware.unknown"] = new("Unknown", "Desconhecido"),

        // Context menu screen
        ["ctx.title"] = new("Right-click menu", "Menu do botão direito"),
        ["ctx.subtitle"] = new("Choose what shows up when you right-click in Windows. Nothing changes until you apply.",
                                "Escolha o que aparece quando você clica com o botão direito no Windows. Nada muda até você aplicar."),
        ["ctx.apply"] = new("Apply changes", "Aplicar alterações"),

        // Secure Shredder screen
        ["shredder.title"] = new("Secure destroy", "Destruição segura"),
        ["shredder.subtitle"] = new("Deletes in a way no recovery program can bring back. It skips the Recycle Bin and there is no undo.",
                                     "Apaga de um jeito que nem programa de recuperação traz de volta. Não passa pela Lixeira e não tem como desfazer."),
        ["shredder.tabFiles"] = new("Files & folders", "Arquivos e pastas"),
        ["shredder.tabSearch"] = new("Find by name", "Buscar por nome"),
        ["shredder.warning"] = new("What you destroy here is gone for good. Windows and system folders are protected and never touched.",
                                    "O que você destrói aqui não volta. Pastas do Windows e do sistema são protegidas e nunca são tocadas."),
        ["shredder.addFiles"] = new("Add files", "Adicionar arquivos"),
        ["shredder.addFolder"] = new("Add folder", "Adicionar pasta"),
        ["shredder.clearList"] = new("Clear", "Limpar"),
        ["shredder.dropHint"] = new("Drag files or folders here, or use the buttons above.", "Arraste arquivos ou pastas aqui, ou use os botões acima."),
        ["shredder.passes"] = new("Times it writes over", "Vezes que passa por cima"),
        ["shredder.shredNow"] = new("Destroy permanently", "Destruir para sempre"),
        ["shredder.searchPlaceholder"] = new("Name to erase (e.g. discord)", "Nome para apagar (ex: discord)"),
        ["shredder.search"] = new("Look on my PC", "Procurar no PC"),
        ["shredder.searching"] = new("Looking…", "Procurando…"),
        ["shredder.searchResults"] = new("{0} item(s) found · {1}", "{0} item(ns) encontrado(s) · {1}"),
        ["shredder.noResults"] = new("Nothing found for \"{0}\".", "Nada encontrado para \"{0}\"."),
        ["shredder.termTooShort"] = new("Type at least 3 characters.", "Digite ao menos 3 caracteres."),
        ["shredder.termBlocked"] = new("\"{0}\" is too generic and could match critical system files. Be more specific.", "\"{0}\" é genérico demais e poderia atingir arquivos críticos do sistema. Seja mais específico."),
        ["shredder.selectedCount"] = new("{0} selected · {1}", "{0} selecionado(s) · {1}"),
        ["shredder.selectAll"] = new("Select all", "Marcar tudo"),
        ["shredder.selectNone"] = new("Clear selection", "Desmarcar"),
        ["shredder.registryBadge"] = new("Windows setting", "Configuração do Windows"),
        ["shredder.protectedNote"] = new("Windows and system folders are excluded from the search.", "Pastas do Windows e do sistema ficam de fora da busca."),
        ["shredder.confirmWord"] = new("ERASE", "APAGAR"),
        ["shredder.confirmTitle"] = new("This cannot be undone", "Isso não pode ser desfeito"),
        ["shredder.confirmBody"] = new("{0} item(s) will be overwritten and permanently destroyed.\nFreeing about {1}.\n\nType  {2}  below to confirm:",
                                        "{0} item(ns) será(ão) sobrescrito(s) e destruído(s) para sempre.\nLiberando cerca de {1}.\n\nDigite  {2}  abaixo para confirmar:"),
        ["shredder.confirmWrong"] = new("Confirmation did not match. Nothing was destroyed.", "A confirmação não bateu. Nada foi destruído."),
        ["shredder.nothingSelected"] = new("Nothing selected.", "Nada selecionado."),
        ["shredder.working"] = new("Destroying… {0}", "Destruindo… {0}"),
        ["shredder.doneTitle"] = new("Done", "Pronto"),
        ["shredder.doneBody"] = new("{0} item(s) destroyed · {1} freed.", "{0} item(ns) destruído(s) · {1} liberados."),
        ["shredder.doneFailed"] = new("\n{0} could not be removed (in use or locked).", "\n{0} não pôde(puderam) ser removido(s) (em uso ou bloqueado)."),
        ["shredder.confirmOk"] = new("Destroy", "Destruir"),
        ["shredder.cancel"] = new("Cancel", "Cancelar"),

        // Drivers screen
        ["drivers.title"] = new("Drivers & libraries", "Drivers e bibliotecas"),
        ["drivers.subtitle"] = new("A driver is the small program that makes each part of the PC work. Here they only come from Windows Update, never from unknown sites.",
                                    "Driver é o programinha que faz cada peça do PC funcionar. Aqui eles vêm só do Windows Update, nunca de site desconhecido."),
        ["drivers.tabDrivers"] = new("Drivers", "Drivers"),
        ["drivers.tabRuntimes"] = new("Missing DLLs", "DLL faltando"),
        ["drivers.scan"] = new("Look for drivers", "Procurar drivers"),
        ["drivers.scanning"] = new("Asking Windows Update… this can take a minute.", "Consultando o Windows Update… pode levar um minuto."),
        ["drivers.rescan"] = new("Look again", "Procurar de novo"),
        ["drivers.install"] = new("Install selected", "Instalar selecionados"),
        ["drivers.installing"] = new("Installing drivers…", "Instalando drivers…"),
        ["drivers.none"] = new("No driver updates pending. Everything is up to date.", "Nenhum driver pendente. Está tudo atualizado."),
        ["drivers.found"] = new("{0} driver(s) available", "{0} driver(s) disponível(is)"),
        ["drivers.skipped"] = new("{0} skipped (graphics / CPU / motherboard)", "{0} ignorado(s) (vídeo / processador / placa-mãe)"),
        ["drivers.intro"] = new("Press the button to ask Windows Update which drivers this PC is missing.",
                                 "Clique no botão para o Windows Update dizer quais drivers faltam neste PC."),
        ["drivers.excludeNote"] = new("Graphics card, processor and motherboard drivers are left out on purpose: get those from the maker's own site.",
                                       "Os drivers da placa de vídeo, do processador e da placa-mãe ficam de fora de propósito: esses, pegue no site do fabricante."),
        ["drivers.error"] = new("Windows Update could not be reached: {0}", "Não consegui falar com o Windows Update: {0}"),
        ["drivers.doneTitle"] = new("Done", "Pronto"),
        ["drivers.doneBody"] = new("{0} installed, {1} failed.", "{0} instalado(s), {1} com falha."),
        ["drivers.reboot"] = new(" Restart the PC to finish.", " Reinicie o PC pra terminar."),
        ["drivers.runtimeIntro"] = new("Install these when a program complains about a missing DLL.", "Instale estes quando algum programa reclamar de DLL faltando."),
        ["drivers.installAll"] = new("Install all", "Instalar todas"),
        ["drivers.selectedCount"] = new("{0} selected", "{0} selecionado(s)"),

        // Settings
        ["settings.assistant"] = new("The mascot gives tips", "O mascote dá dicas"),
        ["settings.assistantDesc"] = new("It says hello, reacts to what the app does and warns you about this PC.",
                                          "Ele te cumprimenta, reage ao que o app faz e avisa sobre o PC."),
        ["settings.winTheme"] = new("App theme in Windows", "Tema do app no Windows"),
        ["settings.winThemeDesc"] = new("Dark mode, the theme's colour and a wallpaper with your mascot. It can be undone in History.",
                                         "Modo escuro, a cor do tema e um papel de parede com o seu mascote. Dá pra desfazer no Histórico."),
        ["settings.winThemeApply"] = new("Apply", "Aplicar"),
        ["settings.winThemeConfirm"] = new("Windows will go dark, take the theme's colour as its accent and get a new wallpaper.\n\nEverything is written to the History first, so one click puts it back. Apply now?",
                                            "O Windows vai ficar escuro, usar a cor do tema como destaque e ganhar um papel de parede novo.\n\nTudo vai pro Histórico antes, então um clique devolve como estava. Aplicar agora?"),
        ["settings.winThemeDone"] = new("Done. A few parts of Windows (the taskbar, mostly) only take the new colour after you sign out and back in.",
                                         "Pronto. Algumas partes do Windows (a barra de tarefas, principalmente) só pegam a cor nova depois de sair e entrar de novo."),
        ["settings.winThemeFailed"] = new("The theme couldn't be applied. The details are in the log.", "Não deu pra aplicar o tema. Os detalhes estão no log."),
        ["settings.winThemeWallpaper"] = new("Your wallpaper is a slideshow or Windows Spotlight, so undoing brings back a fixed picture instead.",
                                              "Seu papel de parede é apresentação ou Windows Destaque, então o desfazer traz de volta uma imagem fixa."),

        // Activation
        ["activate.subtitle"] = new("Activate this computer", "Ative este computador"),
        ["activate.step1"] = new("1. Your PC code (paste it when you buy):", "1. O código do seu PC (cole na hora de comprar):"),
        ["activate.step2"] = new("2. Paste your activation code:", "2. Cole o seu código de ativação:"),
        ["activate.placeholder"] = new("e.g. K7QM-2XPA-9RTC-HW4N", "ex.: K7QM-2XPA-9RTC-HW4N"),
        ["activate.buy"] = new("Don't have one? Buy at shop.example", "Ainda não tem? Compre em shop.example"),
        ["activate.notFound"] = new("Code not found. Check it in My account on the site.", "Código não encontrado. Confira em Minha conta, no site."),
        ["activate.revoked"] = new("This licence was cancelled.", "Esta licença foi cancelada."),
        ["activate.offline"] = new("No connection to the site. Activating with a code needs internet.", "Sem conexão com o site. Ativar com o código precisa de internet."),
        ["update.required"] = new("This version of AldaLor was switched off.\n\nDownload the new version — the page opens now. Your activation code keeps working.",
                                   "Esta versão do AldaLor foi desativada.\n\nBaixe a versão nova — a página vai abrir agora. O seu código de ativação continua valendo."),
        ["activate.copy"] = new("Copy", "Copiar"),
        ["activate.copyDone"] = new("Copied", "Copiado"),
        ["activate.copied"] = new("PC code copied.", "Código do PC copiado."),
        ["activate.button"] = new("Activate", "Ativar"),
        ["activate.quit"] = new("Close", "Fechar"),
        ["activate.wrongPc"] = new("This licence belongs to a different PC.", "Esta licença é de outro PC."),
        ["activate.expired"] = new("This licence has expired. Renew it on the site.", "Esta licença venceu. Renove no site."),
        ["activate.malformed"] = new("That doesn't look like an activation code.", "Isso não parece um código de ativação."),
        ["activate.invalid"] = new("This key is not valid (old version?).", "Esta chave não é válida (versão antiga?)."),
        ["activate.settingsTitle"] = new("This PC's activation", "Ativação deste PC"),
        ["activate.settingsDesc"] = new("This PC is activated. Copy its code if the seller needs it again.", "Este PC está ativado. Copie o código dele se o vendedor precisar de novo."),

        // Access password
        ["access.subtitle"] = new("Enter the access password", "Digite a senha de acesso"),
        ["access.placeholder"] = new("Password", "Senha"),
        ["access.enter"] = new("Enter", "Entrar"),
        ["access.remember"] = new("Remember on this PC", "Lembrar neste PC"),
        ["access.wrong"] = new("Wrong password.", "Senha incorreta."),
        ["access.locked"] = new("Too many attempts. Try again in {0}.", "Muitas tentativas. Tente de novo em {0}."),
        ["access.quit"] = new("Close", "Fechar"),
        ["access.forget"] = new("Ask for the password again", "Pedir a senha novamente"),
        ["access.forgetDesc"] = new("Forgets the saved password on this PC, so it is asked on the next launch.",
                                     "Esquece a senha salva neste PC, então ela será pedida na próxima vez."),
        ["access.forgetButton"] = new("Forget", "Esquecer"),
        ["access.forgotten"] = new("The password will be asked next time.", "A senha será pedida na próxima abertura."),

        // one-click optimize screen
        ["analyze.title"] = new("Analyze this PC", "Analisar este PC"),
        ["analyze.subtitle"] = new("What can be improved on this PC, and whether it is doing well today.",
                                    "O que dá pra melhorar neste PC, e se ele está bem hoje."),
        ["analyze.start"] = new("Analyze my PC", "Analisar meu PC"),
        ["analyze.again"] = new("Analyze again", "Analisar de novo"),
        ["analyze.working"] = new("Analyzing…", "Analisando…"),
        ["analyze.checkingDrivers"] = new("Checking drivers with Windows Update… this takes a while.",
                                           "Verificando drivers no Windows Update… isso demora um pouco."),
        ["analyze.intro"] = new("Press “Analyze my PC” to start. Nothing is changed until you choose to apply.",
                                 "Clique em “Analisar meu PC” para começar. Nada muda até você mandar aplicar."),
        ["analyze.summary"] = new("{0} recommendation(s) · {1} already optimized", "{0} recomendação(ões) · {1} já otimizado(s)"),
        ["analyze.allGood"] = new("Nothing to improve — this PC is already set the way I'd recommend.",
                                   "Nada a melhorar — este PC já está do jeito que eu recomendaria."),
        ["analyze.apply"] = new("Apply recommended", "Aplicar recomendados"),
        ["analyze.selected"] = new("{0} selected · {1} already optimized", "{0} selecionado(s) · {1} já otimizado(s)"),
        ["analyze.impactHigh"] = new("Helps a lot", "Ajuda muito"),
        ["analyze.impactMedium"] = new("Helps", "Ajuda"),
        ["analyze.impactLow"] = new("Helps a little", "Ajuda um pouco"),
        ["analyze.specSsd"] = new("SSD", "SSD"),
        ["analyze.specHdd"] = new("Hard drive", "HD"),
        ["analyze.specRam"] = new("{0} GB RAM", "{0} GB de RAM"),
        ["analyze.specFree"] = new("{0} GB free of {1} GB", "{0} GB livres de {1} GB"),
        ["analyze.specJunk"] = new("{0} of leftover files", "{0} de arquivos sobrando"),
        ["analyze.done"] = new("Applied {0} of {1} recommendation(s).", "Aplicadas {0} de {1} recomendação(ões)."),

        // Analyze screen tabs and PC health
        ["analyze.tabTweaks"] = new("Recommendations", "Recomendações"),
        ["analyze.tabHealth"] = new("PC health", "Saúde do PC"),
        ["health.intro"] = new("Press “Check my PC” to see how the machine is doing today — errors, crashes, disk and security.",
                                "Clique em “Verificar meu PC” para ver como a máquina está hoje — erros, travamentos, disco e segurança."),
        ["health.start"] = new("Check my PC", "Verificar meu PC"),
        ["health.again"] = new("Check again", "Verificar de novo"),
        ["health.working"] = new("Reading the Windows logs…", "Lendo os registros do Windows…"),
        ["health.scoreLabel"] = new("Health score", "Nota de saúde"),
        ["health.verdictGreat"] = new("Your PC is healthy", "Seu PC está bem"),
        ["health.verdictOk"] = new("Your PC is fine, with small things to watch", "Seu PC está ok, com pequenos pontos de atenção"),
        ["health.verdictWarn"] = new("Your PC has problems worth fixing", "Seu PC tem problemas que valem a pena resolver"),
        ["health.verdictBad"] = new("Your PC needs attention now", "Seu PC precisa de atenção agora"),
        ["health.summary"] = new("{0} problem(s) · {1} warning(s) · {2} fine", "{0} problema(s) · {1} aviso(s) · {2} ok"),
        ["health.checkedAt"] = new("Checked today at {0}", "Verificado hoje às {0}"),
        ["health.history"] = new("Last days:", "Últimos dias:"),
        ["health.noHistory"] = new("Run this once a day and the score of each day stays here.",
                                    "Rode isso uma vez por dia e a nota de cada dia fica guardada aqui."),
        ["health.statusProblem"] = new("PROBLEM", "PROBLEMA"),
        ["health.statusWarning"] = new("WATCH", "ATENÇÃO"),
        ["health.statusGood"] = new("OK", "OK"),
        ["health.statusUnknown"] = new("NOT REPORTED", "SEM DADOS"),
        ["health.confirmFix"] = new("Run “{0}” now?", "Executar “{0}” agora?"),
        ["health.fixTitle"] = new("PC health", "Saúde do PC"),
        ["health.fixDone"] = new("Done. Run the check again to see the new result.", "Pronto. Rode a verificação de novo para ver o novo resultado."),
        ["health.fixFailed"] = new("Could not finish: {0}", "Não deu para concluir: {0}"),

        // power plans tab
        ["power.title"] = new("Power plans", "Planos de energia"),
        ["power.subtitle"] = new("How hard the PC works: more speed uses more power; less power holds the speed back.",
                                  "O quanto o PC se esforça: mais velocidade gasta mais energia; menos energia segura a velocidade."),
        ["power.active"] = new("In use now: {0}", "Em uso agora: {0}"),
        ["power.activate"] = new("Use this one", "Usar este"),
        ["power.create"] = new("Create and use", "Criar e usar"),
        ["power.inUse"] = new("In use", "Em uso"),
        ["power.working"] = new("Changing…", "Trocando…"),
        ["power.applied"] = new("The PC is now using the plan “{0}”.", "O PC agora está usando o plano “{0}”."),
        ["power.balanced"] = new("Balanced", "Equilibrado"),
        ["power.balancedDesc"] = new("How Windows comes: it speeds up when you need it and saves power when you don't.",
                                      "É como o Windows vem: acelera quando precisa e economiza quando não precisa."),
        ["power.highPerf"] = new("High performance", "Alto desempenho"),
        ["power.highPerfDesc"] = new("Keeps the processor fast all the time. Uses more power.",
                                      "Deixa o processador acelerado o tempo todo. Gasta mais energia."),
        ["power.ultimate"] = new("Ultimate performance", "Desempenho máximo"),
        ["power.ultimateDesc"] = new("A plan Windows keeps hidden, for the quickest response. It is created the first time you use it.",
                                      "Um plano que o Windows deixa escondido, pra resposta mais rápida. É criado na primeira vez que você usa."),
        ["power.max"] = new("AldaLor Max", "AldaLor Max"),
        ["power.maxDesc"] = new("The app's own plan: processor always at full speed, USB and disk never doze off. For a desktop PC.",
                                 "O plano do app: processador sempre no máximo, USB e disco nunca cochilam. Pra PC de mesa."),

        // DNS screen
        ["dns.title"] = new("DNS servers", "Servidores DNS"),
        ["dns.subtitle"] = new("DNS is what finds a site's address. A faster one makes pages start opening sooner.",
                                "O DNS é quem acha o endereço dos sites. Um mais rápido faz as páginas começarem a abrir antes."),
        ["dns.apply"] = new("Use this DNS", "Usar este DNS"),
        ["dns.flush"] = new("Forget saved addresses", "Esquecer endereços salvos"),
        ["dns.flushed"] = new("Done: Windows forgot the addresses it had saved.", "Pronto: o Windows esqueceu os endereços que tinha guardado."),
        ["dns.working"] = new("Changing…", "Trocando…"),
        ["dns.applied"] = new("Now using {0} on {1}.", "Agora usando {0} em {1}."),
        ["dns.appliedVpn"] = new("Now: {0} on {1} · the VPN ({2}) stayed as it was", "Agora: {0} em {1} · a VPN ({2}) ficou como estava"),
        ["dns.noAdapters"] = new("No connection found to change. Is the internet on?", "Não achei nenhuma conexão pra trocar. A internet está ligada?"),
        ["dns.onlyVpnKept"] = new("Nothing changed: only a VPN or virtual connection is on ({0}).", "Não mudei nada: só há VPN ou conexão virtual ligada ({0})."),
        ["dns.onlyVpn"] = new("Only a VPN or virtual connection is on ({0}): the app leaves it alone",
            "Só há VPN ou conexão virtual ligada ({0}): nelas o app não mexe"),
        ["dns.nothingUp"] = new("No connection is on right now.", "Nenhuma conexão ligada agora."),
        ["dns.current"] = new("In use now: {0}", "Em uso agora: {0}"),
        ["dns.currentVpn"] = new("Your connection ({0}): {1} · the VPN ({2}) stays as it is", "Sua conexão ({0}): {1} · a VPN ({2}) fica como está"),
        ["dns.auto"] = new("Automatic (your router's)", "Automático (o do seu roteador)"),
        ["dns.autoDesc"] = new("The router chooses. This is how Windows comes.", "O roteador escolhe. É como o Windows vem."),
        ["dns.cloudflareDesc"] = new("1.1.1.1 — fast, and doesn't keep track of what you visit.", "1.1.1.1 — rápido, e não guarda por onde você anda."),
        ["dns.googleDesc"] = new("8.8.8.8 — reliable, works anywhere in the world.", "8.8.8.8 — confiável, funciona em qualquer lugar do mundo."),
        ["dns.quad9Desc"] = new("9.9.9.9 — blocks sites known for scams and viruses.", "9.9.9.9 — bloqueia sites conhecidos por golpe e vírus."),
        ["dns.adguardDesc"] = new("94.140.14.14 — blocks ads and trackers.", "94.140.14.14 — bloqueia anúncios e rastreadores."),
        ["dns.openDnsDesc"] = new("208.67.222.222 — can also block kinds of sites, if you set it up.", "208.67.222.222 — também bloqueia tipos de site, se você configurar."),

        // winget apps tab
        ["apps.title"] = new("Install apps", "Instalar apps"),
        ["apps.subtitle"] = new("Install well-known apps from their official source, with one click each.",
                                 "Instale apps conhecidos direto da fonte oficial, com um clique cada."),
        ["apps.install"] = new("Install", "Instalar"),
        ["apps.installing"] = new("Installing…", "Instalando…"),
        ["apps.installed"] = new("Installed", "Instalado"),
        ["apps.failed"] = new("Failed", "Falhou"),
        ["apps.openPage"] = new("Open page", "Abrir site"),
        ["apps.onThisPc"] = new("On this PC", "Já está no PC"),
        ["apps.update"] = new("Update", "Atualizar"),
        ["apps.updating"] = new("Updating…", "Atualizando…"),
        ["apps.upToDate"] = new("Up to date", "Já atualizado"),
        ["apps.failedState"] = new("Didn't work", "Não deu certo"),
        ["apps.checking"] = new("Checking…", "Verificando…"),
        ["apps.reinstall"] = new("Reinstall", "Reinstalar"),
        ["apps.count"] = new("{0} app(s)", "{0} app(s)"),
        ["apps.selectedCount"] = new("{0} selected", "{0} selecionado(s)"),
        ["apps.installSelected"] = new("Install selected", "Instalar selecionados"),
        ["apps.doneTitle"] = new("Done", "Pronto"),
        ["apps.doneBody"] = new("{0} installed, {1} failed.", "{0} instalado(s), {1} com falha."),
        ["apps.wingetMissing"] = new("This PC is missing the Windows piece that installs apps by itself (winget), so the app's official download page opens instead.",
                                      "Este PC está sem a peça do Windows que instala apps sozinha (winget), então abro a página oficial de download do app."),
        ["appcat.Browsers"] = new("Browsers", "Navegadores"),
        ["appcat.Communication"] = new("Communication", "Comunicação"),
        ["appcat.Media"] = new("Media", "Mídia"),
        ["appcat.Utilities"] = new("Utilities", "Utilitários"),
        ["appcat.Gaming"] = new("Gaming", "Jogos"),
        ["settings.title"] = new("Settings", "Configurações"),
        ["settings.subtitle"] = new("How the app behaves. Each change is saved right away.", "Como o app se comporta. Cada mudança é salva na hora."),
        ["settings.language"] = new("Language", "Idioma"),
        ["settings.languageDesc"] = new("Changes the whole app right away.", "Muda o app inteiro na hora."),
        ["settings.restorePoint"] = new("Save a way back before applying tweaks", "Guardar um caminho de volta antes de aplicar ajustes"),
        ["settings.restorePointDesc"] = new("Windows makes a restore point first, so it can put everything back if something goes wrong.",
                                              "O Windows cria um ponto de restauração antes, pra poder devolver tudo se algo der errado."),
        ["settings.confirmClean"] = new("Confirm before cleaning", "Confirmar antes de limpar"),
        ["settings.confirmCleanDesc"] = new("Shows the list of what will be deleted and waits for your yes.", "Mostra a lista do que vai ser apagado e espera o seu sim."),
        ["settings.risky"] = new("Show risky tweaks", "Mostrar ajustes arriscados"),
        ["settings.riskyDesc"] = new("Shows the tweaks that weaken the PC's protection or can make something stop working.",
                                       "Mostra os ajustes que diminuem a proteção do PC ou podem fazer alguma coisa parar de funcionar."),
        ["settings.accent"] = new("App colour", "Cor do app"),
        ["settings.accentDesc"] = new("The colour of the main buttons and of what is switched on.", "A cor dos botões principais e do que está ligado."),
        ["settings.motion"] = new("Interface animations", "Animações da interface"),
        ["settings.motionDesc"] = new("Screens sliding in, cards arriving, numbers counting up. Switched off, everything just appears.",
            "Telas deslizando, cartões chegando, números subindo. Desligado, tudo aparece de uma vez."),
        ["settings.animate"] = new("Animate the mascot", "Animar o mascote"),
        ["settings.animateDesc"] = new("It floats, blinks and its eyes glow. Switch it off on a weak PC.", "Ele flutua, pisca e os olhos brilham. Desligue em PC fraco."),
        ["settings.ambient"] = new("Animated background", "Fundo animado"),
        ["settings.ambientDesc"] = new("The theme's sparks, wind or snow drifting behind the screens. It stops by itself when you go to another program.",
            "As faíscas, o vento ou a neve do tema passando atrás das telas. Para sozinho quando você vai pra outro programa."),
        ["settings.accentApplied"] = new("Close the app and open it again for the new colour to show everywhere.",
                                          "Feche o app e abra de novo pra cor nova aparecer em tudo."),
        ["settings.dataFolder"] = new("The app's folder", "Pasta do app"),
        ["settings.dataFolderDesc"] = new("Where the app keeps its settings and its diary of what happened.", "Onde o app guarda as configurações e o diário do que aconteceu."),
        ["common.open"] = new("Open", "Abrir"),
        ["common.change"] = new("Change", "Alterar")
    };
}
