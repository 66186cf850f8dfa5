/*
 * Immutable records holding a row's display state and a transfer's progress.
 */
namespace JalveLix.App;

/// <summary>
/// Optional members default to null when a caller omits them.
/// </summary>
public sealed record VodRowState(
    string Kind,
    string Label,
    bool Enabled,
    int? Percent = null,
    string? OpenUploadId = null,
    string? Error = null);

internal sealed record VodTransferState(int Percent, string Stage, string? Error);
