namespace AldaLor.Services;

/// <summary>One fact about the PC: a label and its value, already formatted for display.</summary>
internal sealed record HardwareEntry(string Label, string Value);

/// <summary>A titled group of <see cref="HardwareEntry"/> rows: CPU, GPU, RAM, screen...</summary>
internal sealed record HardwareSection(string Title, IReadOnlyList<HardwareEntry> Entries);
