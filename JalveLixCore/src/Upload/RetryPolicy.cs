namespace JalveLix.Core.Upload;

/// <summary>
/// Real delay used in production.
/// </summary>
public sealed class TaskDelay : IDelay
{
    public Task Delay(TimeSpan duration, CancellationToken cancellationToken) => Task.Delay(duration, cancellationToken);
}

// Makes backoff tests instant.
public sealed class NoDelay : IDelay
{
    public Task Delay(TimeSpan duration, CancellationToken cancellationToken) => Task.CompletedTask;
}

// Retries only the failures that could plausibly succeed on a second attempt. Quota, auth, and validation failures must surface immediately, or the app would bury limits and retry calls that can never pass.
public sealed class RetryPolicy
{
    private readonly IDelay _delay;
    private readonly int _attempts;
    private readonly TimeSpan _initial;

    public RetryPolicy(IDelay? delay = null, int attempts = 3, TimeSpan? initial = null)
    {
        _delay = delay ?? new TaskDelay();
        // Values below 1 become 1, which means one try and no retry.
        _attempts = Math.Max(1, attempts);
        _initial = initial ?? TimeSpan.FromMilliseconds(200);
    }

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= _attempts; attempt++)
        {
            try
            {
                return await action(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsTransient(exception) && attempt < _attempts)
            {
                last = exception;
                // The delay doubles each time: with the defaults, 200 ms and then 400 ms between
                // the three attempts.
                var delay = TimeSpan.FromMilliseconds(_initial.TotalMilliseconds * Math.Pow(2, attempt - 1));
                await _delay.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        throw last ?? new InvalidOperationException("The operation failed.");
    }

    public static bool IsTransient(Exception exception)
    {
        if (exception is QuotaException)
            return false;
        if (exception is ApiException api)
        {
            // Quota, missing-resource, and conflict-ish answers will not change on a retry, nor
            // will a 429 that states a quota.
            if (api.StatusCode is 400 or 401 or 403 or 404 or 409 || QuotaMessages.TryExplain(api, out _))
                return false;
            // Any 5xx, 408 and any other 429 are retried. Other 4xx codes are not.
            return api.StatusCode >= 500 || api.StatusCode == 408 || api.StatusCode == 429;
        }
        // HttpClient timeouts surface as TaskCanceledException, so they count as transient.
        return exception is HttpRequestException or IOException or TaskCanceledException;
    }
}
