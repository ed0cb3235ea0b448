namespace AldaLor.Services;

/// <summary>Where a program that starts with Windows is registered.</summary>
internal enum StartupSource { UserRegistry, MachineRegistry, MachineRegistry32, UserFolder, CommonFolder }
