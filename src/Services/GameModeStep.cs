namespace AldaLor.Services;

/// <summary>
/// One line of what Game Mode tells the user it is about to do: the step's own words, with what would be said for each outcome.
/// </summary>
internal sealed record GameModeStep(string Id, Text Waiting, Text Doing, Text Done, Text Unchanged);
