/*
 * Lists the removable, non-framework app packages installed for the user, keeps only those whose
 * names appear in a fixed catalog, and can uninstall one of them. Installed runs a PowerShell
 * query, parses its JSON and joins each package to its catalog entry to build the page's
 * WindowsApp rows. SizeOf totals the bytes under a row's install folder, and the caller passes
 * that figure back into Remove for the history entry. Remove checks the catalog again before
 * running any script, then confirms the outcome by querying the package a second time.
 */
using System.Text.Json;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Pre-installed apps that nobody asked for: little games, news, ads wearing apps' clothing.
///
/// The catalog is deliberately short, because the rule has to be simple enough that a careless tick
/// can't hurt: a package is only on the list when WE can tell what it is. An unknown
/// Microsoft.Windows* package is never offered, because those keep parts of Windows working.
///
/// Removal is per-user (Remove-AppxPackage without -AllUsers), which is what a person expects
/// when "uninstall" is the word they reach for.
/// </summary>
internal static class WindowsAppsService
{
    /// <summary>
    /// One catalog row: Name is matched case-insensitively against the package Name from
    /// PowerShell, and a null Caution means the row carries no warning.
    /// </summary>
    private sealed record Known(string Name, Text Title, Text About, Text? Caution = null);

    /// <summary>
    /// Builds a Text with the same string in both slots, for product names that are not translated.
    /// </summary>
    private static Text Same(string name) => new(name, name);

    /// <summary>
    /// Shared warning text, attached to the Xbox entry as its Caution.
    /// </summary>
    private static readonly Text GamePassCaution = new(
        "Needed for Game Pass and for some games bought in the Microsoft Store.",
        "Precisa dele pro Game Pass e pra alguns jogos comprados na Microsoft Store.");

    private static readonly Text CameWithWindows = new("Came preinstalled.", "Veio instalado.");

    private static readonly Text GameFromWindows = new("A game Windows installed by itself.",
                                                       "Jogo que o Windows instalou sozinho.");

    private static readonly Text StreamingFromWindows = new("Streaming app that came preinstalled.",
                                                            "App de streaming que veio instalado.");

