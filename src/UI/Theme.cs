using System.Drawing.Drawing2D;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI;

/// <summary>
/// The colours, type and stock controls every screen paints with. The colours come from the active
/// theme's <see cref="Palette"/> (see <see cref="Apply"/>); the accent can be picked apart from it
/// and is remembered in the settings.
/// </summary>
internal static partial class Theme
{
    /// <summary>The look the app was born with (the "sombra" theme), until a theme is applied.</summary>
    static Palette _colors = new(
        Color.FromArgb(0x08, 0x08, 0x09), Color.FromArgb(0x0D, 0x0D, 0x0F), Color.FromArgb(0x14, 0x14, 0x16),
        Color.FromArgb(0x1A, 0x1A, 0x1D), Color.FromArgb(0x22, 0x22, 0x26), Color.FromArgb(0x2A, 0x2A, 0x2F),
        Color.FromArgb(0xEE, 0xEE, 0xF0), Color.FromArgb(0x96, 0x96, 0x9D), Color.FromArgb(0x68, 0x68, 0x6F),
        Color.FromArgb(0xE3, 0x26, 0x2E));

    internal static Color Background => _colors.Background;
    internal static Color Sidebar => _colors.Sidebar;
    internal static Color Surface => _colors.Surface;
    internal static Color SurfaceTop => _colors.SurfaceTop;
    internal static Color SurfaceHover => _colors.SurfaceHover;
    internal static Color Border => _colors.Border;
    internal static Color Text => _colors.Text;
    internal static Color TextMuted => _colors.TextMuted;
    internal static Color TextFaint => _colors.TextFaint;

    /// <summary>Secondary reading ink, halfway between the text and the muted captions.</summary>
    internal static Color TextSoft => ColorMix.Blend(Text, TextMuted, 0.5);

    /// <summary>The hairline between stacked rows: a border that sinks into the surface.</summary>
    internal static Color Line => ColorMix.Blend(Border, Surface, 0.4);

    internal static Color Accent { get; private set; } = _colors.Accent;
    internal static Color AccentHover => ControlPaint.Light(Accent, 0.25f);

    /// <summary>The far end of accent gradients.</summary>
    internal static Color Accent2 => ColorMix.Blend(Accent, Color.White, 0.35);

    internal static readonly Color Success = Color.FromArgb(0x2E, 0xCC, 0x71);
    internal static readonly Color Warning = Color.FromArgb(0xF5, 0xA6, 0x23);
    internal static readonly Color Danger = Color.FromArgb(0xEF, 0x44, 0x44);

    internal const string IconFamily = "Segoe MDL2 Assets";

    internal static readonly Font FontTitle = new("Segoe UI Semibold", 20f);
    internal static readonly Font FontHeading = new("Segoe UI Semibold", 12.5f);
    internal static readonly Font FontBody = new("Segoe UI", 10.5f);
    internal static readonly Font FontSmall = new("Segoe UI", 9.25f);
    internal static readonly Font FontLabel = new("Segoe UI Semibold", 8.25f);
    internal static readonly Font FontIcon = new(IconFamily, 16f);
    internal static readonly Font FontIconSmall = new(IconFamily, 10.5f);

    /// <summary>Black or white, whichever reads on the given fill.</summary>
    internal static Color InkOn(Color fill)
        => fill.R * 0.299 + fill.G * 0.587 + fill.B * 0.114 > 160 ? Color.FromArgb(0x10, 0x10, 0x12) : Color.White;

    /// <summary>Puts a theme's colours on; its accent comes along with them.</summary>
    internal static void Apply(Palette colors)
    {
        _colors = colors;
        Accent = colors.Accent;
    }

    /// <summary>Takes the active theme's colours, then the accent saved in the settings over them.</summary>
    internal static void LoadAccent()
    {
        LoadPalette();
        var saved = SettingsService.Current.AccentColor;
        if (string.IsNullOrWhiteSpace(saved)) return;
        try { Accent = ColorTranslator.FromHtml(saved); }
        catch (Exception) { Accent = _colors.Accent; }
    }

    /// <summary>Filled in where the theme store is built in; left out, the colours stay as they are.</summary>
    static partial void LoadPalette();

    /// <summary>A picked accent: shown at once and remembered.</summary>
    internal static void SetAccent(Color color)
    {
        Accent = Color.FromArgb(255, color);
        SettingsService.Current.AccentColor = ColorTranslator.ToHtml(Accent);
        SettingsService.Save();
    }

    internal static GraphicsPath RoundedRect(Rectangle bounds, int radius) => ChatStyle.Round(bounds, Math.Max(radius, 0));

    internal static SoftButton CreatePrimaryButton(string text) => new(true) { Text = text };

    internal static SoftButton CreateSecondaryButton(string text) => new(false) { Text = text };

    /// <summary>An action that destroys something; SoftButton's only fill is the accent, so it wears that.</summary>
    internal static SoftButton CreateDangerButton(string text) => new(true) { Text = text };

    /// <summary>A small caption above a group of rows.</summary>
    internal static Label CreateCaption(string text) => new()
    {
        Text = text,
        Font = FontLabel,
        ForeColor = TextMuted,
        BackColor = Color.Transparent,
        AutoSize = true,
        Margin = new Padding(4, 18, 4, 6),
    };
}
