/*
 * Builds a read-only page of three description rows (maker, version, mascot note) above a footer
 * that holds two buttons and a status label. The version row also reports a newer release whenever
 * UpdateService has one. The first button hands CommandRunner.OpenUrl a profile address built from
 * Creator. The second copies Creator to the clipboard and confirms in the status label. Every
 * visible text goes through L, so each string is written in both languages.
 */
using AldaLor.Core;
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>Who made the app and which version this is; the buttons below open the creator's X and copy his Discord.</summary>
internal sealed class AboutPage : PageBase
{
    private const string Creator = "zenraren";

    /// <summary>
    /// Wraps both translations in a Text and returns its Value, so the choice of language is left
    /// to Text.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    internal AboutPage() : base(L("About", "Sobre"), $"AldaLor {OnlineService.AppVersion.ToString(3)}")
    {
        var list = new RowList();
        list.Controls.Add(CreateRow(L("Made by", "Feito por"),
            L($"This app was made from scratch by {Creator}.", $"Este app foi feito do zero pelo {Creator}.")));
        // The update note is appended only when UpdateService.Available is non-null; ToString(3)
        // keeps three version parts on both sides.
        list.Controls.Add(CreateRow(L("Version", "Versão"),
            $"AldaLor {OnlineService.AppVersion.ToString(3)}" + (UpdateService.Available is { } update
                ? L($" · version {update.Version.ToString(3)} is out", $" · saiu a versão {update.Version.ToString(3)}") : "")));
        list.Controls.Add(CreateRow(L("The mascot", "O mascote"),
            L("A Pokémon — fan art, with no official connection to Pokémon or Nintendo.",
              "Um Pokémon — arte de fã, sem ligação oficial com Pokémon ou a Nintendo.")));

        var status = new Label { ForeColor = ChatStyle.Soft };
        var x = Theme.CreatePrimaryButton(L("Open X", "Abrir o X"));
        x.Width = 130;
        x.Click += (_, _) => CommandRunner.OpenUrl("https://x.com/" + Creator);
        var discord = Theme.CreateSecondaryButton(L("Copy Discord", "Copiar Discord"));
        discord.Width = 150;
        discord.Click += (_, _) =>
        {
            // Clipboard errors are ignored, as elsewhere in the app.
            try { Clipboard.SetText(Creator); } catch { }
            status.Text = L($"Discord “{Creator}” copied.", $"Discord “{Creator}” copiado.");
        };

        Controls.Add(list);
        Controls.Add(CreateFooter(status, discord, x));
        Controls.Add(Header);
    }

    /// <summary>
    /// Rows are a fixed 62 px, with a bold title at y 9 over a smaller sentence at y 32. Both
    /// labels ellipsize rather than wrap, and UseMnemonic off keeps an ampersand in the text
    /// literal.
    /// </summary>
    private static CardPanel CreateRow(string title, string description)
    {
        var row = new CardPanel { Height = 62, ListRow = true };
        var name = new Label
        {
            Text = title, Font = ChatStyle.BodyStrong, ForeColor = Theme.Text,
            AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Location = new Point(13, 9), Height = 22,
        };
        var sentence = new Label
        {
            Text = description, Font = ChatStyle.Small, ForeColor = ChatStyle.Soft,
            AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Location = new Point(13, 32), Height = 20,
        };
        row.Controls.Add(name);
        row.Controls.Add(sentence);
        // Both labels take the row width less 13 px a side, never under 60; a 400-px row gives
        // 374-px labels.
        row.Resize += (_, _) => name.Width = sentence.Width = Math.Max(row.Width - 26, 60);
        return row;
    }
}
