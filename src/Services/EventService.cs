using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

internal sealed record SeasonalEvent(string Id, Text Name, Text Medal, Text Hello, EventCostume Costume, DateTime First, DateTime Last);

/// <summary>
/// Seasonal EVENTS — Halloween, Black Friday and Christmas, each in a definite date window;
/// each grants one MEDAL and offers a costume HAT (witch's, top or Santa) that can be worn
/// while the event lasts.
/// </summary>
internal static class EventService
{
    internal static SeasonalEvent? Current
    {
        get
        {
            DateTime day = DateTime.Today;
            // The lookup, including the WINOPT_EVENT variable, is redone only when the date
            // changes.
            if (_today is { } c && c.Day == day) return c.Event;
            SeasonalEvent? found =
                Forced(day)
                ?? For(day.Year).FirstOrDefault(e => day >= e.First && day <= e.Last);
            return (_today = (day, found)).Value.Event;
        }
    }

    /// <summary>The costume to wear — only by choice, only during the event.</summary>
    internal static EventCostume Costume =>
        Current is { } ev && SettingsService.Current.EventCostume ? ev.Costume : EventCostume.None;

    /// <summary>Raised when the costume setting is switched on or off.</summary>
    internal static event EventHandler? CostumeChanged;

    internal static void SetCostume(bool wear)
    {
        // Writing an unchanged value would save and raise CostumeChanged for nothing.
        if (SettingsService.Current.EventCostume == wear) return;
        SettingsService.Current.EventCostume = wear;
        SettingsService.Save();
        CostumeChanged?.Invoke(null, EventArgs.Empty);
    }

    // Cached per day.
    private static (DateTime Day, SeasonalEvent? Event)? _today;

    /// <summary>
    /// WINOPT_EVENT=halloween|blackfriday|natal — pin a season for testing outside its dates.
    /// </summary>
    private static SeasonalEvent? Forced(DateTime day)
    {
        string? name = Environment.GetEnvironmentVariable("WINOPT_EVENT")?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(name)) return null;
        // A prefix is enough, and the first match wins in list order: "b" pins Black Friday and
        // "n" pins Christmas.
        return For(day.Year).FirstOrDefault(e => e.Id.StartsWith(name, StringComparison.Ordinal));
    }

    internal static IReadOnlyList<SeasonalEvent> For(int year)
    {
        // Black Friday = the day after the 4th Thursday of November; the window spans the
        // whole week around it.
        var november = new DateTime(year, 11, 1);
        // This gives the offset to the first Thursday. For November 2024, Nov 1 is a Friday (5):
        // (4-5+7)%7 = 6, so Nov 7.
        DateTime firstThursday = november.AddDays((4 - (int)november.DayOfWeek + 7) % 7);
        // Three weeks later is the 4th Thursday, plus one day is Friday. For 2024: Nov 7 + 22 =
        // Nov 29.
        DateTime blackFriday = firstThursday.AddDays(22);
        // For 2024 the window is Monday Nov 25 through Monday Dec 2. The earliest start, Nov 19,
        // never overlaps Halloween's Nov 2 end.
        DateTime bfStart = blackFriday.AddDays(-4);   // the whole week, starting Monday
        DateTime bfEnd = blackFriday.AddDays(3);       // through Cyber Monday

        // Each event carries a HAT from the shared pool (EventCostume).
        return new SeasonalEvent[]
        {
            new($"halloween-{year}",  new Text("Halloween", "Halloween"),
                new Text($"Night of Shadows {year}", $"Noite das Sombras {year}"),
                new Text("Happy Halloween! I put on a witch's hat for the occasion.",
                    "Feliz Halloween! Botei um chapéu de bruxa pra ocasião."),
                EventCostume.WitchHat, new DateTime(year, 10, 24), new DateTime(year, 11, 2)),

            new($"blackfriday-{year}",  new Text("Black Friday", "Black Friday"),
                new Text($"Deal Hunter {year}", $"Caçador de Ofertas {year}"),
                new Text("It's Black Friday week — I even dressed up for it.",
                    "É semana de Black Friday — até me arrumei pra isso."),
                EventCostume.TopHat, bfStart, bfEnd),

            new($"natal-{year}",  new Text("Christmas", "Natal"),
                new Text($"Christmas Spirit {year}", $"Espírito de Natal {year}"),
                new Text("Merry Christmas! Even a shadow gets a Santa hat.",
                    "Feliz Natal! Até sombra ganha gorro de Papai Noel."),
                EventCostume.SantaHat, new DateTime(year, 12, 15), new DateTime(year, 12, 26))
        };
    }

    internal static bool HasMedal(SeasonalEvent seasonal) => SettingsService.Current.EventMedals.ContainsKey(seasonal.Id);

    /// <summary>Grants today's event medal the first time it is called during the event.</summary>
    internal static bool EarnToday()
    {
        SeasonalEvent? evt = Current;
        if (evt is null || HasMedal(evt)) return false;
        // The medal is stored and saved before the level award, so a failure in Award can't grant
        // it twice.
        SettingsService.Current.EventMedals[evt.Id] = DateTime.Now;
        SettingsService.Save();
        Logger.Info($"Event medal earned: {evt.Id}");
        LevelService.Award(100, levelUp: false);
        return true;
    }

    internal static IReadOnlyList<(string Title, DateTime When)> Medals() =>
        SettingsService.Current.EventMedals
            .OrderByDescending(m => m.Value)
            .Select(m => { var id = m.Key;
                // Resolve by the year parsed back out of the id.
                int dash = id.LastIndexOf('-');
                // Ids come from For and end in -year. An id that doesn't parse or match is shown
                // as-is.
                SeasonalEvent? e = dash > 0 && int.TryParse(id.AsSpan(dash + 1), out int year)
                    ? For(year).FirstOrDefault(x => x.Id == id) : null;
                return (e?.Medal.Value ?? id, m.Value); })
            .ToList();

    /// <summary>The next event still ahead, for the menu.</summary>
    internal static SeasonalEvent? Next()
    {
        DateTime today = DateTime.Today;
        // Next year's events always lie ahead, so First always finds one.
        return For(today.Year).Concat(For(today.Year + 1)).First(e => e.First > today);
    }
}
