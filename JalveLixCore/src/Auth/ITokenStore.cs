namespace JalveLix.Core.Auth;

/// <summary>
/// Sign-in token persistence. LoadAsync returns null when there is no usable session.
/// </summary>
public interface ITokenStore
{
    Task SaveAsync(Tokens tokens, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads tokens from storage. Returns null when no usable session exists.
    /// </summary>
    Task<Tokens?> LoadAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
