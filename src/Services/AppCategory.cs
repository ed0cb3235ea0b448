namespace AldaLor.Services;

/// <summary>The shelves of the Apps catalogue; the category bar shows them in this order.</summary>
internal enum AppCategory { Browsers, Communication, Media, Utilities, Gaming }
