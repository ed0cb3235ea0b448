using Microsoft.Win32;

namespace AldaLor.Core;

/// <summary>
/// One registry value a tweak sets: OnValue when applied, OffValue when reverted, or deleted on
/// revert when OffValue is null. An int is written as a DWORD and a string as a string.
/// </summary>
internal sealed record RegistryOp(string Path, string Name, object? OnValue, object? OffValue = null)
{
    internal RegistryValueKind Kind { get; init; } = OnValue is string ? RegistryValueKind.String : RegistryValueKind.DWord;
}
