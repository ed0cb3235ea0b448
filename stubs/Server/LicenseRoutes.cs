// Stand-in for the licence server: it knows no codes, so it refuses every activation, always.
namespace StubServer;

public sealed partial class Server
{
    partial void AddLicenseRoutes()
    {
        _routes["/activate"] = ctx => Reply(ctx, 200, "application/json", """{ "status": "notFound" }""");
    }
}
