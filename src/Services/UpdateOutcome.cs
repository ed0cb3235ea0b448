namespace AldaLor.Services;

/// <summary>How an attempt to update ended.</summary>
internal enum UpdateOutcome { Updated, Failed, CannotReplace }
