using System.Diagnostics;
using System.Globalization;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Running is false for chosen apps not open now. ProcessName is the lowercase key saved in
/// AppsToClose.
/// </summary>
internal sealed record ClosableApp(string ProcessName, string DisplayName, string? Path, bool Running, bool Chosen);

/// <summary>
/// Game Mode: one switch that gets the PC out of the way while you play, and puts
/// everything back the moment you switch it off: high performance power plan,
/// Windows Update held off, background services asleep, and the apps you pick closed
/// (they reopen after).
///
/// Turning on remembers exactly what it changed (GameModeSnapshot), so turning off
/// is a true undo ― and a crash in the middle still leaves a recovery record.
///
/// Auto watches for known game processes, so the assistant can start it quietly.
/// </summary>
internal static class GameModeService
{
  private const string UpdatePauseKey =
    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
  private static readonly string[] UpdatePauseStarts =
    { "PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime" };
  private static readonly string[] UpdatePauseEnds =
    { "PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime" };

  private static readonly string[] BackgroundServices = { "WSearch", "SysMain" };

  private static readonly object Gate = new();

  public static event EventHandler? Changed;

  private static GameModeSettings Settings => SettingsService.Current.GameMode;

  public static bool IsOn => Settings.Active != null;
  /// <summary>
  /// This is the session start converted to local time, or null when Game Mode is off.
  /// </summary>
  public static DateTime? Since => Settings.Active?.SinceUtc.ToLocalTime();

  // ---------- switching on / off ----------

  public static void Activate(bool byAuto = false) => SwitchOn(byAuto, null, CancellationToken.None);

  /// <summary>
  /// Switches Game Mode on, reporting each change as it happens.
  /// <paramref name="cancel"/> stops between steps; whatever was already done stays
  /// in the snapshot and still gets switched back.
  /// </summary>
  public static void SwitchOn(bool byAuto, Action<string, bool?>? progress, CancellationToken cancel)
  {
    // Each step checks cancellation before it starts and returns false when cancelled, so every
    // later step is skipped through the && short-circuit. Steps already done stay recorded in the
    // snapshot. progress gets null while a step runs, then true or false when it finishes.
    bool Step(string id, Func<bool> work)
    {
      if (cancel.IsCancellationRequested)
        return false;
      progress?.Invoke(id, null); // pending
      bool changed = work();
      progress?.Invoke(id, changed); // done, or left alone (the tile reads "already")
      return changed;
    }

    lock (Gate)
    {
      // A second switch-on while a session exists does nothing and raises no event, so the first
      // snapshot is kept.
      if (IsOn)
        return;

      var settings = Settings;
      var snapshot = new GameModeSnapshot { SinceUtc = DateTime.UtcNow, ByAuto = byAuto };
      var done = new List<Text>();

      // Saved before anything changes — a crash mid-way is still recoverable from the file.
      settings.Active = snapshot;
      // This save and the one after the steps bracket the changes, so the file always reflects
      // what was changed.
      SettingsService.Save();

      try
      {
        if (settings.MaxPower && Step("power", () => RaisePower(snapshot)))
          done.Add(new Text("power plan at maximum", "energia no máximo"));

        if (settings.PauseUpdates && Step("updates", () => PauseUpdates(snapshot)))
          done.Add(new Text("Windows Update paused", "Windows Update pausado"));

        if (settings.CloseApps && settings.AppsToClose.Count > 0)
        {
          int closed = 0;
          // The count is written from inside the lambda so the history text can use it, and the
          // step counts as changed only when at least one app actually closed.
          if (Step("apps", () => (closed = CloseApps(settings.AppsToClose, snapshot)) > 0))
            done.Add(new Text($"{closed} program(s) closed", $"{closed} programa(s) fechado(s)"));
        }

        if (settings.PauseBackground && Step("background", () => StopBackground(snapshot)))
          done.Add(new Text("background indexing stopped", "indexação em segundo plano parada"));
      }
      catch (Exception ex)
      {
        Logger.Error("GameModeService.Activate", ex);
      }

      // Saved again so the snapshot holds everything the steps above changed.
      SettingsService.Save();

      Logger.Info("Game Mode on (" + (byAuto ? "a game started" : "by hand") + ")");
      HistoryService.Record("gamemode",
        new Text("Game Mode on", "Modo Jogo ligado"),
        new Text(
          done.Count > 0
            ? Capitalize(string.Join(", ", done.Select(d => d.En))) + "."
            : "Nothing needed changing.",
          done.Count > 0
            ? Capitalize(string.Join(", ", done.Select(d => d.Pt))) + "."
            : "Nada precisou mudar."),
        new Dictionary<string, string> { ["since"] = snapshot.SinceUtc.ToString("O") });
    }

    // The event and the assistant line run outside the lock, so handlers that read IsOn or call
    // back in don't wait on Gate.
    Changed?.Invoke(null, EventArgs.Empty);
    AssistantService.SayReaction(new AssistantLine(
      byAuto
        ? new Text("A game opened, so I switched Game Mode on. Everything goes back when you close it. Good game!",
                   "Abriu um jogo, então liguei o Modo Jogo. Tudo volta ao normal quando você fechar. Bom jogo!")
        : new Text("Game Mode is on. Switch it off when you're done and everything goes back as it was. Good game!",
                   "Modo Jogo ligado. Desligue quando terminar que tudo volta como estava. Bom jogo!"),
      AssistantMood.Happy));
  }

