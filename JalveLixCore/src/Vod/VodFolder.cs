namespace JalveLix.Core.Vod;

/// <summary>A folder to scan for videos and the label of where it was found.</summary>
public sealed record VodFolder(string Path, string Source);
