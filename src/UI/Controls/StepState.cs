namespace AldaLor.UI.Controls;

/// <summary>Where one step of a running task stands, as its checklist row shows it.</summary>
internal enum StepState { Waiting, Running, Done, Skipped }
