using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Dialogs;

/// <summary>
/// Offers the newer build and puts it in place of this one. Forced, when this version is below the
/// site's minimum, there is no "later": closing it closes the app.
/// </summary>
internal sealed class UpdateDialog : Form
{
    private readonly UpdateInfo _update;
    private readonly SoftButton _go;
    private readonly Label _status;
    private readonly CancellationTokenSource _cancel = new();

    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal UpdateDialog(UpdateInfo update, bool forced = false)
    {
        _update = update;
        Text = "AldaLor";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(460, 210);

        var title = new Label
        {
            Text = L($"Version {update.Version.ToString(3)} is out", $"Saiu a versão {update.Version.ToString(3)}"),
            Font = Theme.FontTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 20),
        };
        var detail = new Label
        {
            Text = forced
                ? L("This version was switched off. Update to keep using the app — your settings stay.",
                    "Esta versão foi desligada. Atualize pra continuar usando o app — suas configurações ficam.")
                : L($"You have {OnlineService.AppVersion.ToString(3)}. The update replaces this file and opens the app again.",
                    $"Você tem a {OnlineService.AppVersion.ToString(3)}. A atualização troca este arquivo e abre o app de novo."),
            Font = Theme.FontBody, ForeColor = Theme.TextMuted, AutoSize = false,
            Location = new Point(26, 62), Size = new Size(410, 44),
        };
        _status = new Label
        {
            Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = false,
            Location = new Point(26, 110), Size = new Size(410, 20),
        };

        _go = Theme.CreatePrimaryButton(L("Update now", "Atualizar agora"));
        _go.Size = new Size(200, 40);
        _go.Location = new Point(236, 146);
        _go.Click += async (_, _) => await UpdateAsync();

        // When forced, this button reads "Close" but still closes with Cancel. What that leads to
        // is left to the caller.
        var later = Theme.CreateSecondaryButton(forced ? L("Close", "Fechar") : L("Later", "Depois"));
        later.Size = new Size(120, 40);
        later.Location = new Point(106, 146);
        later.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(title);
        Controls.Add(detail);
        Controls.Add(_status);
        Controls.Add(later);
        Controls.Add(_go);
        AcceptButton = _go;
        // Closing the window cancels a download that is still running.
        FormClosed += (_, _) => _cancel.Cancel();
    }

    private async Task UpdateAsync()
    {
        _go.Busy = true;
        _status.ForeColor = Theme.TextMuted;
        // Created on the UI thread, so reports arrive there and can set the label; 0.42 shows as
        // about 42%.
        var progress = new Progress<double>(p => _status.Text = L($"Downloading… {p:P0}", $"Baixando… {p:P0}"));
        var outcome = await UpdateService.UpdateAsync(_update, progress, _cancel.Token);
        // The window may have been closed during the download. Nothing on it is touched then.
        if (IsDisposed) return;
        _go.Busy = false;

        // Restart is tried only after a whole update. If it fails, the Updated message below asks
        // the user to reopen the app.
        if (outcome == UpdateOutcome.Updated && UpdateService.Restart())
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _status.ForeColor = Theme.Danger;
        _status.Text = outcome switch
        {
            UpdateOutcome.Updated => L("Updated. Open the app again to use the new version.", "Atualizado. Abra o app de novo pra usar a versão nova."),
            UpdateOutcome.CannotReplace => L("This copy can't replace itself. Download the new version from the site.", "Esta cópia não consegue se trocar. Baixe a versão nova no site."),
            _ => L("The update didn't come through whole. Nothing was changed; try again.", "A atualização não chegou inteira. Nada foi mudado; tente de novo."),
        };
    }
}
