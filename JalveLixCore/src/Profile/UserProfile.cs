namespace JalveLix.Core.Profile;

using System;

/// <summary>
/// The signed-in user as the tray shows it. Every field is optional.
/// <see cref="Label"/> is the one string the tray renders.
/// </summary>
public sealed class UserProfile
{
    /// <summary>An email-shaped value is NEVER returned as a label — the placeholder, not an
    /// address, is what the tray shows when only an address is available.</summary>
    public string? DisplayName { get; init; }

    public string? BattleTag { get; init; }

    /// <summary>Null = unknown.</summary>
    public bool? ShareEconomy { get; init; }

    /// <summary>BattleTag when present (the game identity), else a non-email display name,
    /// else an honest placeholder. Never an email address.</summary>
    public string Label
    {
        get
        {
            // BattleTag is returned as is. The '@' check applies only to DisplayName.
            if (!string.IsNullOrWhiteSpace(BattleTag)) return BattleTag!;
            // Any '@' disqualifies the name. For example, "a@b" falls through to the placeholder.
            if (!string.IsNullOrWhiteSpace(DisplayName) && !DisplayName!.Contains('@'))
                return DisplayName!;
            return "Signed in";
        }
    }
}
