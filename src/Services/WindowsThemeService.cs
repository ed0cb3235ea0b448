using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using AldaLor.Core;
using AldaLor.UI;

namespace AldaLor.Services;

/// <summary>
/// Puts the app's look on Windows itself: dark mode, the theme's colour as the accent and a
/// wallpaper with the mascot. What it replaces goes into History first, and Restore puts it back.
/// </summary>
internal static class WindowsThemeService
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string Dwm = @"Software\Microsoft\Windows\DWM";
    private const string Wallpapers = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers";
    /// <summary>
    /// 0x14 is SPI_SETDESKWALLPAPER and 0x73 is SPI_GETDESKWALLPAPER. 3 is SPIF_UPDATEINIFILE |
    /// SPIF_SENDCHANGE.
    /// </summary>
    private const int SpiSetDeskWallpaper = 0x14, SpiGetDeskWallpaper = 0x73, SpiUpdateAndBroadcast = 3;

    /// <summary>The DWORD values changed, each under its key in the History record.</summary>
    private static readonly (string Key, string Path, string Name)[] Values =
    [
        ("apps", Personalize, "AppsUseLightTheme"),
        ("system", Personalize, "SystemUsesLightTheme"),
        ("accent", Dwm, "AccentColor"),
        ("prevalence", Dwm, "ColorPrevalence"),
    ];

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int action, int param, StringBuilder value, int flags);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int action, int param, string value, int flags);

    /// <summary>A slideshow (2) or Windows Spotlight (3) changes the wallpaper by itself.</summary>
    internal static bool WallpaperIsAutomatic() => Read(Wallpapers, "BackgroundType") is >= 2;

    internal static bool Apply(Size screen)
    {
        try
        {
            var undo = new Dictionary<string, string>();
            // A value that wasn't there gets no entry. Restore reads that absence as "delete it
            // again".
            foreach (var (key, path, name) in Values)
                if (Read(path, name) is { } value) undo[key] = value.ToString();
            // 260 is MAX_PATH. The buffer's capacity is passed as its size in characters.
            var current = new StringBuilder(260);
            if (SystemParametersInfo(SpiGetDeskWallpaper, current.Capacity, current, 0))
                undo["wallpaper"] = current.ToString();
            // The old values are recorded before anything changes, so a failure partway through
            // still leaves them in History.
            HistoryService.Record("theme",
                new Text("Windows wears the app's theme", "O Windows ficou com o tema do app"),
                new Text("Dark mode, the theme's colour and a wallpaper with the mascot", "Modo escuro, a cor do tema e um papel de parede com o mascote"),
                undo);

            // Example of the ABGR packing below: an accent of R 0x20, G 0x80, B 0xC0 is stored as
            // 0xFFC08020.
            var accent = Theme.Accent;
            Write(Personalize, "AppsUseLightTheme", 0);
            Write(Personalize, "SystemUsesLightTheme", 0);
            // Windows keeps the accent as ABGR.
            Write(Dwm, "AccentColor", unchecked((int)0xFF000000) | accent.B << 16 | accent.G << 8 | accent.R);
            // ColorPrevalence 1 shows the accent colour on the taskbar and title bars.
            Write(Dwm, "ColorPrevalence", 1);

            AppPaths.EnsureCreated();
            var file = Path.Combine(AppPaths.DataFolder, "wallpaper.png");
            // The picture is saved as a file first, because Windows loads the wallpaper from a
            // path.
            using (var picture = Wallpaper(screen))
                picture.Save(file, ImageFormat.Png);
            // SetLastError on the import is what lets GetLastWin32Error report the reason here.
            if (!SystemParametersInfo(SpiSetDeskWallpaper, 0, file, SpiUpdateAndBroadcast))
                throw new InvalidOperationException("SystemParametersInfo refused the wallpaper: " + Marshal.GetLastWin32Error());
            AchievementService.NoteWindowsTheme();
            Logger.Info("Windows theme applied");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("WindowsThemeService.Apply", ex);
            return false;
        }
    }

    /// <summary>Puts back what a History record of Apply kept; a value that was missing is deleted again.</summary>
    internal static bool Restore(Dictionary<string, string> data)
    {
        try
        {
            foreach (var (key, path, name) in Values)
            {
                // int.Parse throws on a malformed record. The catch then returns false, possibly
                // after earlier values were already written.
                if (data.TryGetValue(key, out var value)) Write(path, name, int.Parse(value));
                else
                {
                    using var open = Registry.CurrentUser.OpenSubKey(path, true);
                    open?.DeleteValue(name, false);
                }
            }
            // With no wallpaper in the record, the current wallpaper stays.
            if (data.TryGetValue("wallpaper", out var wallpaper))
                SystemParametersInfo(SpiSetDeskWallpaper, 0, wallpaper, SpiUpdateAndBroadcast);
            Logger.Info("Windows theme restored");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("WindowsThemeService.Restore", ex);
            return false;
        }
    }

    private static int? Read(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        // Only a DWORD counts. A value of any other kind, or a missing one, reads as null.
        return key?.GetValue(name) is int value ? value : null;
    }

    private static void Write(string path, string name, int value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    /// <summary>The app's background with a glow of its accent, and the mascot in the middle.</summary>
    private static Bitmap Wallpaper(Size screen)
    {
        // The size is at least 640 x 480, so a zero or tiny screen size still gives a bitmap to
        // draw on.
        var picture = new Bitmap(Math.Max(screen.Width, 640), Math.Max(screen.Height, 480));
        using var g = Graphics.FromImage(picture);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Background);
        // The glow is a centred ellipse half as wide and two thirds as tall as the picture. For
        // 1920 x 1080 that is 960 x 720 at (480, 180).
        var glow = new Rectangle(picture.Width / 4, picture.Height / 6, picture.Width / 2, picture.Height * 2 / 3);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(glow);
            // Alpha 90 at the centre fades to 0 at the rim, so the glow melts into the background.
            using var brush = new PathGradientBrush(path) { CenterColor = Color.FromArgb(90, Theme.Accent), SurroundColors = [Color.FromArgb(0, Theme.Accent)] };
            g.FillEllipse(brush, glow);
        }
        // The mascot is asked for at half the picture's height. A null answer leaves the wallpaper
        // without it.
        if (MascotArt.At(picture.Height / 2) is { } mascot)
            g.DrawImage(mascot, (picture.Width - mascot.Width) / 2, (picture.Height - mascot.Height) / 2, mascot.Width, mascot.Height);
        return picture;
    }
}
