namespace AldaLor.Services;

/// <summary>
/// A program the user can install, update or uninstall through winget — the package manager built
/// into Windows 10/11, which makes this a first-party Microsoft service instead of something the app
/// scrapes and insists on. That is the point of the Apps section: the user gets the same action they
/// would from winget or the Microsoft Store, with us doing the one step of remembering the package name.
/// </summary>
/// <param name="Name">Display name — a brand name, identical in both languages.</param>
internal sealed record AppEntry(
    string Name,
    Text Description,
    string WingetId,
    string Homepage,
    AppCategory Category,
    /// <summary>
    /// Name of the embedded resource holding our own copy of the program, for an app that isn't
    /// installed through winget. Null for everything else.
    /// </summary>
    string? BundledExeResource = null,
    /// <summary>Brand colour in hex (#RRGGBB).</summary>
    string? Brand = null,
    /// <summary>Segoe MDL2 Assets codepoint (e.g. "&#xE8BD;") — a recognizable logo-ish mark, not a stock icon.</summary>
    string? Glyph = null,
    /// <summary>Substring matched (case-insensitively) against the names Windows has installed, to spot
    /// an app that was installed some other way than winget. Null means "use the app's own name".</summary>
    string? InstallMatch = null);

/// <summary>
/// Fixed list of installable programs; the order here is the order they appear in.
/// </summary>
internal static class AppCatalog
{
    /// <summary>
    /// Lazily filters All; keeps the list's order and gives an empty sequence for a category with
    /// no entries.
    /// </summary>
    internal static IEnumerable<AppEntry> ForCategory(AppCategory category) => All.Where(a => a.Category == category);

    /// <summary>
    /// WingetId is the exact package id passed to winget; a mistyped id means the install fails.
    /// </summary>
    internal static IReadOnlyList<AppEntry> All { get; } = new[]
    {
        new AppEntry("Discord", new Text("Voice, video and text chat.", "Chat de voz, vídeo e texto."), "Discord.Discord", "https://discord.com/download", AppCategory.Communication, Brand: "#5865F2", Glyph: "\uE8BD"),
        new AppEntry("Brave", new Text("Privacy browser with built-in ad blocking.", "Navegador com bloqueio de anúncios embutido."), "Brave.Brave", "https://brave.com/download", AppCategory.Browsers, Brand: "#FB542B", Glyph: "\uE774"),
        new AppEntry("Parsec", new Text("Low-latency remote desktop and game streaming.", "Acesso remoto e streaming de jogos com baixa latência."), "Parsec.Parsec", "https://parsec.app/downloads", AppCategory.Utilities, Brand: "#0F84FF", Glyph: "\uE8AF"),
        new AppEntry("Google Chrome", new Text("Google's web browser.", "Navegador da Google."), "Google.Chrome", "https://www.google.com/chrome", AppCategory.Browsers, Brand: "#4285F4", Glyph: "\uE774"),
        new AppEntry("Mozilla Firefox", new Text("Open-source web browser.", "Navegador de código aberto."), "Mozilla.Firefox", "https://www.mozilla.org/firefox", AppCategory.Browsers, Brand: "#FF7139", Glyph: "\uE774", InstallMatch: "Firefox"),
        new AppEntry("Steam", new Text("Valve's game store and launcher.", "Loja e launcher de jogos da Valve."), "Valve.Steam", "https://store.steampowered.com/about", AppCategory.Gaming, Brand: "#66C0F4", Glyph: "\uE7FC"),
        new AppEntry("Spotify", new Text("Music streaming.", "Streaming de música."), "Spotify.Spotify", "https://www.spotify.com/download", AppCategory.Media, Brand: "#1DB954", Glyph: "\uE8D6"),
        new AppEntry("VLC", new Text("Plays almost any video or audio file.", "Reproduz quase qualquer vídeo ou áudio."), "VideoLAN.VLC", "https://www.videolan.org/vlc", AppCategory.Media, Brand: "#FF8800", Glyph: "\uE714", InstallMatch: "VLC"),
        new AppEntry("OBS Studio", new Text("Screen recording and live streaming.", "Gravação de tela e transmissão ao vivo."), "OBSProject.OBSStudio", "https://obsproject.com/download", AppCategory.Media, Brand: "#7A8290", Glyph: "\uE7C8"),
        new AppEntry("7-Zip", new Text("File archiver for zip, 7z, rar and more.", "Compactador para zip, 7z, rar e mais."), "7zip.7zip", "https://www.7-zip.org", AppCategory.Utilities, Brand: "#3A6EA5", Glyph: "\uE8B7"),
        new AppEntry("Notepad++", new Text("Lightweight code and text editor.", "Editor de texto e código leve."), "Notepad++.Notepad++", "https://notepad-plus-plus.org", AppCategory.Utilities, Brand: "#90C53F", Glyph: "\uE70F"),
        new AppEntry("qBittorrent", new Text("Open-source torrent client.", "Cliente de torrent de código aberto."), "qBittorrent.qBittorrent", "https://www.qbittorrent.org", AppCategory.Utilities, Brand: "#2F67BA", Glyph: "\uE896"),
        new AppEntry("Mullvad VPN", new Text("Privacy VPN — flat rate, no account needed.", "VPN de privacidade — preço fixo, sem conta."), "MullvadVPN.MullvadVPN", "https://mullvad.net/download", AppCategory.Utilities, Brand: "#FFD524", Glyph: "\uE72E"),
        new AppEntry("League of Legends", new Text("Riot's MOBA — Brazil server.", "MOBA da Riot — servidor Brasil."), "RiotGames.LeagueOfLegends.BR", "https://www.leagueoflegends.com", AppCategory.Gaming, Brand: "#C89B3C", Glyph: "\uE7FC", InstallMatch: "League of Legends"),
        new AppEntry("Logitech G HUB", new Text("Configure Logitech G mice, keyboards and headsets.", "Configura mouses, teclados e headsets Logitech G."), "Logitech.GHUB", "https://www.logitechg.com/ghub", AppCategory.Utilities, Brand: "#00B8FC", Glyph: "\uE962"),
        new AppEntry("Ascend Companion", new Text("VALORANT match tracker (your copy).", "Rastreia partidas do VALORANT (sua cópia)."), "", "https://www.companion-app.example/download", AppCategory.Gaming, BundledExeResource: "AldaLor.Bundled.AscendCompanion.exe", Brand: "#FF4655", Glyph: "\uE7FC", InstallMatch: "Ascend"),
    };
}
