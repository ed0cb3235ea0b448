namespace AldaLor.UI;

/// <summary>Which frame of the mascot to draw: eyes open, mid-blink, or resting (older chat faces).</summary>
internal enum MascotPose { Open, Blink, Idle }
