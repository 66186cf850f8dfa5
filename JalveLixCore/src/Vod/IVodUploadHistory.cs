/*
 * Looks entries up either by video path plus parent upload id, or by VodIdentity with an optional
 * parent id. The VodIdFor and UploadIdFor lookups return nullable ids, and Add stores a path,
 * parent and vod id, plus an optional identity.
 */
namespace JalveLix.Core.Vod;

/// <summary>Record of uploaded videos and the uploads they belong to.</summary>
public interface IVodUploadHistory
{
    bool Has(string videoPath, string parentUploadId);
    bool HasVideo(VodIdentity identity, string? parentUploadId = null);
    string? VodIdFor(string videoPath, string parentUploadId);
    string? VodIdFor(VodIdentity identity, string? parentUploadId = null);
    string? UploadIdFor(VodIdentity identity, string? preferredUploadId = null);
    void Add(string videoPath, string parentUploadId, string vodId, VodIdentity? identity = null);
    IReadOnlyList<VodHistoryEntry> Entries();
}
