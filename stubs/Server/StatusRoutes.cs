// Stand-in for the app's site: the status (newest version, lowest version allowed, download page)
// and the update notice, from status.json in $ALDALOR_STATE when there is one, else from the data below.
using System.IO;

namespace StubServer;

public sealed partial class Server
{
    private const string DefaultStatus = """
        {
          "version": "1.0.0",
          "minVersion": "1.0.0",
          "downloadUrl": "https://download-page.example/",
          "latest": { "version": "1.0.0", "size": 1, "sha256": "0000000000000000000000000000000000000000000000000000000000000000", "signature": "" }
        }
        """;

    /// <summary>The state file the status is read from, so a run can publish another version.</summary>
    public static string StatusFile => Path.Combine(
        Environment.GetEnvironmentVariable("ALDALOR_STATE") is { Length: > 0 } state ? state
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state", "aldalor-stubs"),
        "status.json");

    partial void AddStatusRoutes()
    {
        _routes["/status"] = ctx => Reply(ctx, 200, "application/json",
            File.Exists(StatusFile) ? File.ReadAllText(StatusFile) : DefaultStatus);
    }
}
