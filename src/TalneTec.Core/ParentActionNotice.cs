/*
 * Builds the title and subtitle of the notice shown after a parent command, reading the state
 * after the command has been applied. Remaining extra time is worked out first and used as the
 * subtitle for grant, reduce and temporary unlock. Lock, restore, unlock, pause and app-policy
 * commands get fixed text; other types return null.
 */
namespace TalneTec.Core;

/// <summary>
/// Turns an applied parent command into the faint top-right notice shown on the lock.
/// Pure, like the command processor itself, so it can be tested.
/// </summary>
public static class ParentActionNotice
{
    /// <summary>(title, subtitle), or null when there is nothing to show.</summary>
    public static (LocalizedText Title, LocalizedText Sub)? Make(IncomingCommand cmd, ChildState s, DateTime now)
    {
        // Minutes remaining, rounded up, or 0 when there is no extra time or it has ended; 9.2
        // minutes shows as 10.
        var remaining = s.TempAllowedUntil is { } end && end > now
            ? (int)Math.Ceiling((end - now).TotalMinutes) : 0;
        // An empty plain text is used when nothing remains.
        var left = remaining > 0 ? LocalizedText.Of("notice.left", ("n", remaining)) : LocalizedText.Plain("");
        // The minutes shown are the raw values from the command, not the clamped and capped figure
        // Grant used, so a request of 2000 still shows 2000. A reduce that used up all extra time
        // shows the no-extra text instead.
        return cmd.Type switch
        {
            CommandTypes.GrantExtraTime =>
                (LocalizedText.Of("notice.added", ("n", cmd.Int("grantedMinutes") ?? cmd.Int("tempMinutes") ?? cmd.Int("minutes") ?? 15)), left),
            CommandTypes.ReduceExtraTime =>
                (LocalizedText.Of("notice.reduced", ("n", cmd.Int("minutes") ?? 0)),
                 remaining > 0 ? left : LocalizedText.Of("notice.no_extra")),
            CommandTypes.LockApp or CommandTypes.DeviceLock or CommandTypes.RequestImmediateRestriction =>
                (LocalizedText.Of("notice.limit_on"), LocalizedText.Of("notice.apps_close")),
            CommandTypes.RestoreRestrictions =>
                (LocalizedText.Of("notice.limit_back"), LocalizedText.Of("notice.apps_close")),
            CommandTypes.UnlockApp or CommandTypes.ReleaseRestriction =>
                cmd.Str("mode") == "TEMP"
                    ? (LocalizedText.Of("notice.temp", ("n", cmd.Int("tempMinutes") ?? 15)), left)
                    : (LocalizedText.Of("notice.unlocked"), LocalizedText.Of("notice.can_use")),
            CommandTypes.UnlockAll => (LocalizedText.Of("notice.limit_off"), LocalizedText.Of("notice.until_back_on")),
            CommandTypes.UpdateAppPolicy =>
                (LocalizedText.Of("notice.apps_changed"),
                 LocalizedText.Of("notice.apps_count", ("n", s.ManagedApps?.Count ?? 0))),
            _ => null,
        };
    }
}
