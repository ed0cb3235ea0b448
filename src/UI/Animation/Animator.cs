using System.Diagnostics;
using AldaLor.Core;

namespace AldaLor.UI.Animation;

/// <summary>
/// One shared timer drives every animation in the app. 15 ms is close enough to 60 fps to
/// read as smooth; the timer stops as soon as nothing is running.
/// </summary>
internal static class Animator
{
    private static readonly Dictionary<object, Tween> Active = [];
    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static System.Windows.Forms.Timer? _timer;

    /// <summary>
    /// False when the animations setting is off: every animated state collapses to its
    /// final value with no intermediate step and no timer running.
    /// </summary>
    internal static bool Enabled => AldaLor.Services.SettingsService.Current.Animations;

    /// <summary>
    /// Animate <paramref name="key"/> from <c>from</c> to <c>to</c> over <paramref name="durationMs"/>.
    /// Starting a new run for an existing key replaces it - the old tween is dropped silently,
    /// so its <c>done</c> never fires. That is deliberate: reversing a slide cancels the
    /// slide-in rather than queueing it.
    /// </summary>
    internal static void Run(object key, int durationMs, Action<double> step,
                             Func<double, double>? ease = null, Action? done = null,
                             int delayMs = 0, System.Windows.Forms.Control? owner = null)
    {
        // Any earlier run for this key is removed first, so even an instant run cancels the old
        // tween and its done callback.
        lock (Gate) Active.Remove(key);
        if (!Enabled || durationMs <= 0)
        {
            // With zero duration but a delay, the final value still waits for the delay; with
            // animations off the delay is skipped too.
            if (delayMs > 0 && Enabled)
            {
                Delay(key, delayMs, () => { step(1); done?.Invoke(); }, owner);
                return;
            }
            step(1);
            done?.Invoke();
            return;
        }
        var tween = new Tween
        {
            Owner = owner,
            StartMs = Clock.Elapsed.TotalMilliseconds + delayMs,
            DurationMs = durationMs,
            Ease = ease ?? Easing.OutCubic,
            Step = step,
            Done = done,
        };
        lock (Gate) Active[key] = tween;
        EnsureTimer();
    }

    /// <summary>A tween that never ends, on the same clock as everything else.</summary>
    internal static void Loop(object key, System.Windows.Forms.Control owner, Action<double> step)
    {
        var tween = new Tween
        {
            Owner = owner,
            StartMs = Clock.Elapsed.TotalMilliseconds,
            DurationMs = double.MaxValue,
            Ease = Easing.Linear,
            Step = step,
            Loop = true,
        };
        lock (Gate) Active[key] = tween;
        EnsureTimer();
    }

    /// <summary>
    /// Call <paramref name="action"/> once, <paramref name="delayMs"/> from now, using the
    /// shared clock and the main-thread guarantee - never a System.Threading.Timer, whose
    /// callback lands on a pool thread.
    /// </summary>
    internal static void Delay(object key, int delayMs, Action action,
                               System.Windows.Forms.Control? owner = null)
    {
        var tween = new Tween
        {
            Owner = owner,
            StartMs = Clock.Elapsed.TotalMilliseconds + delayMs,
            DurationMs = 1,
            Ease = Easing.Linear,
            Step = _ => { },
            Done = action,
        };
        lock (Gate) Active[key] = tween;
        EnsureTimer();
    }

    /// <summary>Cancel without completing. Used when the owner is hidden or disposed mid-flight.</summary>
    internal static void Stop(object key)
    {
        lock (Gate) Active.Remove(key);
    }

    internal static bool IsRunning(object key)
    {
        lock (Gate) return Active.ContainsKey(key);
    }

    private sealed class Tween
    {
        public required System.Windows.Forms.Control? Owner { get; init; }
        public required double StartMs { get; init; }
        public required double DurationMs { get; init; }
        public required Func<double, double> Ease { get; init; }
        public required Action<double> Step { get; init; }
        public Action? Done { get; init; }
        public bool Loop { get; init; }
    }

    /// <summary>Ticks fired since launch.</summary>
    internal static int Frames { get; private set; }

    private static void EnsureTimer()
    {
        if (_timer is null)
        {
            _timer = new System.Windows.Forms.Timer { Interval = 15 };
            _timer.Tick += (_, _) => Tick();
        }
        if (!_timer.Enabled) _timer.Start();
    }

    /// <summary>
    /// Runs on the UI thread only: <see cref="System.Windows.Forms.Timer"/>'s Tick is
    /// guaranteed to fire on the message-loop thread, so no Invoke is needed and there is
    /// no torn read of a tween's fields.
    /// </summary>
    private static void Tick()
    {
        ++Frames;
        var now = Clock.Elapsed.TotalMilliseconds;
        KeyValuePair<object, Tween>[] snapshot;
        // Callbacks run on a copy taken under the lock, so a step or done that starts or stops
        // tweens does not change the dictionary while it is iterated.
        lock (Gate) snapshot = [.. Active];

        foreach (var (key, tween) in snapshot)
        {
            // A step earlier in this pass may have replaced or stopped this key; the stale tween
            // must not run.
            if (!IsCurrent(key, tween)) continue; // replaced mid-iteration

            // Drop tweens whose owner was disposed, without touching the control.
            if (tween.Owner?.IsDisposed == true) { Stop(key); continue; }
            if (now < tween.StartMs) continue;
            try
            {
                if (tween.Loop)
                {
                    tween.Step((now - tween.StartMs) / 1000d); // seconds; an indeterminate bar wants a phase
                    continue;
                }
                // Clamped against the wall clock rather than accumulated per tick: a paused
                // machine, a GC stall or a loaded UI thread would otherwise stretch the run.
                var t = Math.Clamp((now - tween.StartMs) / tween.DurationMs, 0, 1);
                tween.Step(tween.Ease(t));
                if (t < 1) continue;
                // Removes only this exact tween: done callbacks run after removal, and a step that
                // started a new run for the same key keeps it.
                lock (Gate) if (Active.TryGetValue(key, out var t2) && ReferenceEquals(t2, tween)) Active.Remove(key);
                tween.Done?.Invoke();
            }
            catch (Exception ex)
            {
                Stop(key); // a failing step is stopped so it is not logged on every tick
                Logger.Error($"Animator.Tick({key})", ex);
            }
        }

        // Stopping the timer when idle means no ticks fire until EnsureTimer restarts it.
        lock (Gate) if (Active.Count == 0) _timer?.Stop();
    }

    private static bool IsCurrent(object key, Tween tween)
    {
        lock (Gate) return Active.TryGetValue(key, out var t) && ReferenceEquals(t, tween);
    }
}