  /// <summary>What an activated snapshot changed, and so what will change back.</summary>
  public static Text Describe(GameModeSnapshot snapshot)
  {
    var parts = new List<Text>();
    if (snapshot.PowerPlan != null)
      parts.Add(new Text("power plan at maximum", "energia no máximo"));
    if (snapshot.ClosedApps.Count > 0)
      parts.Add(new Text($"{snapshot.ClosedApps.Count} program(s) closed", $"{snapshot.ClosedApps.Count} programa(s) fechado(s)"));
    if (snapshot.PausedUpdates)
      parts.Add(new Text("Windows Update paused", "Windows Update pausado"));
    if (snapshot.StoppedServices.Count > 0)
      parts.Add(new Text("background indexing stopped", "indexação parada"));

    // With no changes recorded, the text says the PC was already ready rather than returning an
    // empty list.
    return parts.Count > 0
      ? new Text(string.Join(", ", parts.Select(p => p.En)), string.Join(", ", parts.Select(p => p.Pt)))
      : new Text("nothing needed changing — this PC was ready already", "nada precisou mudar — o PC já estava pronto");
  }

  /// <summary>The current change set, or null when Game Mode is off.</summary>
  public static GameModeSnapshot? Current => Settings.Active;

  public static bool Deactivate()
  {
    lock (Gate)
    {
      var snapshot = Settings.Active;
      if (snapshot == null)
        return false;

      try
      {
        if (!string.IsNullOrEmpty(snapshot.PowerPlan))
          PowerPlanService.ActivateQuiet(snapshot.PowerPlan);
        if (snapshot.PausedUpdates)
          ResumeUpdates();
        foreach (string name in snapshot.StoppedServices)
          ServiceHelper.Start(name);
        if (Settings.ReopenApps)
        {
          foreach (string exe in snapshot.ClosedApps)
            Reopen(exe);
        }
      }
      catch (Exception ex)
      {
        Logger.Error("GameModeService.Deactivate", ex);
      }

      // The session is cleared even if a restore step threw, so Game Mode never stays stuck on.
      // Errors are only logged.
      Settings.Active = null;
      SettingsService.Save();

      Logger.Info("Game Mode off");
      HistoryService.MarkUndone("gamemode", "since", snapshot.SinceUtc.ToString("O"));
      HistoryService.Record("gamemode",
        new Text("Game Mode off", "Modo Jogo desligado"),
        new Text("Power plan, Windows Update and background services are back as they were.",
                 "Plano de energia, Windows Update e serviços de fundo voltaram como estavam."));
    }

    Changed?.Invoke(null, EventArgs.Empty);
    AssistantService.SayReaction(new AssistantLine(
      new Text("Game Mode off — power plan, updates and background services are back as they were.",
               "Modo Jogo desligado — energia, atualizações e serviços de fundo voltaram como estavam."),
      AssistantMood.Happy));
    return true;
  }

