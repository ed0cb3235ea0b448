namespace AldaLor.Core;

/// <summary>Reads and changes the boot loader's settings through bcdedit (needs administrator rights).</summary>
internal static class BootConfigHelper
{
    /// <summary>Sets one setting of the current boot entry; throws when bcdedit refuses.</summary>
    internal static void Set(string name, string value)
    {
        var (code, output) = CommandRunner.Run("bcdedit.exe", $"/set {{current}} {name} {value}", 60000);
        if (code != 0)
            throw new InvalidOperationException($"bcdedit /set {name} {value}: {output.Trim()}");
    }

    internal static bool? IsLegacyBootMenu() => Is("bootmenupolicy", "Legacy");

    internal static bool? IsHypervisorOff() => Is("hypervisorlaunchtype", "Off");

    internal static bool? IsDataExecutionPreventionOff() => Is("nx", "AlwaysOff");

    /// <summary>
    /// Whether the current boot entry has the setting at that value; null when bcdedit could not
    /// be read (no administrator rights). A setting that is not listed has its default, never the value asked.
    /// </summary>
    private static bool? Is(string name, string value)
    {
        var (code, output) = CommandRunner.Run("bcdedit.exe", "/enum {current}", 60000);
        if (code != 0)
            return null;
        return output.Split('\n')
            .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Any(words => words.Length == 2
                          && words[0].Equals(name, StringComparison.OrdinalIgnoreCase)
                          && words[1].Equals(value, StringComparison.OrdinalIgnoreCase));
    }
}
