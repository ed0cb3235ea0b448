namespace AldaLor.Services;

/// <summary>A text in both of the app's languages; Value is the one the app shows now.</summary>
internal sealed record Text(string En, string Pt)
{
    internal string Value => Localization.Current == Language.PortugueseBrazil ? Pt : En;

    /// <summary>A text written only in English, shown as is in both languages.</summary>
    internal static Text English(string en) => new(en, en);

    public override string ToString() => Value;
}
