using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Dialogs;

/// <summary>
/// The second confirmation before a shred: it says how many items and how much space go, and
/// answers OK only once the confirmation word is typed exactly. Anything else destroys nothing.
/// </summary>
internal sealed class ConfirmDestroyDialog : Form
{
    private readonly InputBox _word;
    private readonly Label _error;
    private readonly string _expected = Localization.T("shredder.confirmWord");

    internal ConfirmDestroyDialog(int count, string size)
    {
        Text = Localization.T("shredder.confirmTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(460, 290);

        var title = new Label
        {
            Text = Localization.T("shredder.confirmTitle"),
            Font = Theme.FontHeading,
            ForeColor = Theme.Danger,
            AutoSize = true,
            Location = new Point(24, 20),
        };
        var body = new Label
        {
            Text = string.Format(Localization.T("shredder.confirmBody"), count, size, _expected),
            Font = Theme.FontBody,
            ForeColor = Theme.Text,
            AutoSize = false,
            Location = new Point(24, 54),
            Size = new Size(412, 100),
        };
        _word = new InputBox(_expected, null) { Location = new Point(24, 158), Width = 412 };
        _word.Field.TextChanged += (_, _) => _error.Text = string.Empty;
        _error = new Label
        {
            Text = string.Empty,
            Font = Theme.FontSmall,
            ForeColor = Theme.Danger,
            AutoSize = false,
            Location = new Point(24, 200),
            Size = new Size(412, 20),
        };

        var destroy = Theme.CreateDangerButton(Localization.T("shredder.confirmOk"));
        destroy.Width = 150;
        destroy.Location = new Point(286, 230);
        destroy.Click += (_, _) => Confirm();
        var cancel = Theme.CreateSecondaryButton(Localization.T("shredder.cancel"));
        cancel.Width = 120;
        cancel.Location = new Point(156, 230);
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(title);
        Controls.Add(body);
        Controls.Add(_word);
        Controls.Add(_error);
        Controls.Add(cancel);
        Controls.Add(destroy);
        // Enter tries the word; Esc leaves with nothing destroyed.
        AcceptButton = destroy;
        CancelButton = cancel;
        Shown += (_, _) => _word.Field.Focus();
    }

    /// <summary>The word must match as shown, capitals included; a wrong one keeps the dialog open.</summary>
    private void Confirm()
    {
        if (_word.Value.Trim() != _expected)
        {
            _error.Text = Localization.T("shredder.confirmWrong");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
