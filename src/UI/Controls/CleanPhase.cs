namespace AldaLor.UI.Controls;

/// <summary>What the cleaner board is doing: waiting for a choice, reading the disk, or deleting.</summary>
internal enum CleanPhase { Ready, Looking, Cleaning }
