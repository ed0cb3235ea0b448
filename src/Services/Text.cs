namespace AldaLor.Services;

/// <summary>A text in both of the app's languages; Value is the one the app shows now.</summary>
internal sealed record Text(string En, string Pt)
{
    internal string Value => Localization.Current == Language.PortugueseBrazil ? Pt : En;

    /// <summary>A text that has only its English side written; both languages show it.</summary>
    internal static Text English(string en) => new(en, en);

    public override string ToString() => Value;
}
