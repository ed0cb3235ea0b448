namespace AldaLor.Services;

/// <summary>The hat the mascot wears during a seasonal event.</summary>
internal enum EventCostume { None, WitchHat, TopHat, SantaHat }
