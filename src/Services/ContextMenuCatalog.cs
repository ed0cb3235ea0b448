/*
 * Adds and removes Explorer right-click entries under HKEY_CURRENT_USER\Software\Classes. Each
 * entry turns its target list into one shell key path per target. Install writes the caption, an
 * optional shield and a command subkey under every path, and Uninstall deletes those trees; both
 * then log the change and record it in the History through Note. IsInstalled counts an entry as
 * present only when every path has its command subkey. ContextMenuCatalog holds the fixed list of
 * entries the screen offers.
 */
using Microsoft.Win32;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// One entry the app can put into Explorer's right-click menu. It lives under the user's own
/// Software\Classes, so no administrator is needed, and each key is the app's own (AldaLor.*).
/// </summary>
internal sealed class ContextMenuEntry(string id, Text title, Text description, string command, string[] targets, bool elevated = false)
{
    /// <summary>
    /// Paths are relative to HKEY_CURRENT_USER; for example, target "Directory" with id "cmd-here"
    /// gives Software\Classes\Directory\shell\AldaLor.cmd-here.
    /// </summary>
    private const string Classes = @"Software\Classes\";

    internal string Id { get; } = id;
    internal Text Title { get; } = title;
    internal Text Description { get; } = description;

    /// <summary>The shell keys it is written under: a file type, folders or the folder background.</summary>
    private string[] Keys => targets.Select(target => Classes + target + @"\shell\AldaLor." + Id).ToArray();

    /// <summary>
    /// An entry whose key is missing under any one of its targets reads as not installed, and
    /// Install then rewrites all of them.
    /// </summary>
    internal bool IsInstalled => Keys.All(key =>
    {
        using var commandKey = Registry.CurrentUser.OpenSubKey(key + @"\command");
        return commandKey is not null;
    });

    internal void Install()
    {
        foreach (var path in Keys)
        {
            // CreateSubKey opens the key when it already exists, so installing twice overwrites
            // the values instead of failing.
            using var key = Registry.CurrentUser.CreateSubKey(path, true);
            // The empty value name sets the key's default value, which is the caption Explorer
            // shows; the title is read at install time.
            key.SetValue("", Title.Value);
            // The shield tells the person that the entry asks for administrator rights.
            if (elevated) key.SetValue("HasLUAShield", "");
            // The default value of the command subkey is the command line Explorer runs, and
            // IsInstalled checks for this subkey.
            using var run = key.CreateSubKey("command", true);
            run.SetValue("", command);
        }
        Note(true);
    }

    internal void Uninstall()
    {
        // Passing false means a key that was never written, or was only partly written, is skipped
        // instead of throwing.
        foreach (var path in Keys)
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        Note(false);
    }

    /// <summary>
    /// The "previous" field records the state before the change: "off" when an entry is added and
    /// "on" when it is removed.
    /// </summary>
    private void Note(bool added)
    {
        Logger.Info($"Context menu entry {(added ? "added" : "removed")}: {Id}");
        HistoryService.Record("contextMenu",
            new Text((added ? "Added to the right-click menu" : "Taken out of the right-click menu") + ": " + Title.En,
                     (added ? "Entrou no menu do botão direito" : "Saiu do menu do botão direito") + ": " + Title.Pt),
            Description,
            new Dictionary<string, string> { ["entry"] = Id, ["previous"] = added ? "off" : "on" });
    }
}

/// <summary>Every entry the Right-click menu screen offers.</summary>
internal static class ContextMenuCatalog
{
    /// <summary>
    /// Explorer fills in %V with the folder clicked, including its background, and %1 with the
    /// selected item.
    /// </summary>
    internal static IReadOnlyList<ContextMenuEntry> All { get; } =
    [
        new("cmd-here",
            new Text("Open command window here", "Abrir janela de comandos aqui"),
            new Text("Opens the command window already inside the folder you right-clicked.",
                     "Abre a janela de comandos já dentro da pasta em que você clicou."),
            "cmd.exe /s /k pushd \"%V\"",
            [@"Directory", @"Directory\Background"]),
        new("take-ownership",
            new Text("Take ownership", "Virar dono"),
            new Text("Makes you the owner of a file or folder Windows won't let you change or delete. Asks for administrator rights.",
                     "Deixa você dono de um arquivo ou pasta que o Windows não deixa mudar nem apagar. Pede permissão de administrador."),
            "powershell.exe -WindowStyle Hidden -Command \"Start-Process cmd.exe -Verb RunAs -ArgumentList '/c takeown /f \\\"%1\\\" /r /d y && icacls \\\"%1\\\" /grant *S-1-3-4:F /t /c'\"",
            [@"*", @"Directory"], elevated: true),
        new("file-hash",
            new Text("Check the file's fingerprint (SHA-256)", "Conferir a impressão digital do arquivo (SHA-256)"),
            new Text("Shows the file's SHA-256 code, to compare with the one the download page gives and know it arrived whole.",
                     "Mostra o código SHA-256 do arquivo, pra comparar com o que a página do download mostra e saber se chegou inteiro."),
            "powershell.exe -NoExit -Command \"Get-FileHash -Algorithm SHA256 -LiteralPath \\\"%1\\\" | Format-List\"",
            [@"*"]),
    ];
}
