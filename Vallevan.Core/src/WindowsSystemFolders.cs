namespace Vallevan.Core;

/// <summary>
/// Windows sistem dizinlerinin yolları.
/// </summary>
public sealed record WindowsSystemFolders(
    string SystemRoot, string ProgramFiles, string ProgramFilesX86, string ProgramData, string UserProfile);
