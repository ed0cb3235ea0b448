using System.IO;
using System.Reflection;
using AldaLor.UI.Animation;

namespace AldaLor.Tests;

/// <summary>
/// Every test class derives from this, so the host is set up once before any test runs: the app's
/// data goes to a fresh folder, and the Windows commands resolve to the stand-ins in stubs/bin, as
/// the start command arranges for the program.
/// </summary>
public abstract class TestHost
{
    internal static string Repo { get; private set; } = "";
    internal static string Home { get; private set; } = "";

    static TestHost()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "AldaLor.csproj"))) dir = dir.Parent;
        Repo = dir?.FullName ?? throw new InvalidOperationException("repository not found");
        Home = Path.Combine(Path.GetTempPath(), "aldalor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        // The cleaner empties the temp folder for real: the tests get one of their own.
        Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Home, "tmp"));
        // Mono keeps HKLM under MONO_REGISTRY_PATH: each run gets its own, with the processor's key that
        // Windows fills at boot.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "registry"));
        System.Diagnostics.Process.Start(Path.Combine(Repo, "stubs", "processor-key"))!.WaitForExit();
        Environment.SetEnvironmentVariable("ALDALOR_STATE", Path.Combine(Home, "state"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Under Mono every await made on a window thread comes back through one control, made by the
        // first thread that touches Windows Forms, which need not pump again; the tests' awaits come
        // back on the test runner's threads instead, or on the test's own where it holds a ThisThread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // A page's background work can still be running a Windows command's stand-in when the last test ends. Mono,
        // unloading the tests' domain, aborts the thread that waits for that child and fails an assertion
        // (threadpool-io.c, wait_callback), which ends the run as crashed: the unload waits, half a minute at most,
        // until this process has no children.
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            for (var i = 0; i < 300 && HasChildren(); i++) Thread.Sleep(100);
        };
    }

    private static bool HasChildren()
    {
        try { return Directory.GetDirectories("/proc/self/task").Any(task => File.ReadAllText(Path.Combine(task, "children")).Trim().Length > 0); }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Ticks the app's shared animation clock on this thread, every 20 ms for two seconds at most, until
    /// <paramref name="done"/>: its Windows Forms timer ticks on the thread that started it, which under the
    /// test runner need not be the test's own.
    /// </summary>
    internal static void Animate(Func<bool> done)
    {
        var tick = typeof(Animator).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Static)!;
        for (var i = 0; i < 100 && !done(); i++) { tick.Invoke(null, null); Thread.Sleep(20); }
    }

    /// <summary>
    /// While it lasts, awaits begun on this thread come back to it when the test pumps, as they do under the
    /// program's message loop, and not on the runner's threads, where they would paint and lay out a window
    /// at the same time as the test. It posts through a control of this thread's own, as Windows Forms'
    /// context does through one made by the first thread; work that comes back after it ends runs on the pool.
    /// </summary>
    internal sealed class ThisThread : SynchronizationContext, IDisposable
    {
        private readonly Control _target = new();
        private readonly SynchronizationContext? _before = Current;

        internal ThisThread()
        {
            _ = _target.Handle;
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { _target.BeginInvoke(d, state); }
            catch (Exception) { ThreadPool.QueueUserWorkItem(_ => d(state)); }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Dispose()
        {
            SetSynchronizationContext(_before);
            _target.Dispose();
        }
    }
}
