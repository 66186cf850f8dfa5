namespace JalveLix.Core.Watcher;

/// <summary>A combat log that has become ready to upload, and why.</summary>
public sealed record LogReadyEvent(string Path, LogReadyReason Reason);

/// <summary>
/// Decides when a combat log is finished. The game keeps appending to its newest log, so a log
/// counts as ready once it has rested: for <see cref="LogWatchOptions.LiveIdleDelay"/> on its own,
/// or for the user's shorter <see cref="LogWatchOptions.IdleDelay"/> once a newer log has started
/// after it or the game has exited after its last write. Each log is reported once until it is
/// written again or the ready flags are reset.
/// </summary>
public sealed class LogWatchEngine
{
    private sealed class Noted
    {
        public long Size;
        public DateTimeOffset FirstWrite;
        public DateTimeOffset LastWrite;
        public bool Reported;
    }

    private readonly LogWatchOptions _options;
    private readonly Dictionary<string, Noted> _logs = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private DateTimeOffset? _gameExitedAt;

    public LogWatchEngine(LogWatchOptions options) => _options = options;

    public event Action<LogReadyEvent>? FileReady;

    /// <summary>Records a log's size and last write; a new size or write time makes it live again.</summary>
    public void NoteWrite(string path, long size, DateTimeOffset lastWrite)
    {
        lock (_gate)
        {
            if (!_logs.TryGetValue(path, out var log))
                _logs[path] = new Noted { Size = size, FirstWrite = lastWrite, LastWrite = lastWrite };
            else if (log.Size != size || log.LastWrite != lastWrite)
            {
                log.Size = size;
                log.LastWrite = lastWrite;
                log.Reported = false;
            }
        }
    }

    public void OnGameExited(DateTimeOffset now)
    {
        lock (_gate) _gameExitedAt = now;
    }

    /// <summary>Lets every log that was reported be reported again on the next tick.</summary>
    public void ResetReadyFlags()
    {
        lock (_gate)
            foreach (var log in _logs.Values)
                log.Reported = false;
    }

    /// <summary>Raises <see cref="FileReady"/> once for each log that has become ready by <paramref name="now"/>.</summary>
    public void Tick(DateTimeOffset now)
    {
        var ready = new List<LogReadyEvent>();
        lock (_gate)
        {
            foreach (var (path, log) in _logs)
            {
                if (log.Reported)
                    continue;
                var idle = now - log.LastWrite;
                LogReadyReason? reason =
                    idle >= _options.IdleDelay && _logs.Values.Any(other => other.FirstWrite > log.LastWrite) ? LogReadyReason.NewerLog
                    : idle >= _options.IdleDelay && _gameExitedAt >= log.LastWrite ? LogReadyReason.GameExited
                    : idle >= _options.LiveIdleDelay ? LogReadyReason.Idle
                    : null;
                if (reason is null)
                    continue;
                log.Reported = true;
                ready.Add(new LogReadyEvent(path, reason.Value));
            }
        }
        foreach (var item in ready)
            FileReady?.Invoke(item);
    }
}

/// <summary>Polls the game process and tells when it has just exited.</summary>
public sealed class GameProcessTracker
{
    private readonly IGameProcessMonitor _monitor;

    public GameProcessTracker(IGameProcessMonitor monitor) => _monitor = monitor;

    /// <summary>Whether the game was running at the last poll.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>True only on the poll where the game went from running to not running.</summary>
    public bool Poll()
    {
        var running = _monitor.IsRunning();
        var exited = IsRunning && !running;
        IsRunning = running;
        return exited;
    }
}
