namespace AldaLor.UI.Animation;

/// <summary>Pure curves that map a linear t (0..1) onto an eased 0..1. No state, no allocation.</summary>
internal static class Easing
{
    /// <summary>The straight line every other curve deviates from - for timing, not motion.</summary>
    internal static double Linear(double t) => t;

    /// <summary>
    /// The default everywhere in the app: fast arrival, calm finish, no overshoot.
    /// Nothing should look like it bounced - this is a utility.
    /// </summary>
    internal static double OutCubic(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>Sharper deceleration for elements that travel far (slide-out).</summary>
    internal static double OutQuint(double t) => 1 - Math.Pow(1 - t, 5);

    /// <summary>Used for state that alternates (on/off), where the round trip is worth a beat.</summary>
    internal static double InOutCubic(double t) =>
        t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    /// <summary>
    /// Mild overshoot, for slide-ins that should feel physical rather than mechanical.
    /// Small factor: this must not look playful.
    /// </summary>
    internal static double OutBack(double t) =>
        1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
}
