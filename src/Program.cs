/*
 * Starts the desktop app by preparing folders and settings and loading the services in a fixed
 * order, then passing through a chain of gates before the main window opens. A site status request
 * starts early and runs while the rest loads. IsSwitchedOff then waits briefly for it and ends
 * startup when this version is below the reported minimum. The activation dialog and the access
 * password dialog each end startup unless they are closed with OK.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI;
using AldaLor.UI.Dialogs;

namespace AldaLor;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created, so it comes ahead of every dialog and form below.
        Application.SetCompatibleTextRenderingDefault(false);

        AppPaths.EnsureCreated();
        UpdateService.CleanUp();
        SettingsService.Load();
        // Uses the language stored in the settings, so it has to follow SettingsService.Load.
        Localization.Initialize(SettingsService.Current.Language);

        // The status is fetched while everything else starts up.
        var siteStatus = OnlineService.GetStatusAsync(TimeSpan.FromSeconds(4));

        LicenseService.Load();
        LevelService.Initialize();
        ThemeStore.Load();
        Theme.LoadAccent();
        AchievementService.Initialize();
        AssistantService.Initialize();

        Application.ThreadException += (_, e) => HandleCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => HandleCrash(e.ExceptionObject as Exception);

        // Checks both the managed debugger flag and the native Windows check, and either one ends
        // startup before any window opens.
        if (Debugger.IsAttached || IsDebuggerPresent())
        {
            Logger.Warn("Debugger attached at startup; closing");
            return;
        }

        if (IsSwitchedOff(siteStatus)) return;

        if (!LicenseService.IsActivated)
        {
            using var dlg = new ActivationDialog();
            if (dlg.ShowDialog() != DialogResult.OK) { Logger.Info("Closed at the activation screen"); return; }
            // Activation may change the theme catalog, so the themes are loaded again.
            ThemeStore.Load();
            Theme.LoadAccent();
        }

        // A remembered unlock is read first, so the password dialog appears only when that still
        // leaves the gate locked.
        AccessGate.LoadRemembered();
        if (!AccessGate.IsUnlocked)
        {
            using var gate = new AccessDialog();
            if (gate.ShowDialog() != DialogResult.OK) { Logger.Info("Closed at the access password"); return; }
        }
        Logger.Info($"Started on {SystemInfo.OsName}, elevated={SystemInfo.IsElevated}");
        Application.Run(new MainForm());
    }

        /// <summary>
        /// Waits at most 2.5 seconds for the early status request, and a timeout or a failed
        /// request counts as no status, which lets the app start. Returns true when startup must
        /// stop, which happens after either the forced update dialog or the download page.
        /// </summary>
        static bool IsSwitchedOff(Task<AppStatus?> siteStatus)
        {
            AppStatus? remote;
            try { remote = siteStatus.Wait(TimeSpan.FromSeconds(2.5)) ? siteStatus.Result : null; }
            catch { remote = null; }
            UpdateService.Note(remote);

            if (remote is null || OnlineService.AppVersion >= remote.MinVersion) return false;

            Logger.Warn($"This version ({OnlineService.AppVersion}) is below the minimum ({remote.MinVersion}); asking for the new one");
            var update = UpdateService.Available;

            if (update is not null && UpdateService.CanReplaceItself)
            {
                using (var dlg = new UpdateDialog(update, forced: true)) dlg.ShowDialog();
                return true;
            }

            // The reported download address is used only if it is an absolute https link, and
            // anything else falls back to the fixed page.
            var page = Uri.TryCreate(remote.DownloadUrl, UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps
                ? link.AbsoluteUri : "https://download-page.example";
            MessageBox.Show(Localization.T("update.required"), "AldaLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn("Couldn't open the download page: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// A thrown object that isn't an Exception arrives here as null and is ignored.
        /// </summary>
        static void HandleCrash(Exception? exception)
        {
            if (exception is null) return;
            Logger.Error("Unhandled", exception);
            MessageBox.Show($"{exception.Message}\n\nDetails were written to:\n{AppPaths.LogFile}",
                "AldaLor error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

    // Asks Windows whether a debugger is attached to the process.
    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();
}
