// Stand-in for the app's servers (status and updates, licence, speed test), which this machine
// cannot reach. Listens on 127.0.0.1 and answers each route from the files beside this one.
using System.Net;
using System.Text;

namespace StubServer;

public sealed partial class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Action<HttpListenerContext>> _routes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The base address, such as http://127.0.0.1:5123/.</summary>
    public string BaseUrl { get; }

    public Server(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        AddStatusRoutes();
        AddLicenseRoutes();
        AddSpeedRoutes();
    }

    // Each partial file beside this one adds its own routes to _routes.
    partial void AddStatusRoutes();
    partial void AddLicenseRoutes();
    partial void AddSpeedRoutes();

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            if (_routes.TryGetValue(context.Request.Url!.AbsolutePath.TrimEnd('/'), out var route)) route(context);
            else Reply(context, 404, "text/plain", "not found");
        }
        catch (Exception ex)
        {
            try { Reply(context, 500, "text/plain", ex.Message); } catch (Exception) { }
        }
    }

    internal static void Reply(HttpListenerContext context, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5123;
        using var server = new Server(port);
        server.Start();
        Console.WriteLine("listening on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