    /// <summary>
    /// The single source of truth for both listing and removal: a package missing from here is
    /// neither shown nor removable. The two Teams rows share a title but differ in package name, so
    /// both can appear side by side.
    /// </summary>
    private static readonly Known[] Catalog =
    [
        new("Clipchamp.Clipchamp",                 Same("Clipchamp"),
            new("Microsoft's video editor.", "Editor de vídeo da Microsoft.")),
        new("Microsoft.BingNews",                  new("News", "Notícias"),
            new("Microsoft's news feed.", "Feed de notícias da Microsoft.")),
        new("Microsoft.BingWeather",               new("Weather", "Clima"),
            new("Weather forecast.", "Previsão do tempo.")),
        new("Microsoft.GetHelp",                   new("Get Help", "Obter Ajuda"),
            new("Microsoft's support chat.", "Chat de suporte da Microsoft.")),
        new("Microsoft.Getstarted",                new("Tips", "Dicas"),
            new("Tips about Windows.", "Dicas sobre o Windows.")),
        new("Microsoft.MicrosoftOfficeHub",        Same("Microsoft 365 (hub)"),
            new("Shortcut to Microsoft 365 on the web. Office itself stays.",
                "Atalho pro Microsoft 365 na web. O Office em si continua.")),
        new("Microsoft.MicrosoftSolitaireCollection", new("Solitaire", "Paciência (Solitaire)"),
            new("Card games, with ads.", "Jogos de cartas, com anúncios.")),
        new("Microsoft.People",                    new("People", "Pessoas"),
            new("Contacts app.", "App de contatos.")),
        new("Microsoft.PowerAutomateDesktop",      Same("Power Automate"),
            new("Task automation tool.", "Ferramenta de automação de tarefas.")),
        new("Microsoft.Todos",                     Same("Microsoft To Do"),
            new("To-do lists.", "Listas de tarefas.")),
        new("Microsoft.WindowsFeedbackHub",        new("Feedback Hub", "Hub de Comentários"),
            new("Sends feedback to Microsoft.", "Envia comentários pra Microsoft.")),
        new("Microsoft.WindowsMaps",               new("Maps", "Mapas"),
            new("Maps.", "Mapas.")),
        new("Microsoft.ZuneVideo",                 new("Movies & TV", "Filmes e TV"),
            new("Plays videos bought in the Store.", "Toca vídeos comprados na Loja.")),
        new("Microsoft.YourPhone",                 new("Phone Link", "Vincular ao Celular"),
            new("Shows your phone's messages and photos on the PC.",
                "Mostra as mensagens e fotos do celular no PC.")),
        new("MicrosoftTeams",                      Same("Microsoft Teams"),
            new("Microsoft Teams (personal).", "Microsoft Teams (pessoal).")),
        new("MSTeams",                             Same("Microsoft Teams"),
            new("Microsoft Teams.", "Microsoft Teams.")),
        new("Microsoft.549981C3F5F10",             Same("Cortana"),
            new("The old voice assistant.", "A assistente de voz antiga.")),
        new("Microsoft.MixedReality.Portal",       new("Mixed Reality Portal", "Portal de Realidade Misturada"),
            new("For virtual-reality headsets.", "Pra óculos de realidade virtual.")),
        new("Microsoft.Microsoft3DViewer",         new("3D Viewer", "Visualizador 3D"),
            new("Opens 3D model files.", "Abre arquivos de modelos 3D.")),
        new("Microsoft.SkypeApp",                  Same("Skype"),
            new("Skype.", "Skype.")),
        new("Microsoft.OutlookForWindows",         new("Outlook (new)", "Outlook (novo)"),
            new("The new Outlook mail app.", "O novo app de e-mail Outlook.")),
        new("microsoft.windowscommunicationsapps", new("Mail and Calendar", "Email e Calendário"),
            new("The old Mail and Calendar apps.", "Os apps antigos de Email e Calendário.")),
        new("Microsoft.Windows.DevHome",           Same("Dev Home"),
            new("Dashboard for programmers.", "Painel pra programadores.")),
        new("MicrosoftCorporationII.QuickAssist",  new("Quick Assist", "Assistência Rápida"),
            new("Lets someone help you remotely.", "Deixa alguém te ajudar à distância.")),
        new("Microsoft.Copilot",                   Same("Copilot"),
            new("Microsoft's AI assistant.", "A assistente de IA da Microsoft.")),
        new("Microsoft.Office.OneNote",            Same("OneNote"),
            new("Notebook app.", "App de anotações.")),
        new("Microsoft.MicrosoftStickyNotes",      new("Sticky Notes", "Notas Autoadesivas"),
            new("Sticky notes on the desktop.", "Notas adesivas na área de trabalho.")),
        new("Microsoft.WindowsSoundRecorder",      new("Sound Recorder", "Gravador de Som"),
            new("Voice recorder.", "Gravador de voz.")),
        new("Microsoft.BingSearch",                new("Bing Search", "Pesquisa do Bing"),
            new("Web results inside the Start menu search.",
                "Resultados da web dentro da busca do menu Iniciar.")),
        new("MicrosoftCorporationII.MicrosoftFamily", Same("Microsoft Family"),
            new("Parental controls.", "Controle dos pais.")),
        new("Microsoft.GamingApp",                 Same("Xbox"),
            new("The Xbox app.", "O app do Xbox."),
            GamePassCaution),
        new("Microsoft.XboxGamingOverlay",         Same("Xbox Game Bar"),
            new("The Win+G bar: recording, FPS counter, widgets.",
                "A barra do Win+G: gravação, contador de FPS, widgets."),
            new("Without it Win+G and Windows' own game recording stop working.",
                "Sem ela, o Win+G e a gravação de jogo do Windows param de funcionar.")),
        new("king.com.CandyCrushSaga",             Same("Candy Crush Saga"),  GameFromWindows),
        new("king.com.CandyCrushSodaSaga",         Same("Candy Crush Soda Saga"), GameFromWindows),
        new("Disney.37853FC22B2CE",                Same("Disney+"),           StreamingFromWindows),
        new("AmazonVideo.PrimeVideo",              Same("Prime Video"),       StreamingFromWindows),
        new("BytedancePte.Ltd.TikTok",             Same("TikTok"),            CameWithWindows),
        new("Facebook.Facebook",                   Same("Facebook"),          CameWithWindows),
        new("Facebook.InstagramBeta",              Same("Instagram"),         CameWithWindows),
        new("Microsoft.LinkedIn",                  Same("LinkedIn"),          CameWithWindows),
    ];