  /// <summary>
  /// Undoing a Game Mode event from History means turning the session off — but only
  /// if it's still the session that event started, so undoing an old session's card
  /// doesn't end the one running now.
  /// </summary>
  public static bool UndoFromHistory(Dictionary<string, string>? data)
  {
    var snapshot = Settings.Active;
    if (snapshot is null)
      return false;
    // The session is matched by its start time in the round-trip "O" format. This is the same
    // string Activate stored in the history data. A missing key or null data never matches, so
    // nothing is switched off.
    return data?.GetValueOrDefault("since") == snapshot.SinceUtc.ToString("O") && Deactivate();
  }

  private static string Capitalize(string text)
      => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

  // ---------- individual changes ----------

  private static bool RaisePower(GameModeSnapshot snapshot)
  {
    var current = PowerPlanService.Active();
    if (current == null)
      return false;

    string? target = PowerPlanService.FastestPlan();
    if (target == null)
      return false;
    // Plan GUIDs are compared ignoring case. If the fastest plan is already active, no plan is
    // recorded and nothing changes back.
    if (string.Equals(current.Guid, target, StringComparison.OrdinalIgnoreCase))
      return false; // already as fast as it gets

    if (!PowerPlanService.ActivateQuiet(target))
      return false;

    // The previous plan is stored only after the switch succeeded, so Deactivate restores a plan
    // only when one was really changed.
    snapshot.PowerPlan = current.Guid;
    return true;
  }

  // ---------- apps ----------

  /// <summary>Apps that look closable: running, with a window, plus the chosen ones that aren't running.</summary>
  public static IReadOnlyList<ClosableApp> ClosableApps()
  {
    // Keyed by process name, case-insensitively, so each app is listed once.
    var result = new Dictionary<string, ClosableApp>(StringComparer.OrdinalIgnoreCase);
    var chosen = new HashSet<string>(Settings.AppsToClose, StringComparer.OrdinalIgnoreCase);
    var games = AllGames();

    int session;
    using (var me = Process.GetCurrentProcess())
      session = me.SessionId;

    foreach (var p in Process.GetProcesses())
    {
      using (p)
      {
      try
      {
        string name = p.ProcessName;
        // The first instance of a name decides the entry. Later instances of the same app are
        // skipped before any checks, and games and never-close names are never offered.
        if (result.ContainsKey(name) || NeverClose.Contains(name) || games.Contains(name))
          continue;
        if (p.SessionId != session)
          continue; // other users' apps aren't ours to close
        if (p.MainWindowHandle == IntPtr.Zero || p.MainWindowTitle.Length == 0)
          continue; // background helpers aren't applications

        var (display, path) = Describe(p);
        // The name is stored lowercase, matching how SetChosen saves names. The chosen lookup
        // ignores case.
        result[name] = new ClosableApp(name.ToLowerInvariant(), display, path, Running: true, Chosen: chosen.Contains(name));
      }
      catch
      {
        // Access denied on a process we can't describe — it's simply not offered.
      }
      }
    }

    // Chosen apps that aren't running right now still belong in the list, marked as closed.
    foreach (string name in chosen)
      if (!result.ContainsKey(name))
        result[name] = new ClosableApp(name, Capitalize(name), null, Running: false, Chosen: true);

    // Chosen apps come first, then the rest in alphabetical order of the name shown.
    return result.Values
      .OrderByDescending(a => a.Chosen)
      .ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
  }

  private static (string display, string? path) Describe(Process process)
  {
    string? path = null;
    string display = Capitalize(process.ProcessName);
    try
    {
      path = process.MainModule?.FileName;
      if (path != null)
      {
        // The file description is used as the display name when it isn't blank. Otherwise the
        // capitalized process name stays.
        string? description = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
        if (!string.IsNullOrEmpty(description))
          display = description;
      }
    }
    catch
    {
      // Protected processes won't give up their path — the process name is enough.
    }
    return (display, path);
  }

