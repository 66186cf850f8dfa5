namespace JalveLix.Core.Upload;

/// <summary>Local ledger of auction-house scan uploads.</summary>
public interface IAhScanHistory
{
    IReadOnlyList<AhScanHistoryEntry> Entries { get; }

    /// <summary>
    /// Null means no attempt has been recorded under this dedupe key.
    /// </summary>
    AhScanHistoryEntry? Find(string dedupeKey);

    /// <summary>Records an upload attempt.</summary>
    void Remember(AhScanHistoryEntry entry);
}