    /// <summary>The apps installed that we recognise, with everything the page needs.</summary>
    internal static IReadOnlyList<WindowsApp> Installed()
    {
        // The filter drops framework, non-removable and system-signed packages before they reach
        // the catalog join. Trim makes output that is only whitespace count as empty on the next
        // check.
        string json = CommandRunner.PowerShellQuery(
            "$ProgressPreference='SilentlyContinue';" +
            "Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } | " +
            "Select-Object Name, PackageFullName, InstallLocation | ConvertTo-Json -Compress", 45000).Trim();
        var found = new List<WindowsApp>();
        // Empty output, whether from no packages or a failed query, gives an empty list rather
        // than a parse error.
        if (json.Length == 0) { return found; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // ConvertTo-Json writes a bare object instead of an array when exactly one package
            // matches, so a lone object is wrapped in a one-item sequence to keep a single loop.
            IEnumerable<JsonElement> packages = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray()
                : new[] { doc.RootElement };
            foreach (JsonElement pkg in packages)
            {
                string name = pkg.GetProperty("Name").GetString() ?? string.Empty;
                // The ordinal case-insensitive match lets a package reported as
                // "Microsoft.WindowsCommunicationsApps" still find the all-lowercase catalog row.
                Known? known = Catalog.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
                if (known is null) { continue; }      // unknown package: not ours to offer
                string full = pkg.GetProperty("PackageFullName").GetString() ?? string.Empty;
                // InstallLocation may be absent or JSON null; either way folder is null, and
                // SizeOf later reports 0 for such a row.
                string? folder = pkg.TryGetProperty("InstallLocation", out JsonElement loc) ? loc.GetString() : null;
                // When two packages share a Name, only the first one reported is kept, so the page
                // shows one row per catalog name.
                if (found.Any(a => string.Equals(a.PackageName, name, StringComparison.OrdinalIgnoreCase))) { continue; }
                found.Add(new WindowsApp(name, full, known.Title.Value, known.About, folder, known.Caution));
            }
        }
        catch (Exception ex) { Logger.Error("WindowsAppsService.Installed", ex); }
        // Runs even after the catch below, so a parse failure partway through still returns the
        // rows gathered so far, sorted. Current-culture case-insensitive order puts "maps" and
        // "Maps" next to each other.
        return found.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Size of the app's folder. 0 when the folder is gone or off limits.</summary>
    internal static long SizeOf(WindowsApp app)
    {
        string? folder = app.InstallFolder;
        // A null, empty or missing folder returns 0 at once without touching the file system.
        if (folder is null || folder.Length == 0 || !Directory.Exists(folder)) { return 0; }
        long total = 0;
        try
        {
            // AttributesToSkip = 0 overrides the default, which skips hidden and system files, so
            // those are counted too. IgnoreInaccessible skips folders that deny access instead of
            // aborting the walk.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                                AttributesToSkip = 0 };
            foreach (string file in Directory.EnumerateFiles(folder, "*", opts))
            {
                // Each file is measured on its own, so one unreadable file costs only its own
                // bytes, not the total.
                try { total += new FileInfo(file).Length; }
                catch { /* a file that vanished or is locked — skip it */ }
            }
        }
        catch (Exception ex) { Logger.Warn($"WindowsAppsService.SizeOf({app.PackageName}): {ex.Message}"); }
        return total;
    }

    internal static bool Remove(WindowsApp app, long sizeBytes)
    {
        // Any name that is not in the catalog, compared the same way as in Installed, returns
        // false before a script is built or run.
        if (!Catalog.Any(k => string.Equals(k.Name, app.PackageName, StringComparison.OrdinalIgnoreCase))) { return false; }
        // Only catalog names get this far, so the name quoted into the script holds no quotes of its own.
        string result = CommandRunner.PowerShellScript(
            "$ProgressPreference='SilentlyContinue';" +
            $"Get-AppxPackage -Name '{app.PackageName}' | Remove-AppxPackage -ErrorAction SilentlyContinue;" +
            $"if (Get-AppxPackage -Name '{app.PackageName}') {{ 'still' }} else {{ 'gone' }}", 120000);
        // Success is read from the script's own follow-up check, not from Remove-AppxPackage,
        // whose errors are silenced. Output of "still", empty output or anything else without
        // "gone" counts as not removed.
        bool removed = result.Contains("gone", StringComparison.OrdinalIgnoreCase);
        Logger.Info($"Remove Windows app {app.PackageName}: {(removed ? "removed" : "still there")}");
        if (removed)
        {
            // A size of 0 or less leaves out the parenthesis, so the entry reads just "Removed
            // Windows app: Maps". A positive size is formatted by SystemInfo.FormatBytes and
            // appended.
            string size = sizeBytes > 0 ? $" ({SystemInfo.FormatBytes(sizeBytes)})" : string.Empty;
            // A history entry is written only after a confirmed removal; a failed attempt is only
            // logged above.
            HistoryService.Record("winapp",
                new($"Removed Windows app: {app.DisplayName}{size}", $"App do Windows removido: {app.DisplayName}{size}"),
                new("It can be installed again from the Microsoft Store.", "Dá pra instalar de novo pela Microsoft Store."));
        }
        // Callers get the same verdict that was logged, so the page and the log agree on the
        // outcome.
        return removed;
    }
}