  public static void SetChosen(string processName, bool chosen)
  {
    var list = Settings.AppsToClose;
    // Names are saved lowercase, and any earlier entry differing only in case is removed first, so
    // each app appears at most once.
    string name = processName.ToLowerInvariant();
    list.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    if (chosen)
      list.Add(name);
    SettingsService.Save();
  }

  private static int CloseApps(IEnumerable<string> processNames, GameModeSnapshot snapshot)
  {
    // Ask each window to close itself first — same gesture as the title-bar button,
    // so apps get the chance to save or ask about unsaved work.
    var asked = new List<(string name, string? path)>();
    foreach (string name in processNames)
    {
      // Protected names are skipped even if they made it into the list.
      if (NeverClose.Contains(name))
        continue;
      var procs = Process.GetProcessesByName(name);
      if (procs.Length == 0)
        continue;

      string? path = null;
      foreach (var p in procs)
      {
        try
        {
          // The path of the first instance that gives one up is kept for reopening later.
          path ??= p.MainModule?.FileName;
          if (p.MainWindowHandle != IntPtr.Zero)
            p.CloseMainWindow();
        }
        catch
        {
          // One instance refusing is fine — give it the force attempt below.
        }
        finally
        {
          p.Dispose();
        }
      }
      asked.Add((name, path));
    }
    if (asked.Count == 0)
      return 0;

    var sw = Stopwatch.StartNew();
    // Waits up to 4 seconds, checking every 200 ms, for all asked apps to exit. It stops early
    // once none of them is running, so apps that close quickly cost little time.
    while (sw.ElapsedMilliseconds < 4000 && asked.Any(a => IsRunning(a.name)))
      Thread.Sleep(200);

    int closed = 0;
    foreach (var (name, path) in asked)
    {
      foreach (var p in Process.GetProcessesByName(name))
      {
        try
        {
          // Only instances without a main window are killed here. An app still showing a window,
          // for example one asking about unsaved work, is left running and is not counted as
          // closed.
          if (p.MainWindowHandle == IntPtr.Zero)
            p.Kill(); // no window → nothing was asked to save
        }
        catch
        {
          // Access denied: a protected process we don't own — nothing to do about it.
        }
        finally
        {
          p.Dispose();
        }
      }

      // A short pause gives killed processes time to disappear before the running check.
      Thread.Sleep(150);
      if (IsRunning(name))
        continue; // still open after the grace period — leave it be

      closed++;
      // An app counts as closed even when its path couldn't be read. Only apps with a readable,
      // existing path are recorded for reopening, so "closed" can be higher than the number of
      // entries in ClosedApps.
      if (path != null && File.Exists(path))
        snapshot.ClosedApps.Add(path);
    }
    return closed;
  }

  private static bool IsRunning(string processName)
  {
    var procs = Process.GetProcessesByName(processName);
    foreach (var p in procs)
      p.Dispose();
    return procs.Length > 0;
  }

  private static void Reopen(string path)
  {
    try
    {
      // An exe that was moved or deleted since closing is silently skipped.
      if (!File.Exists(path))
        return;
      // Through explorer.exe, not UseShellExecute: started this way the app is no
      // longer our child and outlives us.
      var info = new ProcessStartInfo();
      info.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
      // The path is quoted so paths with spaces reach explorer.exe as a single argument.
      info.Arguments = "\"" + path + "\"";
      info.UseShellExecute = false;
      Process.Start(info)?.Dispose();
    }
    catch (Exception ex)
    {
      Logger.Warn("Game Mode couldn't reopen " + Path.GetFileName(path) + ": " + ex.Message);
    }
  }

  // ---------- updates ----------

