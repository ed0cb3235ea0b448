/*
 * Tests licence activation, the access prompt, the online status check, update notices and theme
 * keys against a local HTTP server. StandIns starts that server once, on a free loopback port, and
 * points the status and licence URLs at it through environment variables. Publish writes the
 * status file the server hands out. The dialog tests fill private fields by reflection, click, and
 * pump messages until an error label shows text.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using AldaLor.Services;
using AldaLor.UI.Controls;
using AldaLor.UI.Dialogs;
using StubServer;

namespace AldaLor.Tests;

/// <summary>The licence, status and update stand-ins, started once in this process on a free port.</summary>
internal static class StandIns
{
    /// <summary>
    /// Set up once, on the first use of StandIns. Tests read it with "_ = StandIns.Server" to make
    /// sure the server is running before they go on.
    /// </summary>
    internal static readonly Server Server = Start();

    private static Server Start()
    {
        // Binding to port 0 makes the system pick a free port. The listener is stopped right away
        // so the server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new Server(port);
        server.Start();
        // Points both the status and the licence URLs at the same server.
        Environment.SetEnvironmentVariable("ALDALOR_STATUS_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("ALDALOR_LICENSE_URL", server.BaseUrl);
        return server;
    }

    /// <summary>Publishes a status on the stand-in site.</summary>
    internal static void Publish(string minVersion, object? latest = null)
    {
        // Touching Server makes sure it has started and the URLs are set before the file is
        // written.
        _ = Server;
        Directory.CreateDirectory(Path.GetDirectoryName(Server.StatusFile)!);
        File.WriteAllText(Server.StatusFile, JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = "9.0.0", ["minVersion"] = minVersion, ["downloadUrl"] = "https://download-page.example/", ["latest"] = latest,
        }));
    }
}

[Collection("settings")]
public class LicenceTests : TestHost
{
    [Fact]
    public void TheLicenceServerRefusesTheCodeAndTheDialogSaysSo()
    {
        _ = StandIns.Server;
        SettingsService.Load();
        LicenseService.Load();
        using var thread = new ThisThread();
        using var dialog = new ActivationDialog();
        dialog.Show();
        T Field<T>(string name) => (T)typeof(ActivationDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
        Field<InputBox>("_key").Value = "K7QM-2XPA-9RTC-HW4N";
        Field<SoftButton>("_activate").PerformClick();
        var error = Field<Label>("_error");
        // Pumps messages up to 500 times, 10 ms apart (about 5 s), until the activation answer
        // shows in the error label.
        for (var i = 0; i < 500 && error.Text.Length == 0; i++) { Application.DoEvents(); Thread.Sleep(10); }

        Assert.Equal("Code not found. Check it in My account on the site.", error.Text);
        Assert.False(LicenseService.IsActivated);
        // After a reload the licence is still not active, so a refused code leaves nothing saved.
        LicenseService.Load();
        Assert.False(LicenseService.IsActivated);
    }

    [Fact]
    public void TheAccessPromptRefusesWrongPasswordsAndLocksAfterTheThird()
    {
        SettingsService.Load();
        SettingsService.Current.AccessFailures = 0;
        SettingsService.Current.AccessLockedUntilUtc = null;
        using var thread = new ThisThread();
        using var dialog = new AccessDialog();
        dialog.Show();
        T Field<T>(string name) => (T)typeof(AccessDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
        var error = Field<Label>("_error");
        string Enter(string password)
        {
            Field<InputBox>("_password").Value = password;
            Field<SoftButton>("_enter").PerformClick();
            // Waits up to 6000 × 10 ms (about 60 s) for the error label to show text.
            for (var i = 0; i < 6000 && error.Text.Length == 0; i++) { Application.DoEvents(); Thread.Sleep(10); }
            return error.Text;
        }

        Assert.Equal("Wrong password.", Enter(""));
        Assert.Equal("Wrong password.", Enter("hunter2"));
        // The third wrong password starts a lock with a countdown shown as 0:00 to 0:39.
        Assert.Matches(@"^Too many attempts\. Try again in 0:[0-3]\d\.$", Enter("hunter3"));
        Assert.Equal(3, SettingsService.Current.AccessFailures);
        Assert.True(SettingsService.Current.AccessLockedUntilUtc > DateTime.UtcNow);
        // While the lock lasts the prompt takes no attempt.
        Assert.StartsWith("Too many attempts.", Enter("hunter4"));
        Assert.Equal(3, SettingsService.Current.AccessFailures);
        Assert.False(AccessGate.IsUnlocked);
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
    }

    [Fact]
    public void AnEmptyCodeIsRefusedWithoutAskingTheServer()
    {
        // Nothing listens on loopback port 1, so any request to the server fails. The finally
        // block restores the real server's URL.
        Environment.SetEnvironmentVariable("ALDALOR_LICENSE_URL", "http://127.0.0.1:1/");
        try
        {
            // Text of only spaces is rejected before any request, so the dead address makes no
            // difference to this result.
            Assert.Equal(ActivationResult.Malformed, LicenseService.Activate("   "));
            // With no server there, a well-formed code is what comes back Offline.
            Assert.Equal(ActivationResult.Offline, LicenseService.Activate("K7QM-2XPA-9RTC-HW4N"));
        }
        finally { Environment.SetEnvironmentVariable("ALDALOR_LICENSE_URL", StandIns.Server.BaseUrl); }
    }

    [Fact]
    public void AStatusBelowTheMinimumAsksForTheNewVersion()
    {
        // A minimum version of 99.0.0 is above the app's own version.
        StandIns.Publish("99.0.0");
        var status = OnlineService.GetStatusAsync(TimeSpan.FromSeconds(10)).Result;

        Assert.NotNull(status);
        Assert.True(OnlineService.AppVersion < status!.MinVersion);
        Assert.Equal("https://download-page.example/", status.DownloadUrl);
    }

    [Fact]
    public void AStatusAtTheMinimumLetsTheProgramGoOn()
    {
        StandIns.Publish(OnlineService.AppVersion.ToString());
        var status = OnlineService.GetStatusAsync(TimeSpan.FromSeconds(10)).Result;

        Assert.NotNull(status);
        var switchedOff = typeof(Program).GetMethod("IsSwitchedOff", BindingFlags.NonPublic | BindingFlags.Static)!;
        // IsSwitchedOff takes the status as a finished Task. A minimum equal to the app's version
        // does not switch the program off.
        Assert.False((bool)switchedOff.Invoke(null, [Task.FromResult(status)])!);
    }

    [Fact]
    public void AnUpdateNoticeWithoutAValidSignatureOffersNoUpdate()
    {
        var hash = new string('a', 64);
        // A notice for a newer version whose signature does not verify.
        StandIns.Publish("1.0.0", new Dictionary<string, object>
        {
            ["version"] = "99.0.0", ["size"] = 1000, ["sha256"] = hash,
            ["signature"] = Convert.ToBase64String(new byte[256]),
        });
        var status = OnlineService.GetStatusAsync(TimeSpan.FromSeconds(10)).Result;
        UpdateService.Note(status);

        Assert.NotNull(status);
        // An unverified notice is dropped during the fetch, so Note gets no Latest and offers no
        // update.
        Assert.Null(status!.Latest);
        Assert.Null(UpdateService.Available);
    }

    [Fact]
    public void ASignedLookingThemeKeyDoesNotCheckOut()
    {
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"theme|{LicenseService.MachineCode}|*everything"));
        var key = payload + "." + Convert.ToBase64String(new byte[256]);

        // A payload and a signature joined by a dot, where the signature does not check, comes
        // back Invalid with no target.
        Assert.Equal(ThemeKeyCheck.Invalid, LicenseService.CheckThemeKey(key, out var target));
        Assert.Null(target);
        // A code without that dot-joined signature shape is NotSigned rather than Invalid.
        Assert.Equal(ThemeKeyCheck.NotSigned, LicenseService.CheckThemeKey("K7QM-2XPA", out _));
    }
}
