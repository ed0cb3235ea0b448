namespace AldaLor.Services;

/// <summary>What kind of thing the shredder removes; results are listed in this order.</summary>
internal enum EraseKind { Directory, File, RegistryKey }

/// <summary>One thing to destroy: where it is, how it is shown, and what it weighs on disk.</summary>
internal sealed class EraseTarget
{
    internal EraseKind Kind { get; init; }
    /// <summary>The full path; for a registry key, with the full hive name.</summary>
    internal string Path { get; init; } = string.Empty;
    internal string Display { get; init; } = string.Empty;
    /// <summary>Zero for registry keys.</summary>
    internal long SizeBytes { get; init; }
    /// <summary>HKCU or HKLM, for registry keys only.</summary>
    internal string? RegistryHive { get; init; }
}
