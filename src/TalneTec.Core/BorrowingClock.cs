/*
 * Converts a child's temporary allowance between a wall-clock deadline and a frozen count of
 * remaining seconds, so the remaining time stays fixed between Freeze and Thaw. ThawedView applies
 * Thaw to a copy, and ApplyWhilePaused thaws, runs a command, then freezes again.
 */
using System;

namespace TalneTec.Core;

public static class BorrowingClock
{
    public static void Freeze(ChildState s, DateTime now)
    {
        // Already frozen: a second Freeze must not overwrite the stored remainder.
        if (s.FrozenTempSeconds is not null) return;
        if (s.TempAllowedUntil is { } end && end > now)
        {
            // Rounds up, so 2.1 seconds left freezes as 3 and any live remainder freezes as at
            // least 1.
            s.FrozenTempSeconds = (int)Math.Ceiling((end - now).TotalSeconds);
            s.TempAllowedUntil = null;
        }
        else
        {
            // An expired or absent deadline freezes as 0, which Thaw turns back into no deadline.
            s.FrozenTempSeconds = 0;
            s.TempAllowedUntil = null;
        }
    }

    public static void Thaw(ChildState s, DateTime now)
    {
        if (s.FrozenTempSeconds is not { } f) return;
        s.TempAllowedUntil = f > 0 ? now.AddSeconds(f) : null;
        s.FrozenTempSeconds = null;
    }

    public static ChildState ThawedView(ChildState s, DateTime now)
    {
        var c = new ChildState
        {
            Paused = s.Paused, ManualLock = s.ManualLock, ParentLock = s.ParentLock,
            SuppressedScheduleKey = s.SuppressedScheduleKey, TempAllowedUntil = s.TempAllowedUntil,
            ScheduleRules = s.ScheduleRules, FrozenTempSeconds = s.FrozenTempSeconds,
        };
        Thaw(c, now);
        return c;
    }

    public static CommandOutcome ApplyWhilePaused(IncomingCommand cmd, ChildState s, DateTime now, DateTimeOffset serverNow)
    {
        // Thaw first so the command sees a live deadline; the Freeze afterwards captures whatever
        // the command set.
        Thaw(s, now);
        var o = CommandProcessor.Apply(cmd, s, now, serverNow);
        Freeze(s, now);
        return o;
    }

    public static bool IsRestrictive(string type) => type is CommandTypes.LockApp or CommandTypes.DeviceLock or CommandTypes.RequestImmediateRestriction or CommandTypes.RestoreRestrictions or CommandTypes.ReduceExtraTime;
}
