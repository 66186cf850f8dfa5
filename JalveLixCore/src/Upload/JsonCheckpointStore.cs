/*
 * Stores upload checkpoints as one indented JSON file per source hash inside a directory, so an
 * interrupted upload can be found again by its hash. Load returns null when the file is missing,
 * unreadable or not valid JSON, so callers treat a broken checkpoint like none.
 */
using System.Text.Json;

namespace JalveLix.Core.Upload;

public sealed class JsonCheckpointStore : ICheckpointStore
{
    private readonly string _directory;

    public JsonCheckpointStore(string directory)
    {
        _directory = directory;
    }

    public UploadCheckpoint? Load(string sourceHash)
    {
        var path = PathFor(sourceHash);
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<UploadCheckpoint>(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(UploadCheckpoint checkpoint)
    {
        // The directory is created on every save, so the store works even if the directory did not
        // exist when it was constructed.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(checkpoint.SourceHash), JsonSerializer.Serialize(checkpoint, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Remove(string sourceHash)
    {
        var path = PathFor(sourceHash);
        if (File.Exists(path))
            File.Delete(path);
    }

    private string PathFor(string sourceHash) => Path.Combine(_directory, sourceHash + ".json");
}
