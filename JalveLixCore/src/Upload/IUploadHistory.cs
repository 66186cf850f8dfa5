/*
 * Checks known hashes, finds ledger entries by path, lists records (ten by default) and stores
 * both record kinds.
 */
namespace JalveLix.Core.Upload;

public interface IUploadHistory
{
    bool HasHash(string hash);
    LedgerEntry? FindByPath(string path);
    IReadOnlyList<UploadRecord> List(int take = 10);
    IReadOnlyList<LedgerEntry> Ledger();
    UploadRecord Add(UploadRecord record);
    void Remember(LedgerEntry entry);
}
