namespace JalveLix.Core.Addon;

/// <summary>
/// A session's extent and identity. The end is nullable so that a missing end is never
/// mistaken for a real value of zero.
/// </summary>
public sealed class AddonSession
{
    /// <summary>Start, epoch milliseconds.</summary>
    public long Start { get; init; }

    /// <summary>End, epoch milliseconds — or null when there is none.</summary>
    public long? Ended { get; init; }

    /// <summary>
    /// Each of these is null when unset. Start has no null state, so an unset Start reads as 0.
    /// </summary>
    public string? Label { get; init; }
    public string? FileHint { get; init; }
    public string? Character { get; init; }
    public string? Realm { get; init; }
    public string? Status { get; init; }
}
