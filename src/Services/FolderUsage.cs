namespace AldaLor.Services;

/// <summary>
/// What one folder holds, everything under it. The files bucket is the folder's own loose
/// files, with the folder's path and no name.
/// </summary>
internal sealed record FolderUsage(string Path, string Name, long Bytes, bool IsFilesBucket);
