using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveLix.Core.Auth;
using JalveLix.Core.Settings;

namespace JalveLix.App;

/// <summary>
/// The sign-in tokens in one file, protected for the current Windows user with the Windows data
/// protection API. A file holds tokens far larger than Windows Credential Manager allows.
/// </summary>
public sealed class CredentialTokenStore : ITokenStore
{
    private readonly string _path;

    public CredentialTokenStore(string? path = null) => _path = path ?? UserDataPaths.TokenPath();

    public async Task SaveAsync(Tokens tokens, CancellationToken cancellationToken = default)
    {
        var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        await File.WriteAllBytesAsync(temp, sealedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>The saved tokens; null when the file is missing or cannot be read.</summary>
    public async Task<Tokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            var bytes = ProtectedData.Unprotect(await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false), null, DataProtectionScope.CurrentUser);
            var tokens = JsonSerializer.Deserialize<Tokens>(bytes);
            return string.IsNullOrWhiteSpace(tokens?.IdToken) ? null : tokens;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StartupLog.Write("token-load-failed " + FormatException(exception));
            return null;
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path))
            File.Delete(_path);
        return Task.CompletedTask;
    }

    /// <summary>One line for the logs: the exception's type, HResult and message.</summary>
    public static string FormatException(Exception exception) =>
        $"{exception.GetType().Name} 0x{exception.HResult:X8}: {exception.Message.ReplaceLineEndings(" ")}";
}
