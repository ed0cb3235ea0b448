using System.Drawing.Drawing2D;
using AldaLor.Core;
using AldaLor.UI.Animation;

namespace AldaLor.UI.Controls;

/// <summary>A transient cover shown while a page is swapped in, so the real content is never
/// painted repeatedly. The incoming page is captured as one bitmap that rises and fades in over
/// the background; the overlay is removed once the transition has completed.</summary>
internal sealed class TransitionOverlay : Control
{
    private readonly Bitmap _snapshot;
    private double _progress;

    private TransitionOverlay(Bitmap snapshot)
    {
        // This overlay paints an opaque cover every frame, so it skips the background erase
        // and paints into an offscreen buffer.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.Opaque, true);
        _snapshot = snapshot;
        Dock = DockStyle.Fill;
    }

    /// <summary>Capture the page and fade it in over the host. Does nothing while motion is disabled, when
    /// the host has no size yet, or if the capture fails: a missing transition is invisible,
    /// while a throw here would surface as a UI crash report.</summary>
    internal static void Play(Control host, Control page)
    {
        // A zero-sized host would make the Bitmap constructor throw, so the check comes before the
        // capture.
        if (!Animator.Enabled || host.Width <= 0 || host.Height <= 0)
            return;

        Bitmap snapshot;
        try
        {
            // Layout is forced first so the page is captured at its final bounds rather than its
            // pre-layout size.
            host.PerformLayout();
            snapshot = new Bitmap(host.Width, host.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            page.DrawToBitmap(snapshot, new Rectangle(0, 0, host.Width, host.Height));
        }
        catch (Exception error)
        {
            Logger.Error("TransitionOverlay.Play", error);
            return;
        }

        // A transition still in flight means the user is still switching.
        foreach (var stale in host.Controls.OfType<TransitionOverlay>().ToList())
        {
            host.Controls.Remove(stale);
            stale.Dispose();
        }

        var overlay = new TransitionOverlay(snapshot);
        host.Controls.Add(overlay);
        // The overlay is added last to the host's controls, so it is raised to the front to cover
        // the page it was captured from.
        overlay.BringToFront();

        Animator.Run(
            key: (host, "page-transition"),
            durationMs: 170,
            step: p =>
            {
                overlay._progress = p;
                overlay.Invalidate();
            },
            ease: Easing.OutCubic,
            done: () =>
            {
                // Removal and disposal happen together; disposing the overlay also disposes the
                // snapshot it owns.
                host.Controls.Remove(overlay);
                overlay.Dispose();
            },
            0,
            overlay);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;

        // Cover the real page behind, so nothing that is painted underneath can show through.
        using (var cover = new SolidBrush(Theme.Background))
            g.FillRectangle(cover, ClientRectangle);

        // The incoming page rises into place.
        var offset = (int)Math.Round(16 * (1 - _progress));
        // SourceCopy writes the snapshot pixels directly instead of blending them with the cover
        // below.
        g.CompositingMode = CompositingMode.SourceCopy;
        g.DrawImageUnscaled(_snapshot, 0, offset);

        // Then a background wash over it clears away as the transition proceeds.
        g.CompositingMode = CompositingMode.SourceOver;
        // At progress 0 the wash is fully opaque (255); at progress 0.5 it is about 128; at
        // progress 1 it rounds to 0 and painting stops early.
        var coverAlpha = (int)Math.Round(255 * (1 - _progress));
        if (coverAlpha <= 0)
            return;

        using var wash = new SolidBrush(Color.FromArgb(coverAlpha, Theme.Background));
        g.FillRectangle(wash, ClientRectangle);
    }

    /// <summary>
    /// The overlay owns the snapshot, so the bitmap is released with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _snapshot.Dispose();
        base.Dispose(disposing);
    }
}
