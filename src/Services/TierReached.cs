namespace AldaLor.Services;

/// <summary>The highest of a game's requirement tiers this PC fully meets, lowest first.</summary>
internal enum TierReached { None, Minimum, Recommended, High }
