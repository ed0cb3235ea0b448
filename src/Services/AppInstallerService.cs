using System.Reflection;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Installs and updates the catalogue's apps through winget, runs a bundled installer that the
/// app carries, and opens an app's download page when neither can be used.
/// </summary>
internal static class AppInstallerService
{
    // winget's own exit codes for "nothing newer to install" and "that version is already there";
    // where an exit status keeps only its low byte (Linux), they arrive as 0x2B and 0x61.
    private const int UpdateNotApplicable = unchecked((int)0x8A15002B);
    private const int AlreadyInstalled = unchecked((int)0x8A150061);

    private const int InstallTimeout = 30 * 60_000;

    /// <summary>Asked each time, since winget can be installed or removed while the app runs.</summary>
    internal static bool WingetAvailable => CommandRunner.Run("winget", "--version", 15_000).ExitCode == 0;

    /// <summary>Installs (or updates, when it is already there) and says whether it worked.</summary>
    internal static bool Install(AppEntry app) => InstallOrUpdate(app, update: false) != InstallOutcome.Failed;

    internal static InstallOutcome InstallOrUpdate(AppEntry app, bool update)
    {
        // --exact keeps winget to this one package id; the agreements flags keep it from stopping
        // to ask in a window nobody sees.
        var (code, output) = CommandRunner.Run("winget",
            $"{(update ? "upgrade" : "install")} --id {app.WingetId} --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
            InstallTimeout);
        Logger.Info($"winget {(update ? "upgrade" : "install")} {app.WingetId}: exit {code}");
        if (code == 0)
        {
            return InstallOutcome.Installed;
        }
        if (code is UpdateNotApplicable or AlreadyInstalled or (UpdateNotApplicable & 0xFF) or (AlreadyInstalled & 0xFF))
        {
            return InstallOutcome.UpToDate;
        }
        Logger.Warn($"winget {app.WingetId} failed: {output.Trim()}");
        return InstallOutcome.Failed;
    }

    /// <summary>
    /// Writes the installer embedded under the app's resource name to the temp folder and runs it.
    /// False when the resource is not in this build or the installer fails.
    /// </summary>
    internal static bool InstallBundled(AppEntry app)
    {
        using Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(app.BundledExeResource!);
        if (resource is null)
        {
            Logger.Warn($"Bundled installer {app.BundledExeResource} is not in this build");
            return false;
        }
        string path = Path.Combine(Path.GetTempPath(), app.BundledExeResource!);
        try
        {
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }
            return CommandRunner.Run(path, string.Empty, InstallTimeout).ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Error("AppInstallerService.InstallBundled", ex);
            return false;
        }
    }

    internal static void OpenHomepage(AppEntry app) => CommandRunner.OpenUrl(app.Homepage);
}
