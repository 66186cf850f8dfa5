/*
 * The three reasons a log counts as ready: Idle, GameExited or NewerLog.
 */
namespace JalveLix.Core.Watcher;

public enum LogReadyReason
{
    Idle,
    GameExited,
    NewerLog,
}
