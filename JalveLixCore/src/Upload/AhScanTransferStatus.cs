/*
 * The four states of an AhScan transfer: Queued, Uploading, Uploaded or Error.
 */
namespace JalveLix.Core.Upload;

public enum AhScanTransferStatus
{
    Queued,
    Uploading,
    Uploaded,
    Error,
}
