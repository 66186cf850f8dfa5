/*
 * Holds the addon's install state, any pending staged update or error, and what the addon last
 * reported about the game session. `Summary` turns these fields into one readable sentence, using
 * the first case that applies.
 */
namespace JalveLix.Core.Addon;

/// <summary>
/// Install and runtime state of the game addon. <see cref="Summary"/> is the
/// readable one-line description of it.
/// </summary>
public sealed record AddonStatus
{
    public bool Installed { get; init; }
    public string? InstalledVersion { get; init; }
    public string? InterfaceVersion { get; init; }
    public string? GameRoot { get; init; }
    public string? AddOnsPath { get; init; }
    public string? InstalledPath { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Null means the addon reported nothing for this, so `Summary` leaves the clause out instead
    /// of printing "off"; the same holds for `ChatLog`.
    /// </summary>
    public bool? Enabled { get; init; }
    public string? Mode { get; init; }
    public string? Character { get; init; }
    public string? Realm { get; init; }
    public long? LastEnabledUnix { get; init; }
    public long? SessionStartUnix { get; init; }
    public bool? ChatLog { get; init; }
    public string? Faction { get; init; }
    public string? SavedVariablesPath { get; init; }
    public string? BundledVersion { get; init; }
    /// <summary>
    /// A staged update only takes over `Summary` when `StagedVersion` is also non-blank; otherwise
    /// the summary falls through to the install checks.
    /// </summary>
    public bool Staged { get; init; }
    public string? StagedVersion { get; init; }
    public string? StagedPath { get; init; }
    public string? Action { get; init; }
    /// <summary>
    /// When non-blank, this text replaces the whole summary, even when `Error` is set.
    /// </summary>
    public string? SummaryOverride { get; init; }

    /// <summary>
    /// Checks run in priority order: override, error, staged update, not installed, then the
    /// installed details. For example: "DalsaVik 1.2 is installed in C:\Game and was last seen on
    /// Name-Realm, mode always on, addon on."
    /// </summary>
    public string Summary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SummaryOverride))
                return SummaryOverride!;
            if (!string.IsNullOrWhiteSpace(Error))
                return Error!;

            // The staged message takes priority over the install state, so it is shown even while
            // an older version is installed.
            if (Staged && !string.IsNullOrWhiteSpace(StagedVersion))
            {
                return $"DalsaVik {StagedVersion} is staged for {GameRoot ?? "the game folder"} and will be applied when the game exits.";
            }

            if (!Installed)
            {
                var target = AddOnsPath ?? "the game's Interface\\AddOns folder";
                return $"The DalsaVik addon is not installed in {target}.";
            }

            var version = InstalledVersion ?? "unknown version";
            var text = $"DalsaVik {version} is installed";
            if (!string.IsNullOrWhiteSpace(GameRoot))
                text += $" in {GameRoot}";
            if (!string.IsNullOrWhiteSpace(Character))
            {
                text += $" and was last seen on {Character}";
                // The realm is appended only after a character. For example, Character "Ana" and
                // Realm "North" give "last seen on Ana-North"; a realm alone is dropped.
                if (!string.IsNullOrWhiteSpace(Realm))
                    text += $"-{Realm}";
            }
            if (!string.IsNullOrWhiteSpace(Mode))
                text += $", mode {(Mode == "instances" ? "instances only" : "always on")}";
            if (Enabled.HasValue)
                text += $", addon {(Enabled.Value ? "on" : "off")}";
            if (ChatLog.HasValue)
                text += $", chat logging {(ChatLog.Value ? "on (with combat logging)" : "off")}";

            return text + ".";
        }
    }
}
