namespace AldaLor.Services;

/// <summary>What drifts behind the cards of a theme: the default shadows or a pack's own weather.</summary>
internal enum AmbientStyle { Shadows, Aura, Distortion, Embers, Psychic, Snow, Stars, Wind }