  private static bool PauseUpdates(GameModeSnapshot snapshot)
  {
    if (!SystemInfo.IsElevated)
      return false;
    // A pause expiry that is still in the future means updates are already paused. The step then
    // reports no change and doesn't record PausedUpdates, so switching off won't clear that pause.
    if (UpdatesPausedUntil() is DateTime existing && existing > DateTime.UtcNow)
      return false; // the user's own pause is already in effect — leave it alone

    // The start time is written as UTC in the same fixed format as the expiry. The end is 24 hours
    // after the start.
    string start = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    string end = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    bool ok = true;
    foreach (string value in UpdatePauseStarts)
      ok &= RegistryHelper.SetValue(UpdatePauseKey, value, start, Microsoft.Win32.RegistryValueKind.String);
    foreach (string value in UpdatePauseEnds)
      ok &= RegistryHelper.SetValue(UpdatePauseKey, value, end, Microsoft.Win32.RegistryValueKind.String);

    // The pause is recorded only if all six registry writes succeeded.
    snapshot.PausedUpdates = ok;
    return ok;
  }

  private static void ResumeUpdates()
  {
    // All six pause values are deleted, both the start and the end times.
    foreach (string value in UpdatePauseStarts.Concat(UpdatePauseEnds))
      RegistryHelper.DeleteValue(UpdatePauseKey, value);
  }

  // The expiry is read with the invariant culture and kept in UTC, so it compares
  // directly with DateTime.UtcNow.
  private static DateTime? UpdatesPausedUntil()
      => DateTime.TryParse(
           Convert.ToString(RegistryHelper.GetValue(UpdatePauseKey, "PauseUpdatesExpiryTime")),
           CultureInfo.InvariantCulture,
           DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
           out var until)
        ? until : null;

  // ---------- background services ----------

  private static bool StopBackground(GameModeSnapshot snapshot)
  {
    if (!SystemInfo.IsElevated)
      return false;
    foreach (string name in BackgroundServices)
    {
      // Only services that were running are stopped and recorded, so switching off starts only
      // what this session stopped.
      if (!ServiceIsRunning(name))
        continue;
      ServiceHelper.Stop(name);
      snapshot.StoppedServices.Add(name);
    }
    // The snapshot is new for each session, so this count reflects this step only.
    return snapshot.StoppedServices.Count > 0;
  }

  private static bool ServiceIsRunning(string serviceName) => ServiceHelper.IsRunning(serviceName);

  // ---------- games ----------

  /// <summary>
  /// Known game processes, plus any the user added. The watcher uses them to switch
  /// Game Mode on by itself when a game starts.
  /// </summary>
  private static readonly HashSet<string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
  {
    "valorant-win64-shipping", "cs2", "csgo", "league of legends",
    "fortniteclient-win64-shipping", "r5apex", "r5apex_dx12", "gta5", "gta5_enhanced",
    "gtav", "robloxplayerbeta", "minecraft.windows", "rocketleague", "overwatch",
    "cod", "modernwarfare", "blackops6", "dota2", "tslgame", "rainbowsix", "rainbowsix_dx11",
    "rdr2", "cyberpunk2077", "witcher3", "eldenring", "destiny2", "warframe.x64",
    "escapefromtarkov", "deadbydaylight-win64-shipping", "genshinimpact", "fc24", "fc25", "fc26",
    "forzahorizon5", "pubg", "thefinals", "marvel-win64-shipping", "helldivers2",
    "palworld-win64-shipping", "hogwartslegacy", "starfield", "baldursgate3", "bg3",
    "bg3_dx11", "sekiro", "re4", "naraka", "brawlhalla", "paladins", "smite", "rust",
    "rustclient", "dayz_x64", "arma3_x64", "squadgame", "enlisted", "warthunder",
    "aces", "worldoftanks", "wow", "ffxiv_dx11", "lostark", "pathofexile", "pathofexile_x64",
    "diablo iv", "hd-player", "ldplayer", "dnplayer",
  };

  private static HashSet<string> AllGames()
  {
    var all = new HashSet<string>(KnownGames, StringComparer.OrdinalIgnoreCase);
    // Added games are stored as file names with an extension. The extension is stripped here to
    // match Process.ProcessName, so "game.exe" matches a process named "game".
    foreach (string exe in Settings.Games)
      all.Add(Path.GetFileNameWithoutExtension(exe));
    return all;
  }

