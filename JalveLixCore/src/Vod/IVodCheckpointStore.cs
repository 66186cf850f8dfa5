namespace JalveLix.Core.Vod;

/// <summary>Resumable-upload checkpoints for video container paths.</summary>
public interface IVodCheckpointStore
{
    /// <summary>
    /// Null when nothing is saved under this checkpoint key.
    /// </summary>
    VodCheckpoint? Load(string checkpointKey);
    void Save(VodCheckpoint checkpoint);
    void Remove(string checkpointKey);
}
