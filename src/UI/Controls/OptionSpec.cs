namespace AldaLor.UI.Controls;

/// <summary>
/// One toggle in the Settings list: a plain-language title, then a sentence under it, with
/// the switch down the right.
/// </summary>
/// <param name="Icon">The mark at the left. It is decoration next to the title, so the
/// title must already say what the option is.</param>
/// <param name="Link">Optional link for the row; null when it has none.</param>
internal sealed record OptionSpec(LineIcon Icon,string Title,string Sentence,bool On,string? Link=null);
