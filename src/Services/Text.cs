namespace AldaLor.Services;

/// <summary>A text in both of the app's languages; Value is the one the app shows now.</summary>
internal sealed record Text(string En, string Pt)
{
    internal string Value => Localization.Current == Language.PortugueseBrazil ? Pt : En;

    public override string ToString() => Value;
}
