using System;

namespace AldaLor.Services;

/// <summary>
/// A snapshot of things the user has done.
/// </summary>
internal sealed record AchievementStats(
    long BytesCleaned,
    int TweaksTurnedOn,
    int Undos,
    int AppsInstalled,
    int DnsChanges,
    int PowerChanges,
    int Shreds,
    int DaysUsed,
    int PagesVisited,
    int HealthChecks,
    int HealthDays,
    bool HealthImproved,
    int SpeedTests,
    int Pokes,
    bool WindowsTheme);

/// <summary>
/// One trophy. Pure: a goal and a way to read it off the stats.
/// </summary>
internal sealed record Achievement(
    string Id,
    string Glyph,
    Text Title,
    Text Description,
    double Goal,
    Func<AchievementStats, double> Reached,
    Func<AchievementStats, string>? Detail = null,
    bool Secret = false);

/// <summary>
/// The trophy shelf, in the order it is shown. The last one is earned by all the others.
/// </summary>
internal static class Achievements
{
    private const double Mb = 1024d * 1024;

    private static string Of(double reached, double goal) => $"{Math.Min(reached, goal):0}/{goal:0}";

    private static string MbOf(long bytes, double goalMb) => $"{Math.Min(bytes / Mb, goalMb):0}/{goalMb:0} MB";

    private static readonly Achievement[] Others =
    [
        new("found-tab", "\uE721", new("First look", "Primeira olhada"),
            new("Run a health check on this PC.", "Faça uma análise de saúde neste PC."),
            1, s => s.HealthChecks, s => Of(s.HealthChecks, 1)),
        new("spring-cleaning", "\uE74D", new("Spring cleaning", "Faxina"),
            new("Clean 200 MB of junk.", "Limpe 200 MB de lixo."),
            200 * Mb, s => s.BytesCleaned, s => MbOf(s.BytesCleaned, 200)),
        new("problem-solved", "\uE73E", new("Problem solved", "Problema resolvido"),
            new("Clean 1 GB of junk.", "Limpe 1 GB de lixo."),
            1024 * Mb, s => s.BytesCleaned, s => MbOf(s.BytesCleaned, 1024)),
        new("just-enough", "\uEDA2", new("Just enough", "Na medida"),
            new("Clean 5 GB in total.", "Limpe 5 GB no total."),
            5 * 1024 * Mb, s => s.BytesCleaned, s => MbOf(s.BytesCleaned, 5 * 1024)),
        new("policymaker", "\uE713", new("Policymaker", "Legislador"),
            new("Turn on 10 tweaks.", "Ligue 10 ajustes."),
            10, s => s.TweaksTurnedOn, s => Of(s.TweaksTurnedOn, 10)),
        new("tweak-tester", "\uE9E9", new("Tweak tester", "Testador de ajustes"),
            new("Turn on 20 tweaks.", "Ligue 20 ajustes."),
            20, s => s.TweaksTurnedOn, s => Of(s.TweaksTurnedOn, 20)),
        new("self-care", "\uE95E", new("Self-care", "Autocuidado"),
            new("Check the PC's health on 7 days.", "Analise a saúde do PC em 7 dias."),
            7, s => s.HealthDays, s => Of(s.HealthDays, 7)),
        new("new-grade", "\uE8E1", new("New grade", "Nota nova"),
            new("Score higher on a health check than on the one before.", "Tire uma nota maior que na análise anterior."),
            1, s => s.HealthImproved ? 1 : 0),
        new("speed-runner", "\uE787", new("Regular", "Frequentador"),
            new("Open the app on 9 different days.", "Abra o app em 9 dias diferentes."),
            9, s => s.DaysUsed, s => Of(s.DaysUsed, 9)),
        new("into-the-light", "\uEC4A", new("Into the light", "Rumo à luz"),
            new("Run 3 speed tests.", "Faça 3 testes de velocidade."),
            3, s => s.SpeedTests, s => Of(s.SpeedTests, 3)),
        new("unsuck-browsing", "\uE774", new("Smoother browsing", "Navegação sem travas"),
            new("Change the DNS twice.", "Troque o DNS duas vezes."),
            2, s => s.DnsChanges, s => Of(s.DnsChanges, 2)),
        new("the-turbo-button", "\uE945", new("The turbo button", "O botão turbo"),
            new("Switch the power plan 3 times.", "Troque o plano de energia 3 vezes."),
            3, s => s.PowerChanges, s => Of(s.PowerChanges, 3)),
        new("souped-up-ride", "\uE7B8", new("Souped-up ride", "Máquina turbinada"),
            new("Install 5 apps.", "Instale 5 apps."),
            5, s => s.AppsInstalled, s => Of(s.AppsInstalled, 5)),
        new("shredding", "\uE8C6", new("Shredding", "Triturador"),
            new("Destroy a file for good.", "Destrua um arquivo de vez."),
            1, s => s.Shreds, s => Of(s.Shreds, 1)),
        new("backup-plan", "\uE7A7", new("Backup plan", "Plano B"),
            new("Undo a change from the History.", "Desfaça uma alteração pelo Histórico."),
            1, s => s.Undos, s => Of(s.Undos, 1)),
        new("full-tour", "\uE707", new("Full tour", "Volta completa"),
            new("Open every page once.", "Abra todas as páginas uma vez."),
            1, s => Math.Min(s.PagesVisited, AchievementService.PageCount) / (double)AchievementService.PageCount,
            s => Of(s.PagesVisited, AchievementService.PageCount)),
        new("light-mode", "\uE793", new("Dressed to match", "Combinando"),
            new("Put the app's theme on Windows.", "Coloque o tema do app no Windows."),
            1, s => s.WindowsTheme ? 1 : 0),
        new("friendly-reminder", "\uE76E", new("Friendly reminder", "Lembrete amigável"),
            new("Poke the mascot.", "Cutuque o mascote."),
            1, s => s.Pokes, Secret: true),
    ];

    /// <summary>Every trophy; the last, "completionist", counts the others already unlocked.</summary>
    internal static IReadOnlyList<Achievement> All { get; } =
    [
        .. Others,
        new("completionist", "\uE734", new("Completionist", "Colecionador"),
            new("Unlock every other medal.", "Desbloqueie todas as outras conquistas."),
            Others.Length, _ => Others.Count(a => AchievementService.IsUnlocked(a.Id)),
            _ => Of(Others.Count(a => AchievementService.IsUnlocked(a.Id)), Others.Length)),
    ];
}
