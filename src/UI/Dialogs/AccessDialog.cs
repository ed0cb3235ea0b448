using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Dialogs
{
    /// <summary>
    /// The access password prompt shown at launch after the activation step. The password is
    /// checked by AccessGate; the window closes with OK once it unlocks.
    /// </summary>
    internal sealed class AccessDialog : Form
    {
        private readonly InputBox _password;
        private readonly CheckBox _remember;
        private readonly SoftButton _enter;
        private readonly Label _error;
        private bool _checking;

        internal AccessDialog()
        {
            Text = "AldaLor";
            // With no border there is no close box. The quit link is the way out, and it closes
            // with Cancel.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.FontBody;
            ClientSize = new Size(420, 300);
            // The form keeps its default icon when none is made.
            Icon = MascotArt.CreateIcon(64) ?? Icon;

            var title = new Label
            {
                Text = "AldaLor",
                Font = Theme.FontTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(30, 26),
            };

            var subtitle = new Label
            {
                Text = Localization.T("access.subtitle"),
                Font = Theme.FontSmall,
                ForeColor = Theme.TextMuted,
                AutoSize = true,
                Location = new Point(32, 60),
            };

            _password = new InputBox(Localization.T("access.placeholder"), null)
            {
                Location = new Point(32, 96),
                Width = 356,
            };
            _password.Field.UseSystemPasswordChar = true;
            // Any edit clears the last error.
            _password.Field.TextChanged += (_, _) => _error.Text = string.Empty;

            _remember = new CheckBox
            {
                Text = Localization.T("access.remember"),
                Font = Theme.FontSmall,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(32, 144),
            };

            _error = new Label
            {
                Text = string.Empty,
                Font = Theme.FontSmall,
                ForeColor = Theme.Danger,
                AutoSize = false,
                Location = new Point(32, 172),
                Size = new Size(356, 20),
            };

            _enter = Theme.CreatePrimaryButton(Localization.T("access.enter"));
            _enter.Width = 356;
            _enter.Height = 44;
            _enter.Location = new Point(32, 198);
            _enter.Click += (_, _) => Attempt();

            var quit = new LinkLabel
            {
                Text = Localization.T("access.quit"),
                Font = Theme.FontSmall,
                LinkColor = Theme.TextMuted,
                ActiveLinkColor = Theme.Danger,
                BackColor = Theme.Background,
                AutoSize = true,
            };
            quit.LinkClicked += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            // Right edge at 388, in line with the 356 px column that starts at 32.
            quit.Location = new Point(388 - quit.PreferredWidth, 258);

            Controls.Add(title);
            Controls.Add(subtitle);
            Controls.Add(_password);
            Controls.Add(_remember);
            Controls.Add(_error);
            Controls.Add(_enter);
            Controls.Add(quit);

            // Enter submits. The _checking flag keeps a second Enter from starting another check
            // while one is running.
            AcceptButton = _enter;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _password.Field.Focus();
        }

        private async void Attempt()
        {
            if (_checking) return;
            // While a lockout lasts no attempt is taken; the time left is shown again.
            if (AccessGate.LockRemaining > TimeSpan.Zero) { ShowLock(); return; }
            _checking = true;
            _enter.Busy = true;
            _error.Text = string.Empty;

            // Both values are read on the UI thread, before the check moves to the pool where the
            // controls must not be touched.
            var typed = _password.Value;
            var remember = _remember.Checked;
            var result = await Task.Run(() => AccessGate.TryUnlock(typed, remember));

            _checking = false;
            // The dialog may have been closed with the quit link while the check ran. Nothing on
            // it is touched then.
            if (IsDisposed) return;
            _enter.Busy = false;

            if (result == UnlockResult.Unlocked) { DialogResult = DialogResult.OK; Close(); return; }
            if (result == UnlockResult.LockedOut) ShowLock();
            else _error.Text = Localization.T("access.wrong");
            // The text is selected so the next try replaces the wrong password instead of adding
            // to it.
            _password.Field.SelectAll();
            _password.Field.Focus();
        }

        private void ShowLock()
        {
            // Minutes and seconds: 90 seconds left shows as "1:30".
            _error.Text = string.Format(Localization.T("access.locked"), AccessGate.LockRemaining.ToString(@"m\:ss"));
        }
    }
}
