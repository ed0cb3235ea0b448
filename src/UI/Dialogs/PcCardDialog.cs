using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Dialogs;

/// <summary>
/// The PC card: the machine's processor, graphics card, memory and Windows on one card, to show
/// or to paste somewhere as a picture.
/// </summary>
internal sealed class PcCardDialog : Form
{
    private static string L(string en, string pt) => new Text(en, pt).Value;

    /// <summary>
    /// Owned by the form that holds the control, so the dialog centres on it.
    /// </summary>
    internal static void Open(Control owner)
    {
        using var dialog = new PcCardDialog();
        dialog.ShowDialog(owner.FindForm());
    }

    private PcCardDialog()
    {
        Text = L("PC card", "Cartão do PC");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(460, 300);

        // Measured once. The card repaints from these values rather than measuring again.
        var pc = GameCheckService.Measure();
        var lines = new[]
        {
            (L("Processor", "Processador"), pc.CpuName),
            (L("Graphics card", "Placa de vídeo"), pc.GpuName),
            (L("Memory", "Memória"), $"{pc.RamGb:0.#} GB"),
            ("Windows", SystemInfo.OsName),
        };

        var card = new Panel { Location = new Point(20, 20), Size = new Size(420, 200), BackColor = Theme.Surface };
        card.Paint += (_, e) =>
        {
            using (var edge = new Pen(Theme.Accent, 2f))
                e.Graphics.DrawRectangle(edge, 1, 1, card.Width - 3, card.Height - 3);
            TextRenderer.DrawText(e.Graphics, Environment.MachineName, Theme.FontHeading, new Point(18, 14), Theme.Accent);
            var y = 52;
            foreach (var (label, value) in lines)
            {
                TextRenderer.DrawText(e.Graphics, label, Theme.FontSmall, new Point(18, y), Theme.TextMuted);
                // An empty reading shows the "unknown" text instead of a blank. Long values end in
                // an ellipsis.
                TextRenderer.DrawText(e.Graphics, value.Length > 0 ? value : Localization.T("hardware.unknown"), Theme.FontBody,
                    new Rectangle(140, y - 2, card.Width - 156, 22), Theme.Text, TextFormatFlags.EndEllipsis);
                y += 34;
            }
        };

        var copy = Theme.CreatePrimaryButton(L("Copy image", "Copiar imagem"));
        copy.Size = new Size(170, 40);
        copy.Location = new Point(270, 238);
        copy.Click += (_, _) =>
        {
            using var image = new Bitmap(card.Width, card.Height);
            // DrawToBitmap runs the panel's Paint handler, so the copied image matches the card on
            // screen, border included.
            card.DrawToBitmap(image, new Rectangle(Point.Empty, card.Size));
            Clipboard.SetImage(image);
            copy.Text = L("Copied", "Copiado");
        };
        var close = Theme.CreateSecondaryButton(L("Close", "Fechar"));
        close.Size = new Size(120, 40);
        close.Location = new Point(140, 238);
        close.Click += (_, _) => Close();

        Controls.Add(card);
        Controls.Add(copy);
        Controls.Add(close);
        CancelButton = close;
    }
}
