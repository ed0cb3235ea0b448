/*
 * Persists a scheduled shutdown or restart in settings and drives the shutdown.exe countdown,
 * aborting any pending one before each new request. Download watching runs a five-second timer
 * whose Sample callback turns the change in received bytes into a rate. Once that rate stays under
 * the threshold long enough, Sample calls Schedule, which stops the watcher. Gate guards the
 * watcher fields shared between the timer thread and callers, and Changed fires after state
 * changes so listeners can refresh.
 */
using System.Net.NetworkInformation;
using AldaLor.Core;
using AldaLor.UI.Pages;
namespace AldaLor.Services;
/// <summary>
/// Schedules a shutdown or restart through <c>shutdown.exe</c>, or watches network traffic
/// until downloads have been quiet for two minutes and then schedules it with a short warning.
/// </summary>
internal static class ShutdownService
{
    /// <summary>
    /// Rates below this many KB/s count as idle; 409,600 bytes over a 5-second sample is exactly 80
    /// KB/s, which still counts as busy because the comparison is &gt;=.
    /// </summary>
    private const double IdleKbPerSecond = 80;
    private static readonly TimeSpan IdleFor = TimeSpan.FromMinutes(2);
    private const int FinalWarningSeconds = 60;

    private static readonly object Gate = new();
    private static System.Threading.Timer? _watcher;
    private static long _lastBytes;
    private static DateTime _lastSample;
    private static DateTime? _idleSince;
    private static bool _watchRestart;

    internal static event EventHandler? Changed;

    internal static DateTime? ScheduledFor
    {
        get
        {
            // Returns the stored time in local time only while it is still in the future; a past
            // value is cleared and saved, so a countdown that already ran out does not linger.
            var at = SettingsService.Current.ShutdownAtUtc;
            if (at is null) return null;
            if (at is { } utc && utc > DateTime.UtcNow)
                return utc.ToLocalTime();
            SettingsService.Current.ShutdownAtUtc = null;
            SettingsService.Save();
            return null;
        }
    }

    internal static bool WillRestart => SettingsService.Current.ShutdownKind == "restart";
    internal static bool WaitingForDownloads => _watcher is not null;
    internal static double DownloadKbPerSecond { get; private set; }

    // ---- scheduling -----------------------------------------------------------

    internal static bool Schedule(TimeSpan delay, bool restart)
    {
        StopWatching();

        // Bounds the countdown to between one minute and 24 hours: a 30-second request becomes 60,
        // and a two-day request becomes 86,400.
        var seconds = (int)Math.Clamp(delay.TotalSeconds, 60, 24 * 3600);
        CommandRunner.Run("shutdown.exe", "/a"); // clear anything that was pending
        var (code, output) = CommandRunner.Run("shutdown.exe",
            $"/{(restart ? "r" : "s")} /t {seconds} /c \"AldaLor\"");
        if (code != 0)
        {
            Logger.Warn($"shutdown /t {seconds} failed: {output.Trim()}");
            return false;
        }

        // Computed from the clamped seconds, so the stored time matches what shutdown.exe was
        // actually given.
        var at = DateTime.UtcNow.AddSeconds(seconds);
        SettingsService.Current.ShutdownAtUtc = at;
        SettingsService.Current.ShutdownKind = restart ? "restart" : "shutdown";
        SettingsService.Save();

        var time = at.ToLocalTime().ToString("HH:mm");
        // The round-trip "O" timestamp stored with the entry is what Cancel and UndoFromHistory
        // later compare against to find this entry.
        HistoryService.Record("shutdown",
            new Text(
                (restart ? "Restart" : "Shutdown") + " scheduled for " + time,
                (restart ? "Reinício" : "Desligamento") + " programado pras " + time),
            new Text("Cancel it on the Power page, or undo it here.", "Dá pra cancelar na página Energia, ou desfazer aqui."),
            new Dictionary<string, string>
            {
                ["at"] = at.ToString("O"),
            });
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    internal static void Cancel()
    {
        StopWatching();
        CommandRunner.Run("shutdown.exe", "/a");
        // the pending entries disappear the moment it's aborted
        var at = SettingsService.Current.ShutdownAtUtc;
        SettingsService.Current.ShutdownAtUtc = null;
        SettingsService.Save();
        // The abort above runs regardless, but a history entry is marked undone only when a time
        // had been stored.
        if (at is not null) HistoryService.MarkUndone("shutdown", "at", at.Value.ToString("O"));
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Undo from the history list: only while the countdown is still genuinely pending.</summary>
    internal static bool UndoFromHistory(Dictionary<string, string> data)
    {
        var at = SettingsService.Current.ShutdownAtUtc;
        if (at is null || at <= DateTime.UtcNow) return false;
        // An older history entry carries a different timestamp, so it cannot cancel a newer
        // schedule.
        if (data.GetValueOrDefault("at") != at.Value.ToString("O")) return false;
        Cancel();
        return true;
    }

    // ---- downloads ------------------------------------------------------------

    internal static void WaitForDownloads(bool restart)
    {
        lock (Gate)
        {
            _watcher?.Dispose();
            _watchRestart = restart;
            // Takes the baseline now, so the first sample five seconds later measures only traffic
            // since the watch began.
            _lastBytes = BytesReceived();
            _lastSample = DateTime.UtcNow;
            _idleSince = null;
            DownloadKbPerSecond = 0;
            _watcher = new System.Threading.Timer(_ => Sample(), null, 5000, 5000);
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void StopWatching()
    {
        lock (Gate)
        {
            _watcher?.Dispose();
            _watcher = null;
            _idleSince = null;
        }
    }

    private static void Sample()
    {
        var fire = false;
        bool restart;
        lock (Gate)
        {
            // A tick already queued when the timer was disposed lands here and is ignored.
            if (_watcher is null) return;
            var now = DateTime.UtcNow;
            var bytes = BytesReceived();
            // The half-second floor keeps the division sane if two ticks run back to back.
            var elapsed = Math.Max((now - _lastSample).TotalSeconds, 0.5);
            // A negative delta, such as when an interface drops out of the sum, clamps to zero.
            DownloadKbPerSecond = Math.Max(bytes - _lastBytes, 0) / 1024.0 / elapsed;
            _lastBytes = bytes;
            _lastSample = now;

            // Any busy sample restarts the idle window; ??= keeps the first quiet sample's time,
            // so the window grows only while traffic stays low.
            if (DownloadKbPerSecond >= IdleKbPerSecond) _idleSince = null;
            else _idleSince ??= now;

            fire = _idleSince is { } since && now - since >= IdleFor;
            restart = _watchRestart;
        }

        // Acts after releasing Gate; Schedule stops the watcher itself, so ticks arriving
        // afterwards return early.
        if (fire)
        {
            Logger.Info("Downloads look finished; scheduling the shutdown");
            Schedule(TimeSpan.FromSeconds(FinalWarningSeconds), restart);
        }
        else
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    internal static TimeSpan? IdleSoFar
    {
        get { lock (Gate) return _idleSince is { } s ? DateTime.UtcNow - s : null; }
    }

    internal static TimeSpan IdleNeeded => IdleFor;

    /// <summary>Bytes received across every interface that is up, except loopback and tunnels.</summary>
    private static long BytesReceived()
    {
        long total = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                total += nic.GetIPv4Statistics().BytesReceived;
            }
        }
        catch (Exception ex)
        {
            // The total gathered so far is still returned; if it is lower than the previous
            // reading, Sample's clamp treats it as no traffic.
            Logger.Warn("ShutdownService.BytesReceived: " + ex.Message);
        }
        return total;
    }
}
