namespace JalveLix.Core.Addon;

/// <summary>Looks up and downloads the latest helper-addon package.</summary>
public interface IAddonFeed
{
    AddonFeedPackage? GetLatest();

    /// <summary>
    /// Takes the package GetLatest returned and returns its whole content as bytes.
    /// </summary>
    byte[] Download(AddonFeedPackage package);
}
