using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// One app a bloat scan found already installed, enough to describe it the way the catalogue
/// describes the apps it ships data for.
/// </summary>
/// <param name="PackageName">The package's name.</param>
/// <param name="FullName">The package's full name.</param>
/// <param name="DisplayName">The name shown to the user.</param>
/// <param name="About">A sentence about the app.</param>
/// <param name="InstallFolder">Its install folder.</param>
/// <param name="Caution">A caution about removing this app.</param>
internal sealed record WindowsApp(
    string PackageName,
    string FullName,
    string DisplayName,
    Text About,
    string InstallFolder,
    Text Caution);
