/*
 * Immutable records holding the interface colour palette and the three-tone mascot tint.
 */
using AldaLor.Core;

namespace AldaLor.Services;

internal sealed record Palette(
    Color Background, Color Sidebar, Color Surface, Color SurfaceTop,
    Color SurfaceHover, Color Border, Color Text, Color TextMuted,
    Color TextFaint, Color Accent);

internal sealed record MascotTint(Color Shadow, Color Middle, Color Highlight);
