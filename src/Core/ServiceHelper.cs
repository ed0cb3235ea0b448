using System;
using System.Text.RegularExpressions;

namespace AldaLor.Core;

/// <summary>How a Windows service starts; the numbers are its registry Start value.</summary>
internal enum ServiceStartupType
{
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}

/// <summary>
/// Starts, stops and configures Windows services through sc.exe. None of these throw: a service
/// that is missing or refuses is logged and left as it was.
/// </summary>
internal static class ServiceHelper
{
    internal static void Start(string name) => CommandRunner.Run("sc.exe", $"start \"{name}\"");

    internal static void Stop(string name) => CommandRunner.Run("sc.exe", $"stop \"{name}\"");

    /// <summary>sc query prints "STATE : 4  RUNNING" for a running service.</summary>
    internal static bool IsRunning(string name) =>
        CommandRunner.Run("sc.exe", $"query \"{name}\"").Output.IndexOf("RUNNING", StringComparison.Ordinal) >= 0;

    internal static void SetStartupType(string name, ServiceStartupType type)
    {
        var start = type switch { ServiceStartupType.Automatic => "auto", ServiceStartupType.Manual => "demand", _ => "disabled" };
        CommandRunner.Run("sc.exe", $"config \"{name}\" start= {start}");
    }

    /// <summary>
    /// The service's raw Start value (2 automatic, 3 manual, 4 disabled) as sc qc prints it in
    /// "START_TYPE : 4   DISABLED", or null when the service is missing.
    /// </summary>
    internal static int? GetStartValue(string name)
    {
        var match = Regex.Match(CommandRunner.Run("sc.exe", $"qc \"{name}\"").Output, @"START_TYPE\s*:\s*(\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }
}
