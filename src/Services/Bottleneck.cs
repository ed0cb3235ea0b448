namespace AldaLor.Services;

/// <summary>The part that holds a PC back from a game's next tier; None when nothing does.</summary>
internal enum Bottleneck { None, Cpu, Gpu, Ram }
