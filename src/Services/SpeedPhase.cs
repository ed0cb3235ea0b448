namespace AldaLor.Services;

/// <summary>The speed test's phases, in the order they run.</summary>
internal enum SpeedPhase { Connecting, Ping, Download, Upload, Done }
