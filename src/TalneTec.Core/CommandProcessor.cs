/*
 * Applies one server command to the child's state and returns what changed, remembering each
 * command id so a repeat returns the stored result instead of applying the command again. Apply
 * checks the remembered set, passes new commands to Evaluate, records the outcome and trims the
 * oldest entries beyond the cap. Evaluate rejects commands past their time-to-live and
 * lock-related commands older than the newest one accepted, then switches on the type to set the
 * lock, pause and extra-time fields. Grant is shared by the extra-time and temporary-unlock paths.
 * The returned SideEffect tells the caller whether to send a heartbeat, refresh policy or upload
 * inventory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>What applying a command changed, so the caller knows what to echo back.</summary>
public sealed record CommandOutcome(string State, string Detail, SideEffect Effect, bool Duplicate);

/// <summary>
/// Applies a server-issued command to the child's state. Kept <i>pure</i>: it takes the
/// state and a clock and returns an outcome without touching disk, the network, or the
/// system clock. The caller saves the state and the remembered commands once this returns.
///
/// Deduplication is the load-bearing part. Every command id acknowledged is remembered in
/// <see cref="ChildState.Processed"/>, so a command is effective exactly once however
/// many times delivery repeats it.
/// </summary>
public static class CommandProcessor
{
    /// <summary>
    /// Cap on remembered ids; once an id is trimmed, a later delivery of it is evaluated again
    /// rather than answered as a duplicate.
    /// </summary>
    private const int MaxRemembered = 200;

    public static CommandOutcome Apply(IncomingCommand cmd, ChildState s, DateTime now,
                                       DateTimeOffset serverNow)
    {
        // A known id returns its stored state and detail with no side effect and Duplicate set,
        // and Evaluate does not run, so the state is not changed twice.
        if (s.Processed.TryGetValue(cmd.CommandId, out var prior))
            return new CommandOutcome(prior.State, prior.Detail, SideEffect.None, Duplicate: true);

        // Evaluate may change s even when it returns FAILED, and that failure is recorded below,
        // so a retry of the same id also answers FAILED.
        var outcome = Evaluate(cmd, s, now, serverNow);

        s.Processed[cmd.CommandId] = new ProcessedCommand
        {
            State = outcome.State, Detail = outcome.Detail, At = now,
        };
        // Entries are sorted by At, oldest first, and Count minus 200 of them are removed; with
        // 201 entries only the single oldest goes.
        if (s.Processed.Count > MaxRemembered)
            foreach (var key in s.Processed.OrderBy(kv => kv.Value.At).Take(s.Processed.Count - MaxRemembered).Select(kv => kv.Key).ToList())
                s.Processed.Remove(key);

        return outcome;
    }

    // ---------------------------------------------------------------- evaluation

    private static readonly HashSet<string> LockTypes = new()
    {
        CommandTypes.LockApp, CommandTypes.DeviceLock, CommandTypes.RequestImmediateRestriction,
        CommandTypes.UnlockApp, CommandTypes.ReleaseRestriction,
        CommandTypes.GrantExtraTime, CommandTypes.ReduceExtraTime,
        CommandTypes.UnlockAll, CommandTypes.RestoreRestrictions,
    };

    private static CommandOutcome Evaluate(IncomingCommand cmd, ChildState s, DateTime now,
                                           DateTimeOffset serverNow)
    {
        CommandOutcome Fail(string detail) =>
            new("FAILED", detail, SideEffect.None, Duplicate: false);

        // A creation epoch of zero or less skips both the expiry and staleness checks. Age uses
        // the server's clock, not the local now: created at 1000 with TTL 30 and server time 1031
        // gives age 31 > 30, which is expired. A TTL of 0 is treated as 1.
        if (cmd.CreatedAtEpoch > 0)
        {
            var age = serverNow.ToUnixTimeSeconds() - cmd.CreatedAtEpoch;
            if (age > Math.Max(1, cmd.TtlSeconds))
                return Fail(DesktopText.T("cmd.expired"));
        }

        if (LockTypes.Contains(cmd.Type))
        {
            // A lock-related command created before the newest one accepted fails as stale, so
            // out-of-order delivery cannot undo a later lock or unlock; equal epochs pass. The
            // epoch advances before the switch, so a later failure such as an invalid reduce still
            // moves it.
            if (cmd.CreatedAtEpoch > 0 && cmd.CreatedAtEpoch < s.LastLockCommandEpoch)
                return Fail(DesktopText.T("cmd.stale"));
            if (cmd.CreatedAtEpoch > 0) s.LastLockCommandEpoch = cmd.CreatedAtEpoch;
        }

        switch (cmd.Type)
        {
            case CommandTypes.LockApp or CommandTypes.DeviceLock or CommandTypes.RequestImmediateRestriction:
                s.Paused = false; s.ManualLock = true; s.ParentLock = true; s.TempAllowedUntil = null;
                return Applied(DesktopText.T("cmd.locked"), SideEffect.SendHeartbeat);

            case CommandTypes.RestoreRestrictions:
                // Unlike a hard lock, this clears ParentLock and SuppressedScheduleKey while still
                // setting ManualLock.
                s.Paused = false; s.ManualLock = true; s.ParentLock = null;
                s.SuppressedScheduleKey = null; s.TempAllowedUntil = null;
                return Applied(DesktopText.T("cmd.restored"), SideEffect.SendHeartbeat);

            case CommandTypes.UnlockApp or CommandTypes.ReleaseRestriction:
                // TEMP mode becomes a grant of tempMinutes, 15 if absent, and leaves the lock
                // flags as Grant sets them.
                if (cmd.Str("mode") == "TEMP") return Grant(cmd.Int("tempMinutes") ?? 15, s, now);
                s.ManualLock = false; s.ParentLock = null; s.TempAllowedUntil = null;
                // Stores the key of the schedule rule active right now, or null if none is active.
                s.SuppressedScheduleKey =
                    new ScheduleEngine(s.ScheduleRules).Active(now)?.Key;
                return Applied(DesktopText.T("cmd.unlocked"), SideEffect.SendHeartbeat);

            case CommandTypes.GrantExtraTime:
                // The first present of grantedMinutes, tempMinutes and minutes is used, otherwise
                // 15.
                return Grant(cmd.Int("grantedMinutes") ?? cmd.Int("tempMinutes")
                             ?? cmd.Int("minutes") ?? 15, s, now);

            case CommandTypes.ReduceExtraTime:
            {
                var mins = cmd.Int("minutes") ?? 0;
                // Only 15, 30 or 60 are accepted; a missing value reads as 0 and fails.
                if (mins is not (15 or 30 or 60))
                    return Fail(DesktopText.T("cmd.reduce_invalid", ("mins", mins)));
                if (s.TempAllowedUntil is not { } end || end <= now)
                    return Fail(DesktopText.T("cmd.reduce_none"));
                // Example: with 40 minutes left, reducing by 30 leaves 10 and reports 10; reducing
                // by 60 goes past now, so the extra time is cleared.
                var newEnd = end.AddMinutes(-mins);
                if (newEnd > now)
                {
                    s.TempAllowedUntil = newEnd;
                    return Applied(DesktopText.T("cmd.reduced",
                        ("mins", mins), ("left", (int)Math.Ceiling((newEnd - now).TotalMinutes))),
                        SideEffect.SendHeartbeat);
                }
                s.TempAllowedUntil = null;
                return Applied(DesktopText.T("cmd.reduced_all", ("mins", mins)),
                               SideEffect.SendHeartbeat);
            }

            case CommandTypes.UnlockAll:
                s.Paused = true; s.ManualLock = false; s.ParentLock = null; s.TempAllowedUntil = null;
                return Applied(DesktopText.T("cmd.paused"), SideEffect.SendHeartbeat);

            case CommandTypes.ApplyPolicy:
                // Changes no state; the caller fetches the policy.
                return Applied(DesktopText.T("cmd.policy"), SideEffect.RefreshPolicy);

            case CommandTypes.UpdateAppPolicy:
            {
                if (cmd.Payload["managedPackages"] is not JsonArray arr)
                    return Fail(DesktopText.T("cmd.apps_missing"));

                // Non-string entries become empty and are dropped along with protected names; the
                // rest are normalized, de-duplicated ignoring case and sorted.
                var managed = arr.Select(x =>
                    {
                        string? v = null;
                        return (x as JsonValue)?.TryGetValue<string>(out v) == true
                            ? AppRestrictionPolicy.Normalize(v!) : "";
                    })
                    .Where(v => v.Length > 0 && !AppRestrictionPolicy.IsProtected(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v).ToList();
                // Any other or missing mode becomes BLOCKLIST.
                var mode = cmd.Str("restrictionMode") == "ALLOWLIST"
                    ? "ALLOWLIST" : "BLOCKLIST";

                // The list is replaced wholesale and OtherModeApps is emptied.
                s.OtherModeApps = new List<string>();
                s.ManagedApps = managed;
                s.RestrictionMode = mode;

                return Applied(DesktopText.T("cmd.apps_saved", ("count", managed.Count), ("mode", s.RestrictionMode)),
                               SideEffect.UploadInventory);
            }

            case CommandTypes.RequestAppInventory:
                return Applied(DesktopText.T("cmd.inventory"), SideEffect.UploadInventory);

            case CommandTypes.QueryStatus:
                return Applied(DesktopText.T("cmd.status"), SideEffect.SendHeartbeat);
        }
        // Unknown types are answered UNSUPPORTED, and Apply still records them.
        return new CommandOutcome("UNSUPPORTED",
            DesktopText.T("cmd.unsupported", ("type", cmd.Type)), SideEffect.None, Duplicate: false);
    }

    // --------------------------------------------------------------- grants

    /// <summary>Extra time, extendable, with a 3-hour ceiling from now.</summary>
    private static CommandOutcome Grant(int minutes, ChildState s, DateTime now)
    {
        // Minutes are clamped to 1–1440. Time is added to the current end if it is still running,
        // otherwise to now, and capped at now plus MaxExtraMinutes. Example: 20 minutes left plus
        // a grant of 30 gives an end 50 minutes from now.
        var mins = Math.Clamp(minutes, 1, 1440);
        var baseTime = s.TempAllowedUntil is { } cur && cur > now ? cur : now;
        var target = baseTime.AddMinutes(mins);
        var ceiling = now.AddMinutes(Features.MaxExtraMinutes);
        s.TempAllowedUntil = target > ceiling ? ceiling : target;
        // A grant ends any pause and sets ManualLock.
        s.Paused = false;
        s.ManualLock = true;
        // Rounded up, so 29.5 minutes remaining reports 30.
        var left = (int)Math.Ceiling((s.TempAllowedUntil.Value - now).TotalMinutes);
        return new CommandOutcome("APPLIED", DesktopText.T("cmd.granted", ("mins", mins), ("total", left)),
                                  SideEffect.SendHeartbeat, Duplicate: false);
    }

    internal static CommandOutcome Applied(string detail, SideEffect effect = SideEffect.SendHeartbeat) =>
        new("APPLIED", detail, effect, Duplicate: false);
}
