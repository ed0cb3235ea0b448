namespace AldaLor.UI.Controls;

/// <summary>The small coloured tag on a <see cref="TweakRow"/>: green, amber or red.</summary>
internal enum TweakTag { Safe, Advanced, Risky }
