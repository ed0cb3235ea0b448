namespace AldaLor.UI.Controls;

/// <summary>
/// What the window's own caption would do, for a borderless window whose strip is drawn by the
/// app: dragging the window about and maximizing it on a double click.
/// </summary>
internal static class TitleBar
{
    /// <summary>Moves the window with the pointer until the left button is let go.</summary>
    internal static void Drag(Form form)
    {
        if (form.WindowState == FormWindowState.Maximized) return;
        var grab = Cursor.Position;
        var start = form.Location;
        var timer = new System.Windows.Forms.Timer { Interval = 10 };
        timer.Tick += (_, _) =>
        {
            if ((Control.MouseButtons & MouseButtons.Left) == 0 || form.IsDisposed)
            {
                timer.Dispose();
                return;
            }
            var now = Cursor.Position;
            form.Location = new Point(start.X + now.X - grab.X, start.Y + now.Y - grab.Y);
        };
        timer.Start();
    }

    internal static void ToggleMaximize(Form form) =>
        form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
}
