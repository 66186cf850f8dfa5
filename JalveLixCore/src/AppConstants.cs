namespace JalveLix.Core;

/// <summary>
/// Fixed values shared by the core and the desktop app: the game's default process names, the
/// site's page addresses, and the sign-in client id and redirect.
/// </summary>
public static class AppConstants
{
    /// <summary>The JalveLix site that upload, session and auction pages live on.</summary>
    public const string SiteUrl = "https://jalvelix.com";

    /// <summary>
    /// The game's executable is Wow.exe. This one shared list is what ProcessNames.Normalize
    /// falls back to.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultGameProcesses = Array.AsReadOnly(new[] { "Wow" });

    /// <summary>The desktop app's client id at the site's sign-in.</summary>
    public const string AuthClientId = "jalvelix-desktop";

    /// <summary>The loopback address the browser is sent back to once sign-in finishes.</summary>
    public const string AuthRedirectUri = "http://127.0.0.1:47615/callback";

    public static string UploadPageUrl(string uploadId) => SiteUrl + "/uploads/" + Uri.EscapeDataString(uploadId);

    public static string SessionPageUrl(string uploadId) => SiteUrl + "/sessions/" + Uri.EscapeDataString(uploadId);

    public static string AuctionPageUrl(string? scanId) => SiteUrl + "/auctions/" + Uri.EscapeDataString(scanId ?? "");
}