  /// <summary>The games the user added, as file names.</summary>
  public static IReadOnlyList<string> AddedGames => Settings.Games;

  public static bool AddGame(string exe)
  {
    string name = Path.GetFileName(exe).ToLowerInvariant();
    // The never-close check uses the name without its extension, the same form as the process
    // names in that set.
    if (name.Length == 0 || NeverClose.Contains(Path.GetFileNameWithoutExtension(name)))
      return false;
    if (Settings.Games.Contains(name, StringComparer.OrdinalIgnoreCase))
      return false;

    Settings.Games.Add(name);
    SettingsService.Save();
    return true;
  }

  public static void RemoveGame(string exe)
  {
    // Matching is exact apart from case, so callers pass the stored file name form, for example
    // "game.exe".
    Settings.Games.RemoveAll(g => string.Equals(g, exe, StringComparison.OrdinalIgnoreCase));
    SettingsService.Save();
  }

  public static string? RunningGame()
  {
    var games = AllGames();
    string? found = null;
    foreach (var p in Process.GetProcesses())
    {
      using (p)
      {
      try
      {
        // Every process is still visited after a match so each one gets disposed. Only the first
        // match is returned.
        if (found == null && games.Contains(p.ProcessName))
          found = p.ProcessName;
      }
      catch
      {
        // A process that exited or can't be read is simply skipped.
      }
      }
    }
    return found;
  }

  // ---------- auto watcher ----------

  private static readonly object WatcherGate = new();
  private static System.Threading.Timer? _watcher;
  private static int _quietChecks;

  public static void SyncWatcher()
  {
    lock (WatcherGate)
    {
      if (!Settings.Auto)
      {
        _watcher?.Dispose();
        _watcher = null;
        return;
      }
      // The first check comes 4 seconds after the watcher starts. Calling this again while Auto
      // stays on keeps the existing timer.
      _watcher ??= new System.Threading.Timer(_ => Watch(), null, 4000, 4000);
    }
  }

  private static int _watching;

  private static void Watch()
  {
    // Timer callbacks can overlap when a check runs longer than the 4-second period. The flag lets
    // only one check run at a time, and an overlapping tick just returns.
    if (Interlocked.Exchange(ref _watching, 1) == 1)
      return;
    try
    {
      if (!Settings.Auto)
        return;

      if (RunningGame() != null)
      {
        // A game seen again resets the countdown, so a restart within the window keeps Game Mode
        // on.
        _quietChecks = 0;
        if (!IsOn)
          Activate(byAuto: true);
      }
      else if (Settings.Active is { ByAuto: true })
      {
        // Wait a couple of checks before switching off, so a game restarting doesn't thrash.
        if (++_quietChecks >= 3)
        {
          _quietChecks = 0;
          Deactivate();
        }
      }
    }
    catch (Exception ex)
    {
      Logger.Error("GameModeService.Watch", ex);
    }
    finally
    {
      Interlocked.Exchange(ref _watching, 0);
    }
  }

  // Processes that must never be closed even if someone adds them — killing these
  // would end the session or leave the PC unusable until you sign back in.
  private static readonly HashSet<string> NeverClose = new(StringComparer.OrdinalIgnoreCase)
  {
    "aldalor", "explorer", "dwm", "csrss", "winlogon", "lsass", "services", "svchost",
    "system", "idle", "applicationframehost", "systemsettings", "textinputhost",
    "shellexperiencehost", "searchhost", "startmenuexperiencehost", "lockapp", "taskmgr",
    "sihost", "ctfmon", "fontdrvhost", "runtimebroker", "securityhealthsystray",
    "nvcontainer", "nvidia overlay", "amdrssrcext", "radeonsoftware", "audiodg",
    "obs64", "obs32", "obs", "streamlabs obs", "vgc", "vgtray", "easyanticheat",
    "easyanticheat_eos", "beservice", "riotclientservices", "riotclientux",
    "riotclientuxrender", "steam", "steamwebhelper", "epicgameslauncher", "battle.net",
    "eadesktop", "upc", "galaxyclient", "launcher", "parsecd", "parsec",
  };
}
