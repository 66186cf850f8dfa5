using System.Threading;

namespace JalveLix.App;

/// <summary>
/// At most one pending request at a time, safe from any thread: a burst of change notifications
/// becomes one queued piece of work.
/// </summary>
public sealed class CoalescedRequest
{
    private const int Idle = 0;
    private const int Pending = 1;
    private const int Closed = 2;
    private int _state;

    /// <summary>True only when no request is pending (and the request has not been closed).</summary>
    public bool TryRequest() => Interlocked.CompareExchange(ref _state, Pending, Idle) == Idle;

    /// <summary>Ends the pending request as its work starts, so a change raised during the work can ask again.</summary>
    public void Begin() => Interlocked.CompareExchange(ref _state, Idle, Pending);

    /// <summary>Refuses every later request.</summary>
    public void Close() => Interlocked.Exchange(ref _state, Closed);
}
