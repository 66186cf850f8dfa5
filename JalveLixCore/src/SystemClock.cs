/*
 * Supplies the machine's current UTC time, read afresh on every access; AuthService uses it when
 * no clock is passed.
 */
namespace JalveLix.Core;

/// <summary>The real clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
