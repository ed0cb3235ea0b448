namespace AldaLor.Services;

/// <summary>A text in both of the app's languages; Value is the one the app shows now.</summary>
internal sealed record Text(string En, string Pt)
{
    /// <summary>A text that reads the same in both languages.</summary>
    internal static Text English(string en) => new(en, en);

    internal string Value => Localization.Current == Language.PortugueseBrazil ? Pt : En;

    public override string ToString() => Value;
}
