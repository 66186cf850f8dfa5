namespace JalveLix.Core.Watcher;

/// <summary>Where combat logs are looked for, and how long they must rest before they count as ready.</summary>
public sealed class LogWatchOptions
{
    public string DefaultFolder { get; init; } = "";
    public List<string> ExtraFolders { get; init; } = new();
    public string FilePattern { get; init; } = "WoWCombatLog*.txt";

    /// <summary>Idle time after a newer log started or the game exited (the user's setting).</summary>
    public TimeSpan IdleDelay { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>Idle time of a log that is still the newest while the game may be writing it.</summary>
    public TimeSpan LiveIdleDelay { get; init; } = TimeSpan.FromMinutes(15);

    public IReadOnlyList<string> GameProcessNames { get; init; } = AppConstants.DefaultGameProcesses;

    /// <summary>The default folder, then the extra ones; blanks dropped, each once ignoring case.</summary>
    public IReadOnlyList<string> AllFolders() =>
        new[] { DefaultFolder }.Concat(ExtraFolders)
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
