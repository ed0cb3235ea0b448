using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// The guided tour -- a little presentation walking someone through what the app does before
/// they start pressing things. Decides when it is owed and remembers when it has been seen.
/// </summary>
internal static class WhatsNew
{
    internal const int ScreensBefore = 21;

    /// <summary>The page name that <c>WINOPT_PAGE</c> uses to ask for the tour.</summary>
    internal const string PageName = "WhatsNew";

    /// <summary>Raised to open the tour.</summary>
    internal static event EventHandler? ShowRequested;

    /// <summary>Marks the tour as seen at start, unless an earlier install already used the app; returns whether it marked it.</summary>
    internal static bool NoteStart(AppSettings settings, bool freshInstall)
    {
        // A tour already seen is never marked again.
        if (settings.SeenWhatsNew)
            return false;
        // An upgrade from an install that already holds a licence or code keeps the tour owed; a
        // fresh install or an unused one is marked seen.
        if (!freshInstall && UsedBefore(settings))
            return false;

        settings.SeenWhatsNew = true;
        return true;
    }

    /// <summary>Whether a licence or an access code is already on this machine's record.</summary>
    internal static bool UsedBefore(AppSettings settings)
        => !string.IsNullOrEmpty(settings.License) || !string.IsNullOrEmpty(settings.LicenseCode);

    /// <summary>Whether settings say the tour is still to be shown.</summary>
    internal static bool WantedBy(AppSettings settings) => !settings.SeenWhatsNew;

    /// <summary>Whether the tour should open at start: <c>WINOPT_PAGE</c> decides when set, otherwise settings do.</summary>
    internal static bool OwedAtStart()
    {
        var page = Environment.GetEnvironmentVariable("WINOPT_PAGE");
        // Any non-empty WINOPT_PAGE overrides settings: it opens the tour only when it names this
        // page, ignoring case and surrounding spaces, and suppresses it otherwise.
        if (page is { Length: > 0 })
            return page.Trim().Equals(PageName, StringComparison.OrdinalIgnoreCase);

        // a performance run never shows the tour
        var perf = Environment.GetEnvironmentVariable("WINOPT_PERF");
        if (perf is { Length: > 0 })
            return false;

        return WantedBy(SettingsService.Current);
    }

    /// <summary>Remembers the tour has been seen, saving settings when that changed them.</summary>
    internal static void MarkSeen()
    {
        // Saves only when the flag actually changed, so repeated calls write nothing.
        if (Note(SettingsService.Current))
            SettingsService.Save();
    }

    /// <summary>Records the tour as seen, saving nothing; returns whether the settings changed.</summary>
    internal static bool Note(AppSettings settings)
    {
        if (settings.SeenWhatsNew)
            return false;
        settings.SeenWhatsNew = true;
        return true;
    }

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    internal static void Show() => ShowRequested?.Invoke(null, EventArgs.Empty);
}
