namespace AldaLor.UI.Controls;

/// <summary>How a <see cref="ChatButton"/> is painted: filled on the accent, outlined, or a soft chip.</summary>
internal enum ChatButtonStyle { Filled, Outline, Small, SmallFilled, Quiet, Chip, Text }
