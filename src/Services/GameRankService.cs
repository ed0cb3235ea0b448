/*
 * Records pairing a game name and genre with three hardware requirement tiers.
 */
using AldaLor.Core;

namespace AldaLor.Services;

internal sealed record GameSpec(string Name, Text Genre, GameTier Minimum, GameTier Recommended, GameTier High);
internal sealed record GameTier(int Cpu, int Gpu, int RamGb, Text Label);
