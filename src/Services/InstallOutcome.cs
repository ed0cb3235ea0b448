namespace AldaLor.Services;

/// <summary>How an install or update through winget ended.</summary>
internal enum InstallOutcome { Installed, UpToDate, Failed }
