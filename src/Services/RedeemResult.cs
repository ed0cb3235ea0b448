using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>What came of typing a key into the unlock box, with how much it opened.</summary>
internal sealed record RedeemResult(RedeemStatus Status, ThemePack? Pack = null, int Count = 0, int Skins = 0,
    int Medals = 0, bool Levels = false);
