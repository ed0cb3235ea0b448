using System;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace AldaLor.Services;

/// <summary>
/// One pokémon of the mascot gallery — and one theme for the app.
///
/// A pack isn't a skin bolted on top: its colors travel into
/// <see cref="Theme.Apply"/> and paint the WHOLE interface (titles, badges,
/// bars, shadows, focus marks). The mascot is the identity, the layout is
/// just another dress. To create a new one: add a PNG to `assets/mascot/`
/// <b>and</b> its pack to <see cref="ThemeCatalog.All"/> — the app
/// re-detects the assets on its own, with no configuration or build list.
/// </summary>
internal sealed record ThemePack(
    string Id,
    Text Name, Text Tagline,
    string Mascot,                       // block name — the sprite's art
    ThemeUnlock Unlock,
    Palette Colors,
    string? KeyHash = null,              // SHA256 of the unlock code
    MascotTint? Tint = null,             // hue filter over the block
    bool Sparkles = false,               // marks over the block
    EyeSpot? Eyes = null,                // eye highlights
    RectangleF? Head = null,             // crop of the head in the sheet
    AmbientStyle Ambient = AmbientStyle.Shadows,
    int Level = 0,
    IReadOnlyList<ThemeSkin>? Skins = null)
{
    /// <summary>
    /// Filled on first read of Look and reused afterwards, so the MascotLook is built only once per
    /// pack.
    /// </summary>
    private MascotLook? _look;
    /// <summary>
    /// Nullable so that a false result is cached as well; a plain bool could not tell "not checked
    /// yet" apart from "no art".
    /// </summary>
    private bool? _hasArt;
    /// <summary>
    /// Filled on the first read and reused afterwards. Skins whose PNG is missing are never listed,
    /// and each skin's HasArt is checked only once.
    /// </summary>
    private IReadOnlyList<ThemeSkin>? _skinsWithArt;

    /// <summary>The identity of this pokémon's sprite — resource, head and FX.</summary>
    internal MascotLook Look => _look ??= new MascotLook(
        Id, Mascot, Mascot, Eyes, Head, Tint, Sparkles);

    /// <summary>Resource in the assembly: the sprite's exact name (with case).</summary>
    internal string Resource => Look.Resource;

    /// <summary>True when the sprite actually ships with the app.</summary>
    internal bool HasArt =>
        _hasArt ??= typeof(ThemePack).Assembly.GetManifestResourceInfo(Resource) is not null;

    /// <summary>The skins whose PNG was embedded — the only ones that exist.</summary>
    internal IReadOnlyList<ThemeSkin> SkinsWithArt =>
        _skinsWithArt ??= (Skins ?? Array.Empty<ThemeSkin>()).Where(s => s.HasArt).ToList();
}

/// <summary>
/// Pack catalog. Each entry inherits the identity of an EXISTING game ID
/// (same name, same colors, same mascot): activating a code-pack arrives
/// already carrying the "managed by pack" theme mark and protects the
/// pack's sprite for the updater, without any extra mechanism.
///
/// New pack: add an entry with the id of an rpg2.0 pokémon. To change a
/// color here, change it in the game too (or remove the pack) — that's
/// what keeps them identical.
/// </summary>
internal static class ThemeCatalog
{
    /// <summary>Instructor pack: SHA256 of the admin code.</summary>
    internal const string MasterKeyHash =
        "B624DD72E4D9D7B9940E27B93673E6A11ADE47E31A3A47D652B87F9BB299ABAA";

    /// <summary>Medals pack: SHA256 of the 15-medal code (rpg2.0 code -l15).</summary>
    internal const string MedalsKeyHash =
        "7245229D61D1C1E94C139DB4C73F5049EAD1A84C6B48AFF1780DFAF93764C111";

    /// <summary>Hidden pack: SHA256 of the 25-medal code (rpg2.0 code -l25).</summary>
    internal const string EverythingKeyHash =
        "FCFEDE7B3338909EF4A85C0AA49124A7B1812B27EBE759B659DFF29A276754D3";

    /// <summary>What the level-progression packs cost: 5 player levels.</summary>
    internal const int SkinLevel = 5;

