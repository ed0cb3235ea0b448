using AldaLor.Services;

namespace AldaLor.UI;

internal static partial class Theme
{
    /// <summary>A theme put on later repaints with its own colours from then on.</summary>
    static Theme() => ThemeStore.Changed += (_, _) => LoadAccent();

    /// <summary>The active theme's colours (and worn skin), from the theme store.</summary>
    static partial void LoadPalette() => Apply(ThemeStore.ActiveColors);
}
