namespace AldaLor.Core;

/// <summary>Windows restore points, made before the app changes many things at once.</summary>
internal static class RestorePointHelper
{
    /// <summary>
    /// Asks Windows for a restore point. False when Windows refused: System Protection off or no
    /// administrator rights.
    /// </summary>
    internal static bool Create(string description)
    {
        var output = CommandRunner.PowerShellScript(
            $"Checkpoint-Computer -Description '{description.Replace("'", "''")}' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop; 'created'",
            300000);
        var made = output.Contains("created");
        Logger.Info($"Restore point \"{description}\": {(made ? "made" : "not made")}");
        return made;
    }
}
