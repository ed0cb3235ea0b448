/*
 * Checks that settings survive a save and load, that a broken settings file gives the defaults,
 * that errors reach the log file, and that the small wrappers over memory status, commands,
 * services, the registry and data protection behave as expected. Only CoreTests joins the
 * "settings" collection, because it rewrites the settings file under the test home. Each of the
 * other classes runs on its own.
 */
using System.IO;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;
using Microsoft.Win32;

namespace AldaLor.Tests;

[Collection("settings")]
public class CoreTests : TestHost
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // Loading first gives a known Current, which the test then changes and saves.
        SettingsService.Load();
        SettingsService.Current.ShowRiskyTweaks = true;
        SettingsService.Current.Language = Language.PortugueseBrazil;
        SettingsService.Current.History.Add(new ChangeRecord { Kind = "test", TitleEn = "t" });
        SettingsService.Save();

        // Loading again reads the values back from the file rather than keeping the object that
        // was changed.
        SettingsService.Load();
        Assert.True(SettingsService.Current.ShowRiskyTweaks);
        Assert.Equal(Language.PortugueseBrazil, SettingsService.Current.Language);
        Assert.Contains(SettingsService.Current.History, r => r.Kind == "test");
        // The settings file lies under the test home's data folder, never in the real profile.
        Assert.StartsWith(Path.Combine(TestHost.Home, "data"), AppPaths.SettingsFile);
    }

    [Fact]
    public void BrokenSettingsFileGivesTheDefaults()
    {
        AppPaths.EnsureCreated();
        // The file is not valid JSON. Load is expected to fall back to the defaults, with
        // Assistant on and an empty history, instead of throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        SettingsService.Load();
        Assert.True(SettingsService.Current.Assistant);
        Assert.Empty(SettingsService.Current.History);
    }

    [Fact]
    public void LoggerWritesTheLogFile()
    {
        Logger.Error("core test failure", new InvalidOperationException("boom"));
        var log = File.ReadAllText(AppPaths.LogFile);
        // The log line holds the level, the message, and then the exception's type and message.
        Assert.Contains("[ERROR] core test failure: System.InvalidOperationException: boom", log);
    }
}

public class NativeTests : TestHost
{
    [Fact]
    public void MemoryStatusComesThroughTheStandInLibrary()
    {
        var status = Native.GetMemoryStatus();
        Assert.NotNull(status);
        var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        // /proc/meminfo gives MemTotal in kB, so the last numeric token times 1024 is the byte
        // count: for example, 16384000 kB gives 16777216000 bytes for TotalPhys.
        Assert.Equal(ulong.Parse(memTotal.Split(' ').Last(s => s.Length > 0 && char.IsDigit(s[0]))) * 1024, status.Value.TotalPhys);
        // MemoryLoad is a percentage, so it is expected to be from 1 to 100.
        Assert.InRange(status.Value.MemoryLoad, 1u, 100u);
    }
}

public class CommandTests : TestHost
{
    [Fact]
    public void RunReadsTheOutputAndExitCodeOfAStandInCommand()
    {
        // Querying a service that does not exist gives a nonzero exit code and FAILED 1060 in the
        // output.
        var (code, output) = CommandRunner.Run("sc.exe", "query \"NoSuchService\"");
        Assert.NotEqual(0, code);
        Assert.Contains("FAILED 1060", output);

        // A command that cannot be started returns -1 and empty output instead of throwing.
        Assert.Equal((-1, ""), CommandRunner.Run("no-such-command.exe", ""));
    }

    [Fact]
    public void ServiceHelperStopsDisablesAndReadsTheStartValue()
    {
        ServiceHelper.Stop("Spooler");
        ServiceHelper.SetStartupType("Spooler", ServiceStartupType.Disabled);
        ServiceHelper.Start("Spooler"); // refused while disabled
        Assert.False(ServiceHelper.IsRunning("Spooler"));
        // The service Start value is 4 for Disabled and, further down, 2 for Automatic.
        Assert.Equal(4, ServiceHelper.GetStartValue("Spooler"));

        ServiceHelper.SetStartupType("Spooler", ServiceStartupType.Automatic);
        ServiceHelper.Start("Spooler");
        Assert.True(ServiceHelper.IsRunning("Spooler"));
        Assert.Equal(2, ServiceHelper.GetStartValue("Spooler"));
        // A service with no such key gives null, not a number.
        Assert.Null(ServiceHelper.GetStartValue("NoSuchService"));
    }
}

public class RegistryTests : TestHost
{
    /// <summary>
    /// A GUID in the key name gives each run its own key, so values from earlier runs can't be read
    /// back.
    /// </summary>
    private static readonly string Key = @"HKEY_CURRENT_USER\Software\AldaLorTests\" + Guid.NewGuid().ToString("N");

    [Fact]
    public void RegistryOpsApplyAndRevertThroughTheTweakEngine()
    {
        // Each op gives a key, a value name, the value to apply and the value to restore. Policy
        // has no value to restore, and after the revert it is expected to be gone.
        var tweak = new TweakDefinition
        {
            Id = "test.registry",
            RegistryOps = new[] { new RegistryOp(Key, "Delay", "0", "400"), new RegistryOp(Key, "Throttle", -1, 10), new RegistryOp(Key, "Policy", 0) },
        };
        // Before Apply, the values don't hold the applied data, so the state reads as off.
        Assert.False(TweakEngine.GetState(tweak));

        TweakEngine.Apply(tweak);
        Assert.True(TweakEngine.GetState(tweak));
        Assert.Equal("0", RegistryHelper.GetValue(Key, "Delay"));
        Assert.Equal(-1, RegistryHelper.GetValue(Key, "Throttle"));

        TweakEngine.Revert(tweak);
        Assert.False(TweakEngine.GetState(tweak));
        Assert.Equal("400", RegistryHelper.GetValue(Key, "Delay"));
        Assert.Equal(10, RegistryHelper.GetValue(Key, "Throttle"));
        Assert.Null(RegistryHelper.GetValue(Key, "Policy"));
    }

    [Fact]
    public void SubKeysAreCreatedAndDeletedAsATree()
    {
        // An empty value name sets the key's default value, and the nested Tree and InprocServer32
        // keys are created on the way.
        Assert.True(RegistryHelper.SetValue(Key + @"\Tree\InprocServer32", string.Empty, string.Empty));
        Assert.True(RegistryHelper.SubKeyExists(Key + @"\Tree\InprocServer32"));
        // Deleting Tree removes InprocServer32 under it as well.
        RegistryHelper.DeleteSubKeyTree(Key + @"\Tree");
        Assert.False(RegistryHelper.SubKeyExists(Key + @"\Tree"));
        // Reading from a key that does not exist gives null rather than an exception.
        Assert.Null(RegistryHelper.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AldaLorTests\Missing", "x"));
    }
}

public class DpapiTests : TestHost
{
    [Fact]
    public void SealedBytesOpenOnlyWithTheSameEntropy()
    {
        var data = System.Text.Encoding.UTF8.GetBytes("remembered unlock");
        // The sealed bytes are expected to differ from the input.
        var sealedBytes = Dpapi.Protect(data, new byte[16]);
        Assert.NotEqual(data, sealedBytes);
        Assert.Equal(data, Dpapi.Unprotect(sealedBytes, new byte[16]));
        // Entropy that differs from the entropy used to seal makes Unprotect throw a
        // CryptographicException.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Dpapi.Unprotect(sealedBytes, new byte[] { 1 }));
    }
}
