/*
 * Holds the fixed list of Windows tweaks the app can apply, revert and inspect, plus a filter over
 * that list. Each entry is a TweakDefinition with an English and a Portuguese text pair, a
 * category, optional risk and restart flags, and either declarative RegistryOps,
 * OnApply/OnRevert/StateProbe delegates, or both. The delegates reach services through
 * ServiceHelper, boot settings through BootConfigHelper, a console command through CommandRunner,
 * and memory and mouse calls through Native. Two private helpers list the TCP/IP interface subkeys
 * so one tweak can write, delete and probe the same values on every interface. Delegates read live
 * system state each time they run, and nothing but the list itself is kept in the class.
 */
using Microsoft.Win32;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Every tweak the app knows about. Adding one is just adding an entry —
/// nothing else needs to change.
/// </summary>
internal static class TweakCatalog
{
    /// <summary>
    /// Full registry path with the hive name spelled out, the same form every other path in this
    /// list uses for RegistryOp and RegistryHelper. It is shared by the file-extension,
    /// hidden-files, taskbar-alignment and Snap Assist entries, so changing it moves all four at
    /// once.
    /// </summary>
    private const string ExplorerAdvanced = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Parent key for the five values the Start-menu suggestions entry turns off. Every op in that
    /// entry passes this same path and differs only by value name.
    /// </summary>
    private const string ContentDelivery = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// Per-user CLSID key for the classic context menu entry, which uses it in three ways: apply
    /// writes the default value of its InprocServer32 subkey, revert deletes this key and
    /// everything under it, and the probe only checks whether that subkey exists. The GUID must
    /// stay identical across all three or the probe and the revert stop matching what apply
    /// creates.
    /// </summary>
    private const string ClassicMenuKey = @"HKEY_CURRENT_USER\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    /// <summary>
    /// Used on its own for LargeSystemCache and with a PrefetchParameters suffix for the two
    /// prefetcher values, so editing it changes the location of three values in two entries.
    /// </summary>
    private const string MemoryManagement = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    /// <summary>
    /// Shared by the foreground-responsiveness entry, the network throttling entry and, with a
    /// Tasks\Games suffix, the games priority entry. All the values these entries touch live at or
    /// under this single path.
    /// </summary>
    private const string SystemProfile = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    /// <summary>
    /// Per-user key that holds the GameDVR_* values written by both the background recording entry
    /// and the fullscreen optimisations entry.
    /// </summary>
    private const string GameConfigStore = @"HKEY_CURRENT_USER\System\GameConfigStore";
    /// <summary>
    /// Policy key shared by the verbose logon entry and the admin consent prompt entry; both write
    /// a single DWORD-style value here.
    /// </summary>
    private const string PoliciesSystem = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    /// <summary>
    /// Full-path twin of the relative subkey opened in GetNetworkInterfaceKeys. That method lists
    /// subkeys through Registry.LocalMachine with the relative path but builds results from this
    /// constant, so the two strings must name the same key or the returned paths point somewhere
    /// that was never listed.
    /// </summary>
    private const string InterfacesKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    /// <summary>
    /// Services the Bluetooth entry handles as a group. Apply stops and disables each one in this
    /// order, revert sets each one back to Manual, and the probe reads only the first name,
    /// bthserv, as the stand for the whole group.
    /// </summary>
    private static readonly string[] BluetoothServices = { "bthserv", "BTAGService", "BluetoothUserService", "BthAvctpSvc" };

    /// <summary>
    /// Returns the full path of every subkey under the TCP/IP Interfaces key. Each name from
    /// GetSubKeyNames is appended to InterfacesKey with a backslash, so a subkey named abc becomes
    /// InterfacesKey + "\abc". An empty array comes back both when the key is absent and when
    /// opening or listing fails, which lets callers treat "no interfaces" and "could not read" the
    /// same way.
    /// </summary>
    private static string[] GetNetworkInterfaceKeys()
    {
        // The open and the listing are wrapped because registry access can throw on permission or
        // I/O problems; without this the exception would escape into whichever tweak delegate
        // asked for the interfaces.
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", false);
            // OpenSubKey yields null when the key does not exist, so the null-conditional call
            // skips listing and the coalesce supplies an empty array. The key is opened read-only
            // and disposed by the using declaration before the method returns.
            return key?.GetSubKeyNames().Select(name => InterfacesKey + @"\" + name).ToArray() ?? [];
        }
        catch (Exception ex)
        {
            // The failure is logged under this method's name and then swallowed; callers see only
            // the empty result.
            Logger.Error("TweakCatalog.GetNetworkInterfaceKeys", ex);
            // Same empty result as the missing-key case, so the Nagle probe reports null and the
            // apply and revert loops run zero times.
            return [];
        }
    }

    /// <summary>
    /// Runs the given action once per interface path, in the order GetSubKeyNames returned them.
    /// The list is fetched fresh on every call, so interfaces added since the last run are
    /// included.
    /// </summary>
    private static void ForEachNetworkInterface(Action<string> action)
    {
        // No catch around the loop body: if the action throws for one interface, the remaining
        // interfaces are skipped and the exception leaves this method.
        foreach (string path in GetNetworkInterfaceKeys())
        {
            // The action receives the full hive-prefixed path, ready to pass straight to
            // RegistryHelper.
            action(path);
        }
    }

    /// <summary>
    /// Filters the catalogue to one category and to entries that accept the build reported by
    /// SystemInfo.WindowsBuild, for example dropping the three MinimumBuild 22000 interface entries
    /// on an older build. Where is lazy, so the build check runs each time the result is
    /// enumerated, and the relative order of entries in All is kept.
    /// </summary>
    internal static IEnumerable<TweakDefinition> ForCategory(TweakCategory category) =>
        All.Where(t => t.Category == category && t.SupportsCurrentWindows(SystemInfo.WindowsBuild));

