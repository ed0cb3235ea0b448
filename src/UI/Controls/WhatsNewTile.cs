namespace AldaLor.UI.Controls;

/// <summary>One card on the What's New page: a glyph, a title, its items and the section it
/// belongs to.</summary>
internal sealed record WhatsNewTile(string Glyph, string Title, IReadOnlyList<string> Items, int Section);
