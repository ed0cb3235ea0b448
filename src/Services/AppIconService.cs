using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Microsoft.Win32;

namespace AldaLor.Services;

/// <summary>
/// Which catalogue apps Windows lists as installed, and an icon for each: the program's own
/// icon when its uninstall entry names one, otherwise a tile in the app's brand colour with its
/// glyph. The uninstall list is read once and kept until Refresh.
/// </summary>
internal static class AppIconService
{
    private static readonly object Gate = new();
    private static List<(string Name, string? Icon)>? _installed;

    /// <summary>Forgets the uninstall list, so the next call reads what has been installed since.</summary>
    internal static void Refresh()
    {
        lock (Gate) _installed = null;
    }

    internal static bool IsInstalled(AppEntry app) => Find(app) is not null;

    internal static Image Get(AppEntry app, int size)
    {
        string? icon = Find(app)?.Icon;
        if (icon is not null)
        {
            // DisplayIcon reads like "C:\Program Files\App\app.exe",0: the quotes and the index go.
            string file = icon.Split(',')[0].Trim('"', ' ');
            try
            {
                if (File.Exists(file) && Icon.ExtractAssociatedIcon(file) is { } found)
                {
                    using (found) return new Bitmap(found.ToBitmap(), size, size);
                }
            }
            catch (Exception) { /* an icon Windows cannot read: the tile below stands in */ }
        }
        return Tile(app, size);
    }

    private static (string Name, string? Icon)? Find(AppEntry app)
    {
        string match = app.InstallMatch ?? app.Name;
        foreach (var entry in Installed())
        {
            if (entry.Name.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return entry;
            }
        }
        return null;
    }

    private static List<(string Name, string? Icon)> Installed()
    {
        lock (Gate)
        {
            if (_installed is not null) return _installed;
            var list = new List<(string, string?)>();
            // The machine-wide lists (64- and 32-bit) and the user's own, as Windows' Apps settings show them.
            Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            Read(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            Read(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            return _installed = list;

            void Read(RegistryKey hive, string path)
            {
                try
                {
                    using RegistryKey? root = hive.OpenSubKey(path);
                    foreach (string sub in root?.GetSubKeyNames() ?? [])
                    {
                        using RegistryKey? key = root!.OpenSubKey(sub);
                        if (key?.GetValue("DisplayName") is string { Length: > 0 } name)
                        {
                            list.Add((name, key.GetValue("DisplayIcon") as string));
                        }
                    }
                }
                catch (Exception) { /* a list that cannot be read adds nothing */ }
            }
        }
    }

    /// <summary>A disc in the brand colour with the app's glyph (Segoe MDL2 Assets) in white.</summary>
    private static Bitmap Tile(AppEntry app, int size)
    {
        var bitmap = new Bitmap(size, size);
        using Graphics g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var fill = new SolidBrush(ColorTranslator.FromHtml(app.Brand ?? string.Empty)))
        {
            g.FillEllipse(fill, 0, 0, size - 1, size - 1);
        }
        using var font = new Font("Segoe MDL2 Assets", size * 0.4f, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(app.Glyph ?? string.Empty, font, Brushes.White, new RectangleF(0, 0, size, size), format);
        return bitmap;
    }
}