    /// <summary>
    /// Built once when the class is first used and exposed read-only. Entries are grouped by
    /// category in list order, and a tweak is usually described either by RegistryOps alone or by
    /// OnApply, OnRevert and StateProbe delegates; telemetry and mouse acceleration carry both, so
    /// whatever runs these definitions must handle both kinds together.
    /// </summary>
    internal static IReadOnlyList<TweakDefinition> All { get; } = new[]
    {
        // ── Performance ──────────────────────────────────────────
        new TweakDefinition
        {
            // Each Id here starts with the lower-case form of its category (perf, privacy, ui,
            // gaming, net, system), and every Id in the list is distinct. Every Text takes the
            // English string first and the Portuguese one second. MenuShowDelay is given as the
            // strings "0" and "400" rather than ints, like MinAnimate and the mouse values further
            // down; switching to int arguments would select a different RegistryOp overload.
            Id = "perf.menu-delay",
            Title = new Text("Menus open right away", "Menus abrem na hora"),
            Description = new Text(
                "Removes the wait of almost half a second before each menu shows up.",
                "Tira a espera de quase meio segundo antes de cada menu aparecer."),
            TechnicalTitle = new Text("Remove menu animation delay", "Remover atraso dos menus"),
            TechnicalDescription = new Text("Menus open instantly instead of waiting 400 ms.", "Os menus abrem na hora, sem esperar 400 ms."),
            Category = TweakCategory.Performance,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Desktop", "MenuShowDelay", "0", "400"),
            },
        },
        new TweakDefinition
        {
            Id = "perf.startup-delay",
            Title = new Text("Startup programs open without the wait", "Programas da inicialização abrem sem espera"),
            Description = new Text(
                "Removes the pause Windows makes before opening the programs that start with it.",
                "Tira a pausa que o Windows faz antes de abrir os programas que iniciam junto com ele."),
            TechnicalTitle = new Text("Remove startup app delay", "Remover atraso dos programas de inicialização"),
            TechnicalDescription = new Text("Skips the artificial delay Windows adds before launching startup programs.", "Pula o atraso artificial que o Windows adiciona antes de abrir os programas de inicialização."),
            Category = TweakCategory.Performance,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize",
                    "StartupDelayInMSec", 0),
            },
        },
        new TweakDefinition
        {
            Id = "perf.system-responsiveness",
            Title = new Text("No processor share held back for background tasks", "Sem reserva de processador pras tarefas de fundo"),
            Description = new Text(
                "Windows stops keeping part of the processor for background tasks while a game, sound or video is running.",
                "O Windows deixa de guardar parte do processador pras tarefas de fundo enquanto roda jogo, som ou vídeo."),
            TechnicalTitle = new Text("Prioritise foreground apps", "Priorizar aplicativos em primeiro plano"),
            TechnicalDescription = new Text("Frees the CPU reserve the multimedia scheduler keeps for background tasks.", "Libera a reserva de CPU que o agendador multimídia guarda para tarefas em segundo plano."),
            Category = TweakCategory.Performance,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(SystemProfile, "SystemResponsiveness", 0, 20),
                new RegistryOp(SystemProfile, "NoLazyMode", 1),
            },
        },
        new TweakDefinition
        {
            Id = "perf.win32-priority",
            Title = new Text("Priority for the program you are using", "Prioridade pro programa que você está usando"),
            Description = new Text(
                "Changes how Windows shares processor time, in favour of the window you are using.",
                "Muda o jeito do Windows dividir o tempo do processador, a favor da janela que você está usando."),
            TechnicalTitle = new Text("Boost foreground app priority", "Aumentar prioridade do app em foco"),
            TechnicalDescription = new Text("Gives the window you are using longer CPU time slices than background processes.", "Dá fatias de CPU maiores para a janela em uso do que para processos em segundo plano."),
            Category = TweakCategory.Performance,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 26, 2),
            },
        },
        new TweakDefinition
        {
            Id = "perf.svchost-split",
            Title = new Text("Fewer Windows processes running", "Menos processos do Windows abertos"),
            Description = new Text(
                "Groups Windows services into fewer processes to save memory. If one crashes, its whole group goes down.",
                "Junta os serviços do Windows em menos processos e poupa memória. Se um travar, o grupo cai junto."),
            TechnicalTitle = new Text("Stop svchost process splitting", "Desativar divisão de processos svchost"),
            TechnicalDescription = new Text("Groups Windows services back into shared processes, cutting RAM overhead on machines with plenty of memory.", "Reagrupa os serviços do Windows em processos compartilhados, reduzindo consumo de RAM em máquinas com bastante memória."),
            Category = TweakCategory.Performance,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            OnApply = () =>
            {
                // Reads total physical memory and divides it by 1024 into the kilobyte unit the
                // value name carries. If GetMemoryStatus yields null the division is skipped and
                // the coalesce gives 0. Example: 17179869184 divided by 1024 is 16777216.
                ulong totalRamKb = Native.GetMemoryStatus()?.TotalPhys / 1024UL ?? 0UL;
                // Zero is the only signal that the memory size could not be read.
                if (totalRamKb == 0)
                {
                    // Leaves the threshold untouched rather than writing 0, so a failed memory
                    // query makes apply a silent no-op and the probe keeps reporting whatever was
                    // there before.
                    return;
                }

                // Sets the threshold to exactly the installed memory in KB, written as a DWORD
                // through an int cast; with 16777216 KB of memory the stored value is 16777216.
                // The probe below relies on this value being at least the memory size.
                RegistryHelper.SetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control",
                    "SvcHostSplitThresholdInKB", (int)totalRamKb, RegistryValueKind.DWord);
            },
            OnRevert = () => RegistryHelper.SetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control",
                "SvcHostSplitThresholdInKB", 380000, RegistryValueKind.DWord),
            StateProbe = () =>
            {
                // The threshold is read from the same key and value name that apply and revert
                // write.
                object? value = RegistryHelper.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control",
                    "SvcHostSplitThresholdInKB");
                // No value at all means neither apply nor revert has written it here, and the
                // state is reported as unknown rather than off.
                if (value is null)
                {
                    // Null is the unknown result; the other probes in this list use it the same
                    // way for missing values, services or interfaces.
                    return null;
                }

                // Memory is measured again at probe time rather than remembered from apply, so the
                // comparison uses the current installed size.
                ulong totalRamKb = Native.GetMemoryStatus()?.TotalPhys / 1024UL ?? 0UL;
                // On when the stored threshold is at least the current memory in KB. With 16777216
                // KB installed, 16777216 gives true and the revert value 380000 gives false. If
                // memory cannot be read this returns false, not null. Convert.ToInt64 accepts
                // whatever boxed numeric type GetValue produced.
                return totalRamKb > 0 && Convert.ToInt64(value) >= (long)totalRamKb;
            },
        },
        new TweakDefinition
        {
            Id = "perf.prefetcher",
            Title = new Text("Windows without program preloading", "Windows sem pré-carregar programas"),
            Description = new Text(
                "Switches off the files Windows keeps to start the PC and open programs faster (Prefetch). Only makes sense on an SSD; on a hard drive it all gets slower.",
                "Desliga os arquivos que o Windows guarda pra ligar o PC e abrir programas mais depressa (Prefetch). Só faz sentido em SSD; em HD comum fica tudo mais lento."),
            TechnicalTitle = new Text("Disable Prefetcher", "Desativar Prefetcher"),
            TechnicalDescription = new Text("Stops Windows from pre-loading app data. Recommended on SSDs, not on hard drives.", "Impede o Windows de pré-carregar dados de apps. Recomendado em SSD, não em HD."),
            Category = TweakCategory.Performance,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(MemoryManagement + @"\PrefetchParameters", "EnablePrefetcher", 0, 3),
                new RegistryOp(MemoryManagement + @"\PrefetchParameters", "EnableSuperfetch", 0, 3),
            },
        },
        new TweakDefinition
        {
            Id = "perf.sysmain",
            Title = new Text("Windows stops guessing what you will open", "Windows para de adivinhar o que você vai abrir"),
            Description = new Text(
                "Switches off the service that loads your most-used programs into memory ahead of time (SysMain). On a hard drive they open slower.",
                "Desliga o serviço que deixa na memória os programas que você mais usa (SysMain). Em HD comum eles abrem mais devagar."),
            TechnicalTitle = new Text("Disable SysMain (Superfetch)", "Desativar SysMain (Superfetch)"),
            TechnicalDescription = new Text("Stops the prefetch service. Helps on SSDs, can slow app launches on hard drives.", "Para o serviço de pré-carregamento. Ajuda em SSD, pode deixar HDs mais lentos."),
            Category = TweakCategory.Performance,
            Risk = TweakRisk.Moderate,
            OnApply = () =>
            {
                // The service is stopped while its startup type still allows it, then disabled, so
                // it is neither running now nor started again at boot.
                ServiceHelper.Stop("SysMain");
                // Disabled is also what the probe below compares against, so apply and probe agree
                // on the same start value.
                ServiceHelper.SetStartupType("SysMain", ServiceStartupType.Disabled);
            },
            OnRevert = () =>
            {
                // Startup type is restored before Start because Windows refuses to start a service
                // whose startup type is Disabled; the reverse order would leave SysMain stopped.
                ServiceHelper.SetStartupType("SysMain", ServiceStartupType.Automatic);
                // Starting it here means revert takes effect at once instead of waiting for the
                // next boot.
                ServiceHelper.Start("SysMain");
            },
            StateProbe = () =>
            {
                // Reads the service's stored start value as an int; null comes back when it cannot
                // be read, for example if the service is not present.
                int? start = ServiceHelper.GetStartValue("SysMain");
                // Reports on only when the start value equals the Disabled member's integer value,
                // and unknown when it could not be read; any other startup type, including Manual,
                // counts as off.
                return start is null ? null : start == (int)ServiceStartupType.Disabled;
            },
        },
        new TweakDefinition
        {
            Id = "perf.hibernation",
            Title = new Text("Free the space hibernation takes", "Liberar o espaço da hibernação"),
            Description = new Text(
                "Deletes the large file Windows keeps for hibernating. You lose the Hibernate option and Fast Startup.",
                "Apaga o arquivo grande que o Windows usa pra hibernar. Você perde o Hibernar e a Inicialização Rápida."),
            TechnicalTitle = new Text("Disable hibernation", "Desativar hibernação"),
            TechnicalDescription = new Text("Frees disk space equal to your RAM by removing hiberfil.sys. Also turns off Fast Startup.", "Libera espaço em disco igual à sua RAM removendo o hiberfil.sys. Também desliga a Inicialização Rápida."),
            Category = TweakCategory.Performance,
            Risk = TweakRisk.Moderate,
            OnApply = () => CommandRunner.Run("powercfg.exe", "/hibernate off"),
            OnRevert = () => CommandRunner.Run("powercfg.exe", "/hibernate on"),
            StateProbe = () => RegistryHelper.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled") is { } value
                ? Convert.ToInt32(value) == 0
                : null,
        },
        new TweakDefinition
        {
            Id = "perf.large-system-cache",
            Title = new Text("More memory for remembering files", "Mais memória pra lembrar de arquivos"),
            Description = new Text(
                "Windows uses more memory to remember files it has already read. Helps when copying lots of files; leaves less for games.",
                "O Windows usa mais memória pra lembrar dos arquivos que já leu. Ajuda quem copia muito arquivo; sobra menos pros jogos."),
            TechnicalTitle = new Text("Large system cache", "Cache de sistema grande"),
            TechnicalDescription = new Text("Lets the file system cache use more RAM. Good for file servers, not for gaming rigs.", "Deixa o cache do sistema de arquivos usar mais RAM. Bom para servidores de arquivo, não para jogos."),
            Category = TweakCategory.Performance,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(MemoryManagement, "LargeSystemCache", 1, 0),
            },
        },

        // ── Privacy ──────────────────────────────────────────────
        new TweakDefinition
        {
            Id = "privacy.advertising-id",
            Title = new Text("Windows without personalised ads", "Windows sem propaganda personalizada"),
            Description = new Text(
                "Switches off the code apps use to choose which ads to show you.",
                "Desliga o código que os apps usam pra escolher os anúncios que te mostram."),
            TechnicalTitle = new Text("Disable advertising ID", "Desativar ID de publicidade"),
            TechnicalDescription = new Text("Stops apps from using a per-user ID to target ads.", "Impede que apps usem um ID por usuário para direcionar anúncios."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
                    "Enabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "privacy.telemetry",
            Title = new Text("Send less usage data to Microsoft", "Enviar menos dados de uso pra Microsoft"),
            Description = new Text(
                "Keeps to the minimum your Windows allows the data about how the PC is used that it sends to Microsoft.",
                "Deixa no mínimo que o seu Windows permite os dados de uso do PC que ele manda pra Microsoft."),
            TechnicalTitle = new Text("Minimise diagnostic data", "Minimizar dados de diagnóstico"),
            TechnicalDescription = new Text("Sets telemetry to the lowest level the edition allows and stops the DiagTrack service.", "Coloca a telemetria no menor nível que a edição permite e para o serviço DiagTrack."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                    "AllowTelemetry", 0),
            },
            OnApply = () =>
            {
                // Runs alongside the AllowTelemetry registry op in this entry; the service is
                // stopped first and then disabled, the same two steps SysMain and Spooler use.
                ServiceHelper.Stop("DiagTrack");
                // Disabling after the stop keeps DiagTrack from coming back on the next boot.
                ServiceHelper.SetStartupType("DiagTrack", ServiceStartupType.Disabled);
            },
            OnRevert = () =>
            {
                // The startup type goes back to Automatic first, since a service still marked
                // Disabled cannot be started.
                ServiceHelper.SetStartupType("DiagTrack", ServiceStartupType.Automatic);
                // Started right away so reverting does not wait for a restart.
                ServiceHelper.Start("DiagTrack");
            },
        },
        new TweakDefinition
        {
            Id = "privacy.activity-history",
            Title = new Text("Windows doesn't log what you opened", "Windows sem anotar o que você abriu"),
            Description = new Text(
                "Windows stops keeping the list of programs and files you used, and stops sending it to your Microsoft account.",
                "O Windows para de guardar a lista do que você abriu e de mandar essa lista pra sua conta Microsoft."),
            TechnicalTitle = new Text("Disable activity history", "Desativar histórico de atividades"),
            TechnicalDescription = new Text("Stops Windows from collecting activities and syncing them to your Microsoft account.", "Impede o Windows de coletar atividades e sincronizá-las com sua conta Microsoft."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0, 1),
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "privacy.start-menu-ads",
            Title = new Text("Start menu without suggestions or surprise apps", "Menu Iniciar sem sugestões nem apps de brinde"),
            Description = new Text(
                "Windows stops suggesting apps in the Start menu and installing partner apps without asking.",
                "O Windows para de sugerir apps no menu Iniciar e de instalar apps de parceiros sem pedir."),
            TechnicalTitle = new Text("Remove Start menu suggestions", "Remover sugestões do menu Iniciar"),
            TechnicalDescription = new Text("Turns off suggested apps, promoted tiles and silently installed partner apps.", "Desliga apps sugeridos, blocos promovidos e apps de parceiros instalados silenciosamente."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(ContentDelivery, "SilentInstalledAppsEnabled", 0, 1),
                new RegistryOp(ContentDelivery, "SystemPaneSuggestionsEnabled", 0, 1),
                new RegistryOp(ContentDelivery, "SubscribedContent-338388Enabled", 0, 1),
                new RegistryOp(ContentDelivery, "SubscribedContent-338389Enabled", 0, 1),
                new RegistryOp(ContentDelivery, "PreInstalledAppsEnabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "privacy.tailored-experiences",
            Title = new Text("Tips and ads that don't use your data", "Dicas e anúncios sem usar os seus dados"),
            Description = new Text(
                "Windows stops using data about how you use the PC to pick the tips and ads it shows you.",
                "O Windows deixa de usar os dados de uso do PC pra escolher as dicas e os anúncios que te mostra."),
            TechnicalTitle = new Text("Disable tailored experiences", "Desativar experiências personalizadas"),
            TechnicalDescription = new Text("Stops Windows from using diagnostic data to personalise tips and ads.", "Impede o Windows de usar dados de diagnóstico para personalizar dicas e anúncios."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Privacy",
                    "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "privacy.error-reporting",
            Title = new Text("No error reports sent to Microsoft", "Sem mandar relatórios de erro pra Microsoft"),
            Description = new Text(
                "When a program crashes, Windows no longer sends the crash report to Microsoft.",
                "Quando um programa trava, o Windows não manda mais o relatório da falha pra Microsoft."),
            TechnicalTitle = new Text("Disable error reporting", "Desativar relatórios de erro"),
            TechnicalDescription = new Text("Stops crash reports from being uploaded to Microsoft.", "Impede o envio de relatórios de falha para a Microsoft."),
            Category = TweakCategory.Privacy,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Windows Error Reporting",
                    "Disabled", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "privacy.defender-samples",
            Title = new Text("Antivirus without sending files to Microsoft", "Antivírus sem enviar arquivos pra Microsoft"),
            Description = new Text(
                "Windows' antivirus stays on but stops sending suspicious files for analysis. A brand-new threat can take longer to be caught.",
                "O antivírus do Windows continua ligado, mas para de mandar arquivos suspeitos pra análise. Uma ameaça nova pode demorar mais pra ser pega."),
            TechnicalTitle = new Text("Stop sending files to Microsoft", "Parar de enviar arquivos à Microsoft"),
            TechnicalDescription = new Text("Defender keeps protecting you, but stops uploading suspicious files as samples.", "O Defender continua protegendo, mas para de enviar arquivos suspeitos como amostra."),
            Category = TweakCategory.Privacy,
            Risk = TweakRisk.Moderate,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows Defender\Spynet", "SpynetReporting", 0),
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows Defender\Spynet", "SubmitSamplesConsent", 2),
            },
        },

        // ── Interface ────────────────────────────────────────────
        new TweakDefinition
        {
            Id = "ui.file-extensions",
            Title = new Text("Show the ending of file names (.jpg, .exe)", "Mostrar o final do nome dos arquivos (.jpg, .exe)"),
            Description = new Text(
                "Every file shows its type in its name, so a program disguised as a photo is easier to spot.",
                "Cada arquivo mostra o tipo no nome, e fica mais fácil notar um programa disfarçado de foto."),
            TechnicalTitle = new Text("Show file extensions", "Mostrar extensões de arquivo"),
            TechnicalDescription = new Text("Displays the real extension of every file — also makes disguised files obvious.", "Mostra a extensão real de cada arquivo — também revela arquivos disfarçados."),
            Category = TweakCategory.Interface,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(ExplorerAdvanced, "HideFileExt", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.hidden-files",
            Title = new Text("Show hidden files", "Mostrar arquivos escondidos"),
            Description = new Text(
                "Folders start showing the files and folders that Windows keeps hidden.",
                "As pastas passam a mostrar os arquivos e as pastas que o Windows deixa escondidos."),
            TechnicalTitle = new Text("Show hidden files", "Mostrar arquivos ocultos"),
            TechnicalDescription = new Text("Reveals files and folders marked hidden.", "Revela arquivos e pastas marcados como ocultos."),
            Category = TweakCategory.Interface,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(ExplorerAdvanced, "Hidden", 1, 2),
            },
        },
        new TweakDefinition
        {
            Id = "ui.taskbar-left",
            Title = new Text("Taskbar icons on the left", "Ícones da barra de tarefas à esquerda"),
            Description = new Text(
                "The icons and the Start button leave the middle and go back to the left corner.",
                "Os ícones e o botão Iniciar saem do meio e voltam pro canto esquerdo."),
            TechnicalTitle = new Text("Align taskbar to the left", "Alinhar barra de tarefas à esquerda"),
            TechnicalDescription = new Text("Moves Windows 11 taskbar icons back to the left edge.", "Move os ícones da barra do Windows 11 de volta para a esquerda."),
            Category = TweakCategory.Interface,
            MinimumBuild = 22000,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(ExplorerAdvanced, "TaskbarAl", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.classic-context-menu",
            Title = new Text("Full menu on right-click", "Menu completo no botão direito"),
            Description = new Text(
                "Right-click opens the full menu again, with no need to click “Show more options”.",
                "O botão direito volta a abrir o menu completo, sem precisar clicar em “Mostrar mais opções”."),
            TechnicalTitle = new Text("Restore classic right-click menu", "Restaurar menu de contexto clássico"),
            TechnicalDescription = new Text("Brings back the full Windows 10 context menu instead of \"Show more options\".", "Traz de volta o menu completo do Windows 10 no lugar de \"Mostrar mais opções\"."),
            Category = TweakCategory.Interface,
            MinimumBuild = 22000,
            RequiresExplorerRestart = true,
            OnApply = () => RegistryHelper.SetValue(ClassicMenuKey + @"\InprocServer32", string.Empty, string.Empty),
            OnRevert = () => RegistryHelper.DeleteSubKeyTree(ClassicMenuKey),
            StateProbe = () => RegistryHelper.SubKeyExists(ClassicMenuKey + @"\InprocServer32"),
        },
        new TweakDefinition
        {
            Id = "ui.hide-taskbar-search",
            Title = new Text("Taskbar without the search box", "Barra de tarefas sem a caixa de pesquisa"),
            Description = new Text(
                "Removes the search box from the taskbar; searching still works from the Start menu.",
                "Tira a caixa de pesquisa da barra de tarefas; a busca continua funcionando pelo menu Iniciar."),
            TechnicalTitle = new Text("Hide taskbar search box", "Ocultar caixa de pesquisa da barra"),
            TechnicalDescription = new Text("Removes the search field from the taskbar; search still works from Start.", "Remove o campo de pesquisa da barra; a busca continua funcionando pelo Iniciar."),
            Category = TweakCategory.Interface,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Search",
                    "SearchboxTaskbarMode", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.widgets",
            Title = new Text("No news panel (widgets)", "Sem o painel de notícias (widgets)"),
            Description = new Text(
                "Switches off the news and weather panel that opens from the taskbar.",
                "Desliga o painel de notícias e clima que abre pela barra de tarefas."),
            TechnicalTitle = new Text("Disable widgets", "Desativar widgets"),
            TechnicalDescription = new Text("Turns off the news and interests widget board.", "Desliga o painel de widgets de notícias e interesses."),
            Category = TweakCategory.Interface,
            MinimumBuild = 22000,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Dsh",
                    "AllowNewsAndInterests", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.snap-assist",
            Title = new Text("No layout box on the maximise button", "Sem o quadro de encaixe no botão maximizar"),
            Description = new Text(
                "The box of window positions that pops up when the mouse rests on the maximise button stops appearing.",
                "O quadro de posições que aparece quando o mouse para em cima do botão maximizar deixa de aparecer."),
            TechnicalTitle = new Text("Disable Snap Assist flyout", "Desativar sugestão do Snap"),
            TechnicalDescription = new Text("Stops the snap layouts flyout from appearing when the pointer rests on a window's maximise button.", "Impede o painel de layouts do Snap de aparecer ao parar o mouse no botão de maximizar."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(ExplorerAdvanced, "EnableSnapAssistFlyout", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.animations",
            Title = new Text("Windows without animation", "Janelas sem animação"),
            Description = new Text(
                "Windows open, minimise and maximise at once, without the motion effect.",
                "As janelas abrem, minimizam e maximizam direto, sem o efeito de movimento."),
            TechnicalTitle = new Text("Disable window animations", "Desativar animações de janela"),
            TechnicalDescription = new Text("Windows minimise, maximise and open with no animation. Makes an old machine feel quicker.", "Janelas minimizam, maximizam e abrem sem animação. Deixa máquinas antigas mais responsivas."),
            Category = TweakCategory.Interface,
            RequiresExplorerRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Desktop\WindowMetrics", "MinAnimate", "0", "1"),
                new RegistryOp(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects",
                    "VisualFXSetting", 2, 0),
            },
        },
        new TweakDefinition
        {
            Id = "ui.transparency",
            Title = new Text("Windows without transparency", "Janelas sem transparência"),
            Description = new Text(
                "Removes the glass effect from windows. Makes Windows a little lighter.",
                "Tira o efeito de vidro das janelas. Deixa o Windows um pouco mais leve."),
            TechnicalTitle = new Text("Disable transparency effects", "Desativar efeitos de transparência"),
            TechnicalDescription = new Text("Removes the blur behind the taskbar and Start menu.", "Remove o desfoque atrás da barra de tarefas e do menu Iniciar."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "EnableTransparency", 0, 1),
            },
        },

        new TweakDefinition
        {
            Id = "ui.notifications",
            Title = new Text("No pop-up notifications", "Sem avisos pulando no canto da tela"),
            Description = new Text(
                "Programs' notices stop popping up in the corner of the screen. You may miss messages and reminders.",
                "Os avisos dos programas param de aparecer no canto da tela. Você pode perder mensagens e lembretes."),
            TechnicalTitle = new Text("Disable notification toasts", "Desativar notificações"),
            TechnicalDescription = new Text("Stops pop-up notifications from appearing in the corner.", "Impede que as notificações apareçam no canto da tela."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\PushNotifications",
                    "ToastEnabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "ui.lock-screen",
            Title = new Text("Skip the lock screen", "Pular a tela de bloqueio"),
            Description = new Text(
                "When the PC starts it goes straight to the password screen, without showing the picture with the clock first.",
                "Ao ligar, o PC vai direto pra tela da senha, sem mostrar antes a imagem com o relógio."),
            TechnicalTitle = new Text("Skip the lock screen", "Pular a tela de bloqueio"),
            TechnicalDescription = new Text("Goes straight to the sign-in prompt instead of showing the lock screen picture first.", "Vai direto para a tela de login em vez de mostrar a imagem de bloqueio antes."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\Personalization",
                    "NoLockScreen", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "ui.wallpaper-quality",
            Title = new Text("Wallpaper at full quality", "Papel de parede sem perder qualidade"),
            Description = new Text(
                "Windows stops compressing the wallpaper, so it looks sharper. Applies to the next one you set.",
                "O Windows para de comprimir o papel de parede, que fica mais nítido. Vale pro próximo que você escolher."),
            TechnicalTitle = new Text("Full quality wallpaper", "Papel de parede em qualidade máxima"),
            TechnicalDescription = new Text("Stops Windows from re-compressing your desktop wallpaper to 85% JPEG quality.", "Impede o Windows de recomprimir seu papel de parede para 85% de qualidade JPEG."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Desktop", "JPEGImportQuality", 100),
            },
        },
        new TweakDefinition
        {
            Id = "ui.clipboard-history",
            Title = new Text("Keep the last things you copied", "Guardar as últimas coisas copiadas"),
            Description = new Text(
                "Win+V starts showing the last texts and pictures you copied, not only the newest.",
                "Win+V passa a mostrar os últimos textos e imagens que você copiou, não só o mais recente."),
            TechnicalTitle = new Text("Enable clipboard history", "Ativar histórico da área de transferência"),
            TechnicalDescription = new Text("Win+V keeps your last copied items instead of only the newest one.", "Win+V guarda os últimos itens copiados em vez de apenas o mais recente."),
            Category = TweakCategory.Interface,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Software\Microsoft\Clipboard", "EnableClipboardHistory", 1, 0),
            },
        },

        // ── Gaming ───────────────────────────────────────────────
        new TweakDefinition
        {
            Id = "gaming.game-dvr",
            Title = new Text("Stop the hidden recording of games", "Parar a gravação escondida de jogos"),
            Description = new Text(
                "Windows stops recording your match in the background (Game DVR). Game Bar recording stops too.",
                "O Windows deixa de gravar a partida em segundo plano (Game DVR). A gravação da Game Bar também para."),
            TechnicalTitle = new Text("Disable Game DVR / background recording", "Desativar Game DVR / gravação em segundo plano"),
            TechnicalDescription = new Text("Stops the Xbox capture layer that records gameplay in the background.", "Para a camada de captura do Xbox que grava o jogo em segundo plano."),
            Category = TweakCategory.Gaming,
            RegistryOps = new[]
            {
                new RegistryOp(GameConfigStore, "GameDVR_Enabled", 0, 1),
                new RegistryOp(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, 1),
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.fullscreen-optimizations",
            Title = new Text("True fullscreen in games", "Tela cheia de verdade nos jogos"),
            Description = new Text(
                "A fullscreen game takes the screen for itself, which can lower input delay. Alt+Tab may get slower.",
                "O jogo em tela cheia fica com a tela só pra ele, o que pode diminuir o atraso dos comandos. Trocar de janela com Alt+Tab pode ficar mais lento."),
            TechnicalTitle = new Text("Disable fullscreen optimizations", "Desativar otimizações de tela cheia"),
            TechnicalDescription = new Text("Games run in true exclusive fullscreen, which can lower input lag.", "Os jogos rodam em tela cheia exclusiva de verdade, o que pode reduzir o input lag."),
            Category = TweakCategory.Gaming,
            RegistryOps = new[]
            {
                new RegistryOp(GameConfigStore, "GameDVR_FSEBehaviorMode", 2, 0),
                new RegistryOp(GameConfigStore, "GameDVR_HonorUserFSEBehaviorMode", 1, 0),
                new RegistryOp(GameConfigStore, "GameDVR_DXGIHonorFSEWindowsCompatible", 1, 0),
                new RegistryOp(GameConfigStore, "GameDVR_EFSEFeatureFlags", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.games-task-priority",
            Title = new Text("Higher priority for games", "Prioridade mais alta pros jogos"),
            Description = new Text(
                "Asks Windows to give games more priority on the processor and the graphics card.",
                "Pede pro Windows dar mais prioridade de processador e de placa de vídeo aos jogos."),
            TechnicalTitle = new Text("Raise games scheduling priority", "Aumentar prioridade de agendamento dos jogos"),
            TechnicalDescription = new Text("Tells the multimedia scheduler to give games higher GPU and CPU priority.", "Faz o agendador multimídia dar prioridade maior de GPU e CPU aos jogos."),
            Category = TweakCategory.Gaming,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(SystemProfile + @"\Tasks\Games", "GPU Priority", 8, 8),
                new RegistryOp(SystemProfile + @"\Tasks\Games", "Priority", 6, 2),
                new RegistryOp(SystemProfile + @"\Tasks\Games", "Scheduling Category", "High", "Medium"),
                new RegistryOp(SystemProfile + @"\Tasks\Games", "SFIO Priority", "High", "Normal"),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.game-mode",
            Title = new Text("Windows' own game mode", "Modo de jogo do próprio Windows"),
            Description = new Text(
                "Turns on the Windows mode that favours the open game and holds back updates and notices as you play.",
                "Liga o modo do Windows que dá preferência ao jogo aberto e segura atualizações e avisos durante a partida."),
            TechnicalTitle = new Text("Enable Game Mode", "Ativar Modo Jogo"),
            TechnicalDescription = new Text("Lets Windows prioritise the foreground game over background work.", "Deixa o Windows priorizar o jogo em foco sobre tarefas em segundo plano."),
            Category = TweakCategory.Gaming,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.gpu-scheduling",
            Title = new Text("The graphics card organises its own work", "A placa de vídeo organiza o próprio trabalho"),
            Description = new Text(
                "Hands the graphics card a job the processor does today. Only works on newer cards; some stutter with it.",
                "Passa pra placa de vídeo uma tarefa que hoje é do processador. Só funciona em placas mais novas; em algumas dá engasgos."),
            TechnicalTitle = new Text("Hardware-accelerated GPU scheduling", "Agendamento de GPU por hardware"),
            TechnicalDescription = new Text("Moves frame scheduling onto the GPU. Needs a supported GPU and a restart.", "Move o agendamento de quadros para a GPU. Precisa de GPU compatível e reinício."),
            Category = TweakCategory.Gaming,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.mpo",
            Title = new Text("Fix a flickering or black-flashing screen", "Corrigir tela piscando ou com flashes pretos"),
            Description = new Text(
                "Switches off a Windows display feature (MPO) that makes the screen flicker on some PCs. Only turn it on if you have that problem.",
                "Desliga um recurso de vídeo do Windows (MPO) que faz a tela piscar em alguns PCs. Só ligue se você tiver esse problema."),
            TechnicalTitle = new Text("Disable multi-plane overlay (MPO)", "Desativar multi-plane overlay (MPO)"),
            TechnicalDescription = new Text("Common fix for screen flickering, black flashes and stutter on multi-monitor setups.", "Correção comum para tela piscando, flashes pretos e engasgos em configurações multi-monitor."),
            Category = TweakCategory.Gaming,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5),
            },
        },
        new TweakDefinition
        {
            Id = "gaming.mouse-acceleration",
            Title = new Text("Mouse aim without acceleration", "Mira do mouse sem aceleração"),
            Description = new Text(
                "The pointer always moves the same distance, however fast your hand moves.",
                "O cursor anda sempre a mesma distância, não importa a velocidade da mão."),
            TechnicalTitle = new Text("Turn off mouse acceleration", "Desligar aceleração do mouse"),
            TechnicalDescription = new Text("The pointer moves the same distance however fast you swing the mouse — steadier aim in shooters.", "O ponteiro anda a mesma distância não importa a velocidade da mão — mira mais firme em jogos de tiro."),
            Category = TweakCategory.Gaming,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Mouse", "MouseSpeed", "0", "1"),
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Mouse", "MouseThreshold1", "0", "6"),
                new RegistryOp(@"HKEY_CURRENT_USER\Control Panel\Mouse", "MouseThreshold2", "0", "10"),
            },
            OnApply = () => Native.SetMouseAcceleration(false),
            OnRevert = () => Native.SetMouseAcceleration(true),
        },

        // ── Network ──────────────────────────────────────────────
        new TweakDefinition
        {
            Id = "net.throttling",
            Title = new Text("Internet without Windows' brake", "Internet sem o freio do Windows"),
            Description = new Text(
                "Removes the network limit Windows applies while video or music is playing.",
                "Tira o limite de rede que o Windows aplica quando tem vídeo ou música tocando."),
            TechnicalTitle = new Text("Disable network throttling", "Desativar limitação de rede"),
            TechnicalDescription = new Text("Lifts the multimedia scheduler's cap on network packets per second.", "Remove o limite de pacotes por segundo imposto pelo agendador multimídia."),
            Category = TweakCategory.Network,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(SystemProfile, "NetworkThrottlingIndex", -1, 10),
            },
        },
        new TweakDefinition
        {
            Id = "net.qos-reserve",
            Title = new Text("No internet set aside for Windows", "Sem internet reservada pro Windows"),
            Description = new Text(
                "Sets to zero the share of the connection Windows may keep for itself. In practice the speed hardly changes.",
                "Zera a parte da conexão que o Windows pode separar pra ele. Na prática a velocidade quase não muda."),
            TechnicalTitle = new Text("Release reserved bandwidth", "Liberar banda reservada"),
            TechnicalDescription = new Text("Windows reserves 20% of bandwidth for QoS by default. This gives it back.", "O Windows reserva 20% da banda para QoS por padrão. Isso devolve essa banda."),
            Category = TweakCategory.Network,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", 0),
            },
        },
        new TweakDefinition
        {
            Id = "net.nagle",
            Title = new Text("Send game data without waiting", "Enviar os dados do jogo sem esperar"),
            Description = new Text(
                "Windows sends small pieces of data at once instead of waiting to bundle several. Can lower the delay in some online games; uses a little more internet.",
                "O Windows manda os dados pequenos na hora, em vez de esperar pra juntar vários. Pode baixar o atraso em alguns jogos online; usa um pouco mais de internet."),
            TechnicalTitle = new Text("Disable Nagle's algorithm", "Desativar algoritmo de Nagle"),
            TechnicalDescription = new Text("Sends small packets immediately instead of batching them. Lowers latency in games, raises overhead.", "Envia pacotes pequenos na hora em vez de agrupá-los. Reduz latência em jogos, aumenta o overhead."),
            Category = TweakCategory.Network,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            OnApply = () => ForEachNetworkInterface(path =>
            {
                // Written on every interface path, whether or not that interface is in use, as
                // DWORD 1 with the kind stated explicitly.
                RegistryHelper.SetValue(path, "TcpAckFrequency", 1, RegistryValueKind.DWord);
                // Paired with the value above on the same path; the probe only looks at
                // TcpAckFrequency, so writing just this one would not register as applied.
                RegistryHelper.SetValue(path, "TCPNoDelay", 1, RegistryValueKind.DWord);
            }),
            OnRevert = () => ForEachNetworkInterface(path =>
            {
                // Revert deletes the value instead of writing a previous number, leaving each
                // interface with no TcpAckFrequency at all; that absence is exactly what the probe
                // treats as off.
                RegistryHelper.DeleteValue(path, "TcpAckFrequency");
                // Removed together with TcpAckFrequency so both values go away on every interface.
                RegistryHelper.DeleteValue(path, "TCPNoDelay");
            }),
            StateProbe = () =>
            {
                // Uses the same listing as apply and revert, so an interface that cannot be listed
                // is neither changed nor probed.
                string[] interfaces = GetNetworkInterfaceKeys();
                // An empty list covers both a missing Interfaces key and a read failure.
                if (interfaces.Length == 0)
                {
                    // Unknown rather than off, since with no interfaces there is nothing to judge.
                    return null;
                }

                // On as soon as any single interface has TcpAckFrequency, whatever its value; only
                // that one of the two applied values is checked. Example: three interfaces, one of
                // which still carries the value, gives true.
                return interfaces.Any(path => RegistryHelper.GetValue(path, "TcpAckFrequency") is not null);
            },
        },

        new TweakDefinition
        {
            Id = "system.long-paths",
            Title = new Text("Accept very long folder names", "Aceitar nomes de pasta muito compridos"),
            Description = new Text(
                "Programs made for it can open files in paths longer than 260 characters.",
                "Programas preparados pra isso passam a abrir arquivos em caminhos com mais de 260 letras."),
            TechnicalTitle = new Text("Enable long file paths", "Ativar caminhos longos"),
            TechnicalDescription = new Text("Lifts the 260-character path limit for apps that opt in.", "Remove o limite de 260 caracteres nos caminhos para apps compatíveis."),
            Category = TweakCategory.System,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem",
                    "LongPathsEnabled", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "system.fast-startup",
            Title = new Text("Shut the PC down completely", "Desligar o PC por completo"),
            Description = new Text(
                "Shutting down becomes a real shutdown, which fixes some driver glitches. The PC takes a little longer to start.",
                "Desligar passa a desligar de verdade, o que resolve algumas falhas. O PC demora um pouco mais pra ligar."),
            TechnicalTitle = new Text("Disable Fast Startup", "Desativar Inicialização Rápida"),
            TechnicalDescription = new Text("Makes shutdown a real shutdown. Fixes dual-boot clock and driver issues.", "Faz o desligamento ser real. Resolve problemas de relógio em dual-boot e de drivers."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Moderate,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                    "HiberbootEnabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "system.ntfs-last-access",
            Title = new Text("Fewer disk writes when opening files", "Menos gravações no disco ao abrir arquivos"),
            Description = new Text(
                "Windows stops noting the date every time a file is read; files' “date accessed” stops updating.",
                "O Windows deixa de anotar a data toda vez que um arquivo é lido; a “data de acesso” para de atualizar."),
            TechnicalTitle = new Text("Disable NTFS last access timestamp", "Desativar carimbo de último acesso do NTFS"),
            TechnicalDescription = new Text("Skips a disk write every time a file is read.", "Evita uma escrita em disco toda vez que um arquivo é lido."),
            Category = TweakCategory.System,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem",
                    "NtfsDisableLastAccessUpdate", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "system.verbose-logon",
            Title = new Text("Show what Windows is doing as it starts and shuts down", "Mostrar o que o Windows faz ao ligar e desligar"),
            Description = new Text(
                "Instead of “Please wait”, the screen shows each step. Helps find out what is taking so long.",
                "No lugar de “Aguarde”, a tela mostra cada etapa. Ajuda a descobrir o que está demorando."),
            TechnicalTitle = new Text("Verbose logon messages", "Mensagens detalhadas no login"),
            TechnicalDescription = new Text("Shows what Windows is actually doing during sign-in and shutdown.", "Mostra o que o Windows está realmente fazendo ao entrar e desligar."),
            Category = TweakCategory.System,
            RegistryOps = new[]
            {
                new RegistryOp(PoliciesSystem, "VerboseStatus", 1, 0),
            },
        },
        new TweakDefinition
        {
            Id = "system.legacy-boot-menu",
            Title = new Text("F8 opens Safe Mode again", "F8 volta a abrir o Modo de Segurança"),
            Description = new Text(
                "Pressing F8 as the PC starts opens the black recovery menu again, with Safe Mode in it.",
                "Apertar F8 ao ligar o PC abre de novo o menu preto de recuperação, com o Modo de Segurança."),
            TechnicalTitle = new Text("Legacy boot menu (F8)", "Menu de boot clássico (F8)"),
            TechnicalDescription = new Text("Restores the classic black boot menu, so F8 reaches Safe Mode again.", "Restaura o menu de boot preto clássico, para o F8 voltar a abrir o Modo de Segurança."),
            Category = TweakCategory.System,
            RequiresRestart = true,
            OnApply = () => BootConfigHelper.Set("bootmenupolicy", "Legacy"),
            OnRevert = () => BootConfigHelper.Set("bootmenupolicy", "Standard"),
            StateProbe = BootConfigHelper.IsLegacyBootMenu,
        },
        new TweakDefinition
        {
            Id = "system.print-spooler",
            Title = new Text("Switch printing off", "Desligar a impressão"),
            Description = new Text(
                "Switches off Windows' printing service. No printer works, not even “Print to PDF”, until you switch this off.",
                "Desliga o serviço de impressão do Windows. Nenhuma impressora funciona, nem o “Imprimir em PDF”, até você desligar este ajuste."),
            TechnicalTitle = new Text("Disable Print Spooler", "Desativar Spooler de Impressão"),
            TechnicalDescription = new Text("Turns off printing entirely. Closes a service with a long history of vulnerabilities.", "Desliga a impressão por completo. Fecha um serviço com longo histórico de vulnerabilidades."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Moderate,
            OnApply = () =>
            {
                // Stops the print service first, then disables it, the same order used for SysMain
                // and DiagTrack.
                ServiceHelper.Stop("Spooler");
                // Disabled is the start value the probe below tests, so this step alone decides
                // whether the tweak reads as on.
                ServiceHelper.SetStartupType("Spooler", ServiceStartupType.Disabled);
            },
            OnRevert = () =>
            {
                // Automatic is restored before starting, as a Disabled service cannot be started.
                ServiceHelper.SetStartupType("Spooler", ServiceStartupType.Automatic);
                // Printing is brought back without needing a reboot.
                ServiceHelper.Start("Spooler");
            },
            StateProbe = () =>
            {
                // Null when the start value cannot be read, which the next line turns into an
                // unknown state.
                int? start = ServiceHelper.GetStartValue("Spooler");
                // On only for Disabled; a Manual or Automatic start value reads as off.
                return start is null ? null : start == (int)ServiceStartupType.Disabled;
            },
        },
        new TweakDefinition
        {
            Id = "system.bluetooth",
            Title = new Text("Switch Bluetooth off", "Desligar o Bluetooth"),
            Description = new Text(
                "Bluetooth headphones, controllers, mice and keyboards stop connecting. Only for those who never use it.",
                "Fone, controle, mouse e teclado por Bluetooth param de conectar. Só ligue se você nunca usa Bluetooth."),
            TechnicalTitle = new Text("Disable Bluetooth services", "Desativar serviços de Bluetooth"),
            TechnicalDescription = new Text("Stops Bluetooth entirely. Only useful if you never pair anything.", "Desliga o Bluetooth por completo. Só vale se você nunca conecta nada."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Moderate,
            OnApply = () =>
            {
                // Handles the services in the order of BluetoothServices; the same stop and
                // disable pair runs for each one.
                foreach (string service in BluetoothServices)
                {
                    // Each service is stopped before it is disabled, so it neither keeps running
                    // now nor starts later.
                    ServiceHelper.Stop(service);
                    // An exception from any service's stop or startup change ends the loop and
                    // leaves the later services in the array unchanged.
                    ServiceHelper.SetStartupType(service, ServiceStartupType.Disabled);
                }
            },
            OnRevert = () =>
            {
                // Walks the same array as apply, so every service apply disabled is changed back
                // here.
                foreach (string service in BluetoothServices)
                {
                    // Revert sets Manual for each service and makes no Start call in this loop.
                    ServiceHelper.SetStartupType(service, ServiceStartupType.Manual);
                }
            },
            StateProbe = () =>
            {
                // Only bthserv, the first array entry, is read; the other three services do not
                // affect the result.
                int? start = ServiceHelper.GetStartValue("bthserv");
                // On when bthserv's start value is Disabled, unknown when it cannot be read, and
                // off for any other startup type.
                return start is null ? null : start == (int)ServiceStartupType.Disabled;
            },
        },
        new TweakDefinition
        {
            Id = "system.hyper-v",
            Title = new Text("Switch off the base for virtual machines", "Desligar a base das máquinas virtuais"),
            Description = new Text(
                "Virtual machines, WSL2, Docker and some Android emulators stop working, and “Core isolation” goes off with it. May give games a little more.",
                "Máquinas virtuais, WSL2, Docker e alguns emuladores de Android param de funcionar, e o “Isolamento de núcleo” desliga junto. Pode render um pouco mais nos jogos."),
            TechnicalTitle = new Text("Disable Hyper-V", "Desativar Hyper-V"),
            TechnicalDescription = new Text("Removes the hypervisor layer. Frees performance for games, but breaks WSL2, Docker and virtual machines.", "Remove a camada do hipervisor. Libera desempenho para jogos, mas quebra WSL2, Docker e máquinas virtuais."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Moderate,
            RequiresRestart = true,
            OnApply = () => BootConfigHelper.Set("hypervisorlaunchtype", "off"),
            OnRevert = () => BootConfigHelper.Set("hypervisorlaunchtype", "auto"),
            StateProbe = BootConfigHelper.IsHypervisorOff,
        },
        new TweakDefinition
        {
            Id = "system.vbs",
            Title = new Text("Switch off the “Memory integrity” protection", "Desligar a proteção “Integridade da memória”"),
            Description = new Text(
                "May give a few percent more in games, but removes a Windows protection against viruses that attack the system from inside.",
                "Pode render alguns por cento a mais nos jogos, mas tira uma proteção do Windows contra vírus que atacam o sistema por dentro."),
            TechnicalTitle = new Text("Disable memory integrity (VBS)", "Desativar integridade de memória (VBS)"),
            TechnicalDescription = new Text("Virtualisation-based security costs a few percent of gaming performance — and removing it removes that protection.", "A segurança baseada em virtualização custa alguns por cento de desempenho em jogos — e removê-la remove essa proteção."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Risky,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                    "Enabled", 0, 1),
            },
        },
        new TweakDefinition
        {
            Id = "system.uac",
            Title = new Text("No more “Do you want to allow…?” question", "Sem a pergunta “Deseja permitir…?”"),
            Description = new Text(
                "Programs get to change the system without asking you. Convenient, but a virus won't ask either.",
                "Os programas mexem no sistema sem pedir permissão. É cômodo, mas um vírus também não vai pedir."),
            TechnicalTitle = new Text("Disable UAC prompts for admins", "Desativar prompts de UAC para administradores"),
            TechnicalDescription = new Text("Admin apps elevate silently. Convenient, but malware elevates silently too.", "Apps de administrador elevam sem avisar. Conveniente, mas malware também eleva sem avisar."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Risky,
            RequiresRestart = true,
            RegistryOps = new[]
            {
                new RegistryOp(PoliciesSystem, "ConsentPromptBehaviorAdmin", 0, 5),
            },
        },
        new TweakDefinition
        {
            Id = "system.dep",
            Title = new Text("Switch off a protection against memory attacks", "Desligar uma proteção contra ataques na memória"),
            Description = new Text(
                "Only useful to get a very old program to open. Makes the PC easier to break into; leave it off unless needed.",
                "Só serve pra fazer um programa muito antigo abrir. Deixa o PC mais fácil de invadir; não ligue sem precisar."),
            TechnicalTitle = new Text("Turn off Data Execution Prevention", "Desligar Prevenção de Execução de Dados"),
            TechnicalDescription = new Text("Disables a CPU-level exploit protection at boot. Only for troubleshooting very old software.", "Desliga uma proteção contra exploits no nível da CPU. Só para resolver problemas de softwares muito antigos."),
            Category = TweakCategory.System,
            Risk = TweakRisk.Risky,
            RequiresRestart = true,
            OnApply = () => BootConfigHelper.Set("nx", "AlwaysOff"),
            OnRevert = () => BootConfigHelper.Set("nx", "OptIn"),
            StateProbe = BootConfigHelper.IsDataExecutionPreventionOff,
        },
    };
}
