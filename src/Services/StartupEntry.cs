/*
 * Positional record bundling one startup item's identifiers, command, source and enabled flags.
 */
namespace AldaLor.Services;

internal sealed record StartupEntry(
    string Id,
    string Name,
    string DisplayName,
    string Publisher,
    string Command,
    string ExePath,
    StartupSource Source,
    bool Enabled,
    bool BetterKept);
