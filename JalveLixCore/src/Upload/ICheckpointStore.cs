namespace JalveLix.Core.Upload;

/// <summary>Persists resumable-upload progress across app restarts,
/// keyed on a source hash.</summary>
public interface ICheckpointStore
{
    /// <summary>
    /// Null when no progress has been saved for this source hash.
    /// </summary>
    UploadCheckpoint? Load(string sourceHash);

    void Save(UploadCheckpoint checkpoint);

    /// <summary>Removes the checkpoint for <paramref name="sourceHash"/>.</summary>
    void Remove(string sourceHash);
}
