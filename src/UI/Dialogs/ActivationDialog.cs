/*
 * Shows a borderless window that displays this machine's code and activates the app with a key the
 * user types in. The code can be copied to the clipboard, and the key box turns the activate
 * button on and off as the user types. Enter or the button calls Attempt, which checks the key off
 * the UI thread through LicenseService.Activate. A successful check closes the window with
 * DialogResult.OK. A failed check shows a localized error and leaves the window open. The quit
 * link closes with DialogResult.Cancel, so the caller can tell whether activation happened from
 * the dialog result.
 */
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Dialogs
{
    /// <summary>
    /// The activation window. The user copies the machine code shown here, types
    /// the key issued for it, and the key is verified before the app opens.
    /// The mascot sits on the left and reacts to typing, success and failure.
    /// </summary>
    internal sealed class ActivationDialog : Form
    {
        /// <summary>
        /// Read-only box that holds LicenseService.MachineCode, the value the user copies to get a
        /// key.
        /// </summary>
        private readonly InputBox _code;
        private readonly InputBox _key;
        private readonly SoftButton _copy;
        private readonly SoftButton _activate;
        private readonly Label _error;
        private readonly MascotPanel _mascot;
        /// <summary>
        /// Set while a check is running, so a second Enter or click cannot start a second Activate
        /// call.
        /// </summary>
        private bool _checking;

        /// <summary>
        /// When WINOPT_SCREEN is "2" the window is shown without taking focus from whatever is
        /// active.
        /// </summary>
        protected override bool ShowWithoutActivation =>
            Environment.GetEnvironmentVariable("WINOPT_SCREEN") == "2";

        internal ActivationDialog()
        {
            Text = "AldaLor";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.FontBody;
            ClientSize = new Size(724, 432);
            // With the same setting the window is centred on the first non-primary screen's
            // working area. If there is no such screen it stays centred on the default screen.
            if (Environment.GetEnvironmentVariable("WINOPT_SCREEN") == "2")
            {
                var target = Screen.AllScreens.FirstOrDefault(screen => !screen.Primary);
                if (target is not null)
                {
                    var area = target.WorkingArea;
                    StartPosition = FormStartPosition.Manual;
                    // With no border, Width is 724 and Height is 432. On an area at X=1920, Y=0,
                    // 1920×1040, this gives X = 1920 + (1920−724)/2 = 2518 and Y = (1040−432)/2 =
                    // 304.
                    Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
                }
            }
            // Keeps the form's existing icon if CreateIcon returns null.
            Icon = MascotArt.CreateIcon(64) ?? Icon;
            DoubleBuffered = true;
            // Starts fully transparent so that OnShown can fade the window in.
            if (Animator.Enabled) Opacity = 0;

            // The mascot sits to the left and owns the left edge of the window.
            _mascot = new MascotPanel { Dock = DockStyle.Left, Width = 230 };

            var title = new Label
            {
                Text = "AldaLor",
                Font = Theme.FontTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(260, 26),
            };

            var subtitle = new Label
            {
                Text = Localization.T("activate.subtitle"),
                Font = Theme.FontSmall,
                ForeColor = Theme.TextMuted,
                AutoSize = true,
                Location = new Point(262, 60),
            };

            var step1 = new Label
            {
                Text = Localization.T("activate.step1"),
                Font = Theme.FontBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(262, 98),
            };

            _copy = Theme.CreateSecondaryButton(Localization.T("activate.copy"));
            _copy.Width = 84;
            _copy.Height = 26;
            _copy.Location = new Point(608, 94);
            _copy.Click += (_, _) => CopyCode();

            _code = new InputBox(null, null)
            {
                Location = new Point(262, 122),
                Width = 430,
            };
            // The code can be selected and copied but not edited. The selection is then collapsed
            // to the start, so the code is not shown highlighted when the window opens.
            _code.Field.ReadOnly = true;
            _code.Field.Font = new Font("Consolas", 8.5f);
            _code.Value = LicenseService.MachineCode;
            _code.Field.SelectionStart = 0;
            _code.Field.SelectionLength = 0;

            var step2 = new Label
            {
                Text = Localization.T("activate.step2"),
                Font = Theme.FontBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(262, 180),
            };

            _key = new InputBox(Localization.T("activate.placeholder"), null)
            {
                Location = new Point(262, 202),
                Width = 430,
            };
            _key.Field.Font = new Font("Segoe UI", 12f);
            _key.Height = 42;
            // A key of only spaces, such as "   ", keeps the button disabled. Any edit clears the
            // last error, and the mascot reacts only while the box is not empty.
            _key.Field.TextChanged += (_, _) =>
            {
                _activate.Enabled = _key.Value.Trim().Length > 0;
                _error.Text = string.Empty;
                if (_key.Value.Length > 0) _mascot.Flare();
            };

            _error = new Label
            {
                Text = string.Empty,
                Font = Theme.FontSmall,
                ForeColor = Theme.Danger,
                AutoSize = false,
                Location = new Point(262, 250),
                Size = new Size(430, 20),
            };

            _activate = Theme.CreatePrimaryButton(Localization.T("activate.button"));
            _activate.Width = 430;
            _activate.Height = 44;
            _activate.Location = new Point(262, 276);
            _activate.Enabled = false;
            _activate.Click += (_, _) => Attempt();

            var quit = new LinkLabel
            {
                Text = Localization.T("activate.quit"),
                Font = Theme.FontSmall,
                LinkColor = Theme.TextMuted,
                ActiveLinkColor = Theme.Danger,
                BackColor = Theme.Background,
                AutoSize = true,
                Location = new Point(262, 338),
            };
            quit.LinkClicked += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            // Right-aligns the quit link to x = 692, the right edge of the fields (262 + 430). It
            // shares a row with the buy link, which stays left-aligned at 262.
            quit.Location = new Point(692 - quit.PreferredWidth, 338);

            var buy = new LinkLabel
            {
                Text = Localization.T("activate.buy"),
                Font = Theme.FontSmall,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.Text,
                BackColor = Theme.Background,
                AutoSize = true,
                Location = new Point(262, 338),
            };
            buy.LinkClicked += (_, _) =>
            {
                // Opens the page through the shell's default handler. Any exception from starting
                // it is caught, so a click never throws.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://store.example/precos") { UseShellExecute = true }); }
                catch { }
            };

            Controls.Add(title);
            Controls.Add(subtitle);
            Controls.Add(step1);
            Controls.Add(_code);
            Controls.Add(_copy);
            Controls.Add(step2);
            Controls.Add(_key);
            Controls.Add(_error);
            Controls.Add(_activate);
            Controls.Add(quit);
            Controls.Add(buy);
            Controls.Add(_mascot);

            // Enter goes to the activate button. Attempt still re-checks for an empty key on its
            // own.
            AcceptButton = _activate;
            // Escape deliberately does nothing here.
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // With animation off there is no fade or mascot entrance, only focus on the key box.
            if (!Animator.Enabled) { _key.Field.Focus(); return; }

            // Fades Opacity from 0 to 1 over 260 ms while the mascot emerges.
            Animator.Run((this, "fade"), 260,
                p => Opacity = p, Easing.OutCubic, null, 0, this);
            _mascot.Emerge(80);
            _key.Field.Focus();
        }

        private void CopyCode()
        {
            // A clipboard failure is ignored, and the button still shows the "copied" text.
            try { Clipboard.SetText(LicenseService.MachineCode); } catch { }
            _copy.Text = Localization.T("activate.copyDone");
            // Restores the button text after 1400 ms unless the window has been disposed by then.
            Animator.Delay((this, "copied"), 1400,
                () => { if (!IsDisposed) _copy.Text = Localization.T("activate.copy"); }, this);
        }

        private async void Attempt()
        {
            if (_checking || _key.Value.Trim().Length == 0) return;
            _checking = true;
            _activate.Busy = true;
            _error.Text = string.Empty;

            // The text is read on the UI thread before Task.Run, because the control must not be
            // read from the worker.
            var typed = _key.Value;
            var result = await Task.Run(() => LicenseService.Activate(typed));

            // _checking is reset before the disposal check, so the flag is never left set.
            _checking = false;
            if (IsDisposed) return;

            if (result == ActivationResult.Activated)
            {
                // The burst plays before anything closes, also with animation off.
                _mascot.Burst(520);
                // Closes at once when animation is off. Otherwise DialogResult is set only in the
                // fade's completion callback. On success Busy is never cleared, so the button
                // stays busy until the window closes.
                if (!Animator.Enabled) { DialogResult = DialogResult.OK; Close(); return; }

                Animator.Run((this, "fade"), 300,
                    p => Opacity = 1 - p, Easing.InOutCubic,
                    () => { DialogResult = DialogResult.OK; Close(); },
                    420, this);
                return;
            }

            // Only the failure path clears Busy, which lets the user fix the key and try again.
            _activate.Busy = false;
            // Each result maps to its own localized message. Any other value, including ones added
            // later, shows the malformed-key message.
            _error.Text = Localization.T(result switch
            {
                ActivationResult.WrongPc => "activate.wrongPc",
                ActivationResult.Expired => "activate.expired",
                ActivationResult.Invalid => "activate.invalid",
                ActivationResult.NotFound => "activate.notFound",
                ActivationResult.Revoked => "activate.revoked",
                ActivationResult.Offline => "activate.offline",
                _ => "activate.malformed",
            });
            _mascot.Glare(900);
            // Selecting the whole key means the next keystroke replaces the rejected key instead
            // of appending to it.
            _key.Field.SelectAll();
            _key.Field.Focus();
        }
    }
}
