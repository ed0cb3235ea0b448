namespace AldaLor.UI.Animation;

/// <summary>
/// One animatable value per owner. To() while a run is in flight is common (hover in,
/// hover out, in again), so the new run always starts from the current <see cref="Value"/>
/// rather than restarting at whatever the target was - otherwise a quick mouse flick
/// visibly pops.
/// </summary>
internal sealed class Fader
{
    private readonly System.Windows.Forms.Control _owner;
    private readonly int _durationMs;
    private double _target;

    internal Fader(System.Windows.Forms.Control owner, int durationMs = 150, double initial = 0)
    {
        _owner = owner;
        _durationMs = durationMs;
        Value = initial;
        _target = initial;
    }

    internal double Value { get; private set; }

    internal void To(double target)
    {
        // Repeated To calls toward the same target do not restart the run.
        if (Math.Abs(target - _target) < 0.0001) return;
        _target = target;
        var from = Value;
        // Distance-proportional duration: a short hop settles quickly, a full swing keeps
        // its full travel time.
        var duration = Math.Max((int)(_durationMs * Math.Abs(target - from)), 1);
        // Keyed by `this`, not `_owner`: two Faders on the same control are independent
        // values and must not cancel each other.
        Animator.Run(this, duration, p =>
        {
            // from and target are captured per run, so a newer To() starts from wherever this one
            // left Value.
            Value = from + (target - from) * p;
            if (!_owner.IsDisposed) _owner.Invalidate();
        }, owner: _owner);
    }

    /// <summary>Jumps to <paramref name="value"/> at once, cancelling any run, and repaints.</summary>
    internal void Snap(double value)
    {
        Animator.Stop(this);
        Value = value;
        _target = value;
        if (!_owner.IsDisposed) _owner.Invalidate();
    }
}
