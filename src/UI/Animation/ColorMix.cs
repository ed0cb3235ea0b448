using System.Drawing;

namespace AldaLor.UI.Animation;

/// <summary>
/// Interpolates between two <see cref="Theme"/> colours so a state's settled colour and
/// its transient one share the same palette rather than hardcoding a third.
/// </summary>
internal static class ColorMix
{
    /// <summary>
    /// <paramref name="t"/> is 0..1 - already eased by the caller; this only mixes.
    /// Linear in sRGB.
    /// </summary>
    internal static Color Blend(Color from, Color to, double t)
    {
        // Values outside 0..1 are clamped, so an overshooting curve such as OutBack cannot yield a
        // channel below 0 or above 255.
        t = Math.Clamp(t, 0, 1);
        // Each channel truncates toward zero; Blend(black, white, 0.5) gives 127, not 128.
        return Color.FromArgb(
            (int)(from.A + (to.A - from.A) * t),
            (int)(from.R + (to.R - from.R) * t),
            (int)(from.G + (to.G - from.G) * t),
            (int)(from.B + (to.B - from.B) * t));
    }
}
