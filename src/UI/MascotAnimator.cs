using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using AldaLor.Services;
using Timer = System.Windows.Forms.Timer;

namespace AldaLor.UI;

/// <summary>
/// Shared idle animation for the mascot: gentle hover, random blinks, breathing glow.
///
/// Subscribers are driven by one app-wide timer. It ticks at the frame rate while at least one
/// mascot is visible on a visible, non-minimized form, and drops to a slow idle rate otherwise.
/// Only each mascot's dirty rectangle is invalidated, and only when its frame has changed.
///
/// The AnimateMascot setting turns it off: every animation value collapses to its resting state.
/// </summary>
internal static class MascotAnimator
{
    private const double FloatPeriod = 3.2;
    // every third blink cycle blinks twice in quick succession
    private const double BlinkPeriod = 4.6;
    private const double BlinkLength = 0.14;
    private const double GlowPeriod = 2.6;
    private const int FrameMs = 31;                   // ~30 fps
    private const int IdleMs = 400;                   // ~3 fps: catches visibility/blink flips

    internal static bool Enabled => SettingsService.Current.AnimateMascot;

    /// <summary>Counts nested excitement requests; while any is active the glow pulses three times faster.</summary>
    internal static void SetExcited(bool excited) =>
        _excited = Math.Max(_excited + (excited ? 1 : -1), 0);

    /// <summary>One continuous clock from static start means screens built mid-way start in phase.</summary>
    private static double Seconds => Clock.Elapsed.TotalSeconds;

    /// <summary>Vertical offset (px) for the hover effect — sine so it eases in and out at the ends.</summary>
    internal static int Float(int amplitude)
    {
        if (!Enabled) return 0;
        return (int)Math.Round(Math.Sin(Seconds * 2 * Math.PI / FloatPeriod) * amplitude);
    }

    /// <summary>Mostly open, with brief eyelids every few seconds.</summary>
    internal static MascotPose Pose
    {
        get
        {
            if (!Enabled) return MascotPose.Open;
            double phase = Seconds % BlinkPeriod;
            // Every third cycle index (0, 1, 2, 0…) gets a second blink. With a 4.6 s period,
            // seconds 9.2 to 13.8 are one such cycle, with blinks at phases 0 to 0.14 and 0.3 to
            // 0.44.
            bool doubleBlink = (int)(Seconds / BlinkPeriod) % 3 == 2;
            bool blinking = phase < BlinkLength ||
                (doubleBlink && phase > 0.3 && phase < 0.44);
            return blinking ? MascotPose.Blink : MascotPose.Open;
        }
    }

    /// <summary>Glow intensity, 0..1 in steps of 0.1 — a slow in-and-out pulse.</summary>
    internal static double Glow
    {
        get
        {
            if (!Enabled) return 0.5;
            // Dividing the period by three gives an excited pulse every 2.6 / 3 ≈ 0.87 s.
            double period = _excited > 0 ? GlowPeriod / 3 : GlowPeriod;
            // The sine is mapped from -1..1 to 0..1, then rounded to tenths. For example, a sine
            // of 0.37 gives 0.685, which becomes 0.7.
            return Math.Round((0.5 + 0.5 * Math.Sin(Seconds * 2 * Math.PI / period)) * 10) / 10;
        }
    }

    private sealed class Subscriber
    {
        public Subscriber(Control control, Func<Rectangle> dirtyRect, int floatAmplitude, bool usesGlow)
        {
            Control = control;
            DirtyRect = dirtyRect;
            FloatAmplitude = floatAmplitude;
            UsesGlow = usesGlow;
            // Starting bob at int.MinValue and glow at -1 gives a tuple that no real frame can
            // equal, so the first visible tick always repaints.
            Last = (int.MinValue, MascotPose.Open, -1.0);  // matches no frame: first tick always repaints
        }
        internal Control Control { get; }
        internal Func<Rectangle> DirtyRect { get; }
        internal int FloatAmplitude { get; }
        internal bool UsesGlow { get; }
        internal (int bob, MascotPose pose, double glow) Last { get; set; }
    }

    private static readonly List<Subscriber> Subscribers = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Registers a mascot control for the shared animation. <paramref name="dirtyRect"/> returns
    /// the region to repaint when the mascot changes (empty to skip), <paramref name="floatAmplitude"/>
    /// is the hover amplitude (0 = the control doesn't hover) and <paramref name="glow"/> makes it
    /// follow Glow.
    /// </summary>
    internal static void Attach(Control control, Func<Rectangle> dirtyRect,
        int floatAmplitude = 0, bool glow = true)
    {
        Subscribers.Add(new Subscriber(control, dirtyRect, floatAmplitude, glow));
        // Disposal removes every entry for this control, including duplicates from repeated Attach
        // calls.
        control.Disposed += (_, _) => Subscribers.RemoveAll(s => ReferenceEquals(s.Control, control));
        // The first Attach creates the one shared timer. Later calls only add subscribers.
        if (_timer != null) return;
        _timer = new Timer { Interval = FrameMs };
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
    }

    /// <summary>
    /// Invalidates every mascot's dirty rect right now — called after the animation setting flips,
    /// since the timer no longer repaints while animation is off and the last animated frame
    /// would otherwise stay on screen.
    /// </summary>
    internal static void RefreshAll()
    {
        // The list is copied before looping because a Disposed handler can remove entries during
        // the loop.
        foreach (Subscriber c in Subscribers.ToArray())
            if (!c.Control.IsDisposed && c.Control.IsHandleCreated)
            {
                Rectangle r = c.DirtyRect();
                if (!r.IsEmpty)
                    c.Control.Invalidate(r);
            }
    }

    private static void OnTick()
    {
        if (!Enabled || Subscribers.Count == 0)
        {
            // While disabled or with no subscribers the timer keeps running at the idle rate, so
            // re-enabling picks up again without a new Attach.
            _timer.Interval = IdleMs;
            return;
        }
        // Pose and glow are read once per tick so every mascot in a frame shows the same values.
        MascotPose pose = Pose;
        double glow = Glow;
        bool anyVisible = false;

        // A snapshot guards against subscribers being removed while invalidating.
        foreach (Subscriber s in Subscribers.ToArray())
        {
            Control c = s.Control;
            if (c.IsDisposed || !c.IsHandleCreated || !c.Visible) continue;
            Form? form = c.FindForm();
            // Minimized window: repaints can't be seen, so treat it as not visible.
            if (form is null || !form.Visible || form.WindowState == FormWindowState.Minimized) continue;
            anyVisible = true;
            (int, MascotPose, double) frame = (s.FloatAmplitude > 0 ? Float(s.FloatAmplitude) : 0, pose,
                s.UsesGlow ? glow : 0);
            // Tuple equality compares bob, pose and glow, so an unchanged frame skips the
            // Invalidate. Glow rounded to tenths keeps this from repainting every tick.
            if (frame == s.Last) continue;
            s.Last = frame;
            Rectangle r = s.DirtyRect();
            if (!r.IsEmpty)
                c.Invalidate(r);
        }

        // The interval drops to the idle rate when nothing is visible, and returns to the frame
        // rate as soon as one mascot shows.
        _timer.Interval = anyVisible ? FrameMs : IdleMs;
    }

    private static Timer? _timer;
    private static int _excited;
}