    /// <summary>
    /// Splits a 0xRRGGBB literal into channels, with alpha left opaque. For example, 0xE3262E gives
    /// R=227, G=38 and B=46. Bits above the low 24 are masked off and ignored.
    /// </summary>
    private static Color Rgb(int value) => Color.FromArgb(
        (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);

    /// <summary>A cell/crop of the sheet as fraction of the image (see <see cref="MascotLook"/>).</summary>
    private static RectangleF Cells(int x, int y, int width, int height, int spriteWidth, int spriteHeight)
        => new((float)x / spriteWidth, (float)y / spriteHeight,
               (float)width / spriteWidth, (float)height / spriteHeight);

    /// <summary>
    /// First throws when no entry has the id "shiny". Renaming or removing that pack breaks this
    /// accessor at runtime, not at build time.
    /// </summary>
    internal static ThemePack Shiny => All.First(t => t.Id == "shiny");

    /// <summary>
    /// A null, unknown or differently cased id falls back to Default, so callers always get a
    /// usable pack. Ids are compared exactly, and the first match wins, so every id in All must be
    /// unique.
    /// </summary>
    internal static ThemePack ById(string? id)
        => All.FirstOrDefault(t => t.Id == id) ?? Default;

    /// <summary>Every skin paired with its pack — the Skins tab's model.</summary>
    internal static IEnumerable<(ThemePack Pack, ThemeSkin Skin)> AllSkins
        => All.SelectMany(pack => pack.SkinsWithArt.Select(skin => (pack, skin)));

    /// <summary>
    /// Static property initializers run in text order. This one must stay above All, which reads
    /// Default while it is being built; if it moved below, the list would hold null in its first
    /// slot.
    /// </summary>
    internal static ThemePack Default { get; } = new(
        "sombra",
        new("Shadow", "Sombra"),
        new("Marshadow in the dark — the way the app was born.",
            "O Marshadow no escuro — como o app nasceu."),
        Mascot: "Marshadow",
        Unlock: ThemeUnlock.Free,
        Colors: new Palette(
            Rgb(0x080809), Rgb(0x0D0D0F), Rgb(0x141416), Rgb(0x1A1A1D), Rgb(0x222226), Rgb(0x2A2A2F),
            Rgb(0xEEEEF0), Rgb(0x96969D), Rgb(0x68686F), Rgb(0xE3262E)));

    /// <summary>
    /// The first entry is Default itself, so ById and the fallback both return the same instance.
    /// Pixel coordinates passed to Cells are in the sprite's own size, so Cells(0, 22, 32, 32, 76,
    /// 80) becomes (0, 0.275, ≈0.421, 0.4) of the image. Those fractions only stay correct while
    /// the embedded PNG keeps that exact width and height. A skin that lists its own sheet size
    /// (for example 96×87 for Charizard X against 76×80 for the pack) needs its own Eyes and Head
    /// cells, because fractions from one sheet land elsewhere on another.
    /// </summary>
    internal static IReadOnlyList<ThemePack> All { get; } =
    [
        Default,
        // ── rpg2.0 code-packs (same colors/mascot as the game) ────────────
        new(
            "espectro",
            new("Spectre", "Espectro"),
            new("Violet shadow — the same ghost, another light.",
                "Sombra violeta — o mesmo fantasma, outra luz."),
            Mascot: "Marshadow",
            Unlock: ThemeUnlock.Key,
            Colors: new Palette(
                Rgb(0x08060D), Rgb(0x0E0A16), Rgb(0x17111F), Rgb(0x1E1729), Rgb(0x271E35), Rgb(0x35294A),
                Rgb(0xEFE9F7), Rgb(0x9E93B2), Rgb(0x6E6580), Rgb(0xA855F7)),
            KeyHash: "FF0B203F7EC48D0EFE5F099FAA1234D7B50AE2CE48701F354D00117872956AC6",
            Tint: new MascotTint(Rgb(0x241537), Rgb(0x7C44C0), Rgb(0xE0C6FF))),     // as rpg2.0 espectro
        new(
            "vanguarda",
            new("Vanguard", "Vanguarda"),
            new("Deep blue and cold light.", "Azul profundo e luz fria."),
            Mascot: "Marshadow",
            Unlock: ThemeUnlock.Key,
            Colors: new Palette(
                Rgb(0x050A0F), Rgb(0x081119), Rgb(0x0F1A24), Rgb(0x14222E), Rgb(0x1B2D3C), Rgb(0x24394B),
                Rgb(0xE6F1F8), Rgb(0x8FA6B8), Rgb(0x63788A), Rgb(0x22B8F5)),
            KeyHash: "51D80288C2CA498FBFB0057E10BE1E914D83CE8E322DB808B173438BAB2FF011",
            Tint: new MascotTint(Rgb(0x0B2236), Rgb(0x2E7FB5), Rgb(0xC9ECFF))),     // as rpg2.0 vanguarda
        // ── Gallery: pokémon with their own mascot ─────────────────────────
        // Adding a pokémon = drop its portrait PNG in `assets/mascot/` (named
        // after the pokémon, e.g. `Charizard.png`, and EMBEDDED in the build),
        // plus this entry.
        new(
            "charizard",
            new("Charizard", "Charizard"),
            new("Fire on its tail — and a PC that flies.",
                "Fogo na cauda — e o PC voando."),
            Mascot: "Charizard",
            Unlock: ThemeUnlock.Key,
            Colors: new Palette(
                Rgb(0x0C0806), Rgb(0x130D09), Rgb(0x1D140E), Rgb(0x251A12), Rgb(0x302218), Rgb(0x422F21),
                Rgb(0xF9EEE6), Rgb(0xB39E8E), Rgb(0x7D6A5C), Rgb(0xFF7A1A)),
            KeyHash: "D06671645591A80DE2CD4FF40A1E6A68DB620468FD1E24F7C71CC830D0206AAA",
            Eyes: new EyeSpot(Cells(11, 38, 3, 3, 76, 80), [Rgb(0xF4ECE6)], PaletteMix: 50,
                              Unlit: Rgb(0xEF842B)),
            Head: Cells(0, 22, 32, 32, 76, 80),
            Ambient: AmbientStyle.Embers,
            Skins: [new ThemeSkin(
                "charizard-x", new("Mega Charizard X", "Mega Charizard X"), Art: "CharizardX",
                Sprite: "Mega Charizard X",
                Level: 5,                             // reaching player level 5 unlocks it
                Colors: new Palette(
                    Rgb(0x07090D), Rgb(0x0B0E14), Rgb(0x12161F), Rgb(0x181D28), Rgb(0x1F2633), Rgb(0x2A3344),
                    Rgb(0xEAF2FA), Rgb(0x95A3B5), Rgb(0x667487), Rgb(0x3AA0FF)),
                Eyes: new EyeSpot(Cells(8, 24, 3, 3, 96, 87), [Rgb(0xC6574C)], PaletteMix: 50,
                                  Unlit: Rgb(0x5F605F)),
                Head: Cells(0, 10, 25, 25, 96, 87),
                Sparkles: false,
                // Aura instead of embers (overrides the pack's).
                Ambient: AmbientStyle.Aura)]),
        new(
            "mewtwo",
            new("Mewtwo", "Mewtwo"),
            new("Psychic power in charge of your PC.",
                "Poder psíquico no comando do seu PC."),
            Mascot: "Mewtwo",
            Unlock: ThemeUnlock.Key,
            Colors: new Palette(
                Rgb(0x0A080D), Rgb(0x110E16), Rgb(0x1A1621), Rgb(0x221D2B), Rgb(0x2C2537), Rgb(0x3B3249),
                Rgb(0xF3EEF9), Rgb(0xA69DB6), Rgb(0x756D85), Rgb(0xD08BFF)),
            KeyHash: "B0A4A4E54E00A897F5416D2B4008AE714BE19D88FCB8BB38D9CBFCB54F9E4EBF",
            // (30,14) 4×3 of the head is the light of the eyes.
            Eyes: new EyeSpot(Cells(30, 14, 4, 3, 70, 67), [Rgb(0xFFFFFD), Rgb(0x9240BF)],
                              PaletteMix: 50, Unlit: Rgb(0xDED5E7)),
            Head: Cells(20, 0, 24, 24, 70, 67),
            Ambient: AmbientStyle.Psychic,
            // Shiny version, with its own art.
            Skins: [new ThemeSkin(
                "mewtwo-shiny", new("Shiny Mewtwo", "Mewtwo Shiny"), Art: "MewtwoShiny",
                Sprite: "Mewtwo",
                Level: 5,
                Colors: new Palette(
                    Rgb(0x080B08), Rgb(0x0C110C), Rgb(0x131A13), Rgb(0x192219), Rgb(0x202C20), Rgb(0x2C3B2C),
                    Rgb(0xEEF6EE), Rgb(0x9DAF9D), Rgb(0x6D7F6D), Rgb(0x5BD64A)),
                Eyes: new EyeSpot(Cells(30, 14, 4, 3, 70, 67), [Rgb(0xFFFFFD), Rgb(0x55C943)],
                                  PaletteMix: 50, Unlit: Rgb(0xDEE0DC)),
                Head: Cells(20, 0, 24, 24, 70, 67),
                Sparkles: true)]),
        new(
            "rayquaza",
            new("Rayquaza", "Rayquaza"),
            new("The sky dragon, above everything.", "O dragão do céu, acima de tudo."),
            Mascot: "Rayquaza",
            Unlock: ThemeUnlock.Key,
            Colors: new Palette(
                Rgb(0x050B09), Rgb(0x08120F), Rgb(0x0E1B17), Rgb(0x13231E), Rgb(0x1A2E27), Rgb(0x243E35),
                Rgb(0xE7F6F0), Rgb(0x8FAFA4), Rgb(0x627E74), Rgb(0x1FD19A)),
            KeyHash: "CD6D148DA819940DD3EA802951FB181B84742C8256CF9A168158BD80358D88A4",
            // (12,29) 3×2, the whole eye of the mascot (sclera+iris merged).
            Eyes: new EyeSpot(Cells(12, 29, 3, 2, 91, 85), [Rgb(0xFCE100), Rgb(0xD8A300)],
                              PaletteMix: 60, Unlit: Rgb(0x00BC86)),
            Head: Cells(0, 14, 34, 34, 91, 85),
            Ambient: AmbientStyle.Wind,
            // Shiny version: black and gold.
            Skins: [new ThemeSkin(
                "rayquaza-shiny", new("Shiny Rayquaza", "Rayquaza Shiny"), Art: "RayquazaShiny",
                Sprite: "Rayquaza",
                Level: 5,
                Colors: new Palette(
                    Rgb(0x080806), Rgb(0x0D0D0A), Rgb(0x151510), Rgb(0x1C1C16), Rgb(0x25251D), Rgb(0x343428),
                    Rgb(0xF5F3E6), Rgb(0xAAA78F), Rgb(0x7A7763), Rgb(0xF2CF3A)),
                Eyes: new EyeSpot(Cells(39, 15, 3, 2, 78, 80), [Rgb(0xFDF957)],
                                  PaletteMix: 60, Unlit: Rgb(0x797978)),
                Head: Cells(28, 4, 24, 24, 78, 80),
                Sparkles: true)]),
        new(
            "lucario",
            new("Mega Lucario", "Mega Lucario"),
            new("Aura at its peak — Mega Evolution.", "Aura no máximo — Mega Evolução."),
            Mascot: "Lucario",
            Unlock: ThemeUnlock.Key,
            // The aura's blue carries the accent.
            Colors: new Palette(
                Rgb(0x06070D), Rgb(0x0A0C15), Rgb(0x111420), Rgb(0x171B29), Rgb(0x1F2434), Rgb(0x2A3146),
                Rgb(0xEBEFFA), Rgb(0x97A0B9), Rgb(0x687089), Rgb(0x4F7DFF)),
            KeyHash: "426A4EBB8FD29C036A360ACB8ABB4FC55C0E503677A496E2A2016FFE6ADE1189",
            // (21,17) 1×1 of the head is the iris light.
            Eyes: new EyeSpot(Cells(21, 17, 1, 1, 60, 76), [Rgb(0xE8632A)], PaletteMix: 40,
                              Unlit: Rgb(0x44413E)),
            Head: Cells(9, 1, 26, 26, 60, 76),
            Ambient: AmbientStyle.Aura),
        // ── Level packs, no key ────────────────────────────────────────────
        new(
            "neon",
            new("Neon", "Neon"),
            new("Marshadow under the city lights.", "O Marshadow nas luzes da cidade."),
            Mascot: "Marshadow",
            Unlock: ThemeUnlock.Level,
            Colors: new Palette(
                Rgb(0x0B060B), Rgb(0x120A12), Rgb(0x1B101B), Rgb(0x231523), Rgb(0x2D1B2D), Rgb(0x3E263E),
                Rgb(0xF8ECF6), Rgb(0xB096AC), Rgb(0x7E6679), Rgb(0xFF4FD8)),
            Tint: new MascotTint(Rgb(0x2A0B2C), Rgb(0xB02CA0), Rgb(0xFFC8F5)),     // neon violet
            Level: SkinLevel),
        new(
            "glacial",
            new("Glacial", "Glacial"),
            new("A shadow frozen solid.", "Uma sombra congelada."),
            Mascot: "Marshadow",
            Unlock: ThemeUnlock.Level,
            Colors: new Palette(
                Rgb(0x060A0E), Rgb(0x0A1016), Rgb(0x111A22), Rgb(0x16212B), Rgb(0x1D2A36), Rgb(0x283949),
                Rgb(0xEAF5FC), Rgb(0x93A9B8), Rgb(0x657B8A), Rgb(0x7FDBFF)),
            Tint: new MascotTint(Rgb(0x16283A), Rgb(0x6FA6CC), Rgb(0xF2FBFF)),     // icy cyan
            Ambient: AmbientStyle.Snow,
            Level: 10),
        // ── Secret and medal packs ─────────────────────────────────────────
        new(
            "giratina",
            new("Giratina", "Giratina"),
            new("Straight out of the Distortion World.", "Direto do Mundo Distorcido."),
            Mascot: "Giratina",
            Unlock: ThemeUnlock.Secret,
            Colors: new Palette(
                Rgb(0x0A060D), Rgb(0x110A16), Rgb(0x1A1120), Rgb(0x22172A), Rgb(0x2C1E36), Rgb(0x3C2A49),
                Rgb(0xF3ECF7), Rgb(0xA597B0), Rgb(0x766A82), Rgb(0xFF4D6D)),
            KeyHash: "B5A6280644BDDBFD706990AC66BCBCD949A0FA616B84C3FEE2F5113F533EDE73",
            // (39,15)+(40,15): the light of the pair of eyes.
            Eyes: new EyeSpot(Cells(39, 15, 3, 2, 86, 83),
                              [Rgb(0xFE4153), Rgb(0xA01E39)], PaletteMix: 40,
                              Unlit: Rgb(0x3A3848)),
            Head: Cells(26, 2, 30, 30, 86, 83),
            Ambient: AmbientStyle.Distortion,
            // "Go to the Distortion World": Giratina's true sheet replaces the default one.
            Skins: [new ThemeSkin(
                "giratina-origem", new("Origin Forme", "Forma Original"), Art: "GiratinaOrigem",
                Sprite: "Giratina",
                Level: 5,
                Eyes: new EyeSpot(Cells(22, 32, 3, 2, 80, 80), [Rgb(0xF84152), Rgb(0x9F2238)],
                                  PaletteMix: 40, Unlit: Rgb(0x704F0A)),
                Head: Cells(10, 18, 26, 26, 80, 80))]),
        new(
            "shiny",
            new("Shiny", "Shiny"),
            new("The golden Marshadow, sparkling.", "O Marshadow dourado, cheio de brilho."),
            Mascot: "Marshadow",
            Unlock: ThemeUnlock.Medals,
            Colors: new Palette(
                Rgb(0x0A0906), Rgb(0x100E09), Rgb(0x1A1710), Rgb(0x221E15), Rgb(0x2C271A), Rgb(0x3E3724),
                Rgb(0xFBF4DF), Rgb(0xB6A87F), Rgb(0x7E7454), Rgb(0xFFC53D)),
            Tint: new MascotTint(Rgb(0x2E1E08), Rgb(0xC68C20), Rgb(0xFFEEB0)),     // shiny gold
            Sparkles: true,
            Ambient: AmbientStyle.Stars),
    ];
}
