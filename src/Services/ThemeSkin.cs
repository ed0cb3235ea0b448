/*
 * Describes how a theme skin's mascot art is drawn: ThemeSkin builds one MascotLook from its art,
 * sprite, eyes, head and sparkle fields. It then checks whether the assembly embeds the PNG that
 * look names. Both results are cached on first use.
 */
namespace AldaLor.Services;

internal sealed record EyeSpot(System.Drawing.RectangleF Area, System.Drawing.Color[] Colours, int PaletteMix = 50, System.Drawing.Color? Unlit = null) { }

internal sealed record MascotLook(string Key, string Mascot, string Speaker, EyeSpot Eyes, System.Drawing.RectangleF? Head, MascotTint Tint, bool Sparkles)
{
    internal string Resource => "AldaLor.Art." + Mascot + ".png";
}

internal sealed record ThemeSkin(string Id, Text Name, string Art, string Sprite, int Level, Palette? Colors = null, EyeSpot? Eyes = null, System.Drawing.RectangleF? Head = null, bool Sparkles = false, AmbientStyle? Ambient = null)
{
    MascotLook? _look;

    /// <summary>
    /// Keyed "skin:" plus Id, and always untinted.
    /// </summary>
    internal MascotLook Look => _look ??= new("skin:" + Id, Art, Sprite, Eyes, Head, null, Sparkles);

    bool? _hasArt;

    /// <summary>
    /// A missing resource yields false, cached once.
    /// </summary>
    internal bool HasArt => _hasArt ??= GetType().Assembly.GetManifestResourceInfo(Look.Resource) != null;
}
