/*
 * Exposes the current time in UTC as a DateTimeOffset property.
 */
namespace JalveLix.Core;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
