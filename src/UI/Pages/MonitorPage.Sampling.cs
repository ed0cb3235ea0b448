using AldaLor.Services;

namespace AldaLor.UI.Pages;

internal sealed partial class MonitorPage
{
    /// <summary>
    /// Runs on the timer's thread once a second: one reading at a time, shown on the UI thread
    /// only while the visit that asked for it is still the current one.
    /// </summary>
    private void Tick(int generation)
    {
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            SystemMonitor? monitor;
            lock (_gate)
            {
                if (generation != _generation) return;
                monitor = _monitor;
            }
            // Until the counters are open there is nothing to read yet.
            if (monitor is null) return;
            var sample = monitor.Sample();
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() => { if (generation == _generation) Display(sample); }));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // The page went away between the check and the call: nothing to paint on.
        }
        finally
        {
            Interlocked.Exchange(ref _sampling, 0);
        }
    }
}
