/*
 * Picks the next moment to re-check a ChildState: the earlier of the state's next change and an
 * optional extra wake time, turned into a bounded timer delay.
 */
using System;
using System.Linq;

namespace TalneTec.Core;

public static class EnforcementSchedule
{
    public const int MarginMs = 500;
    public const int MinMs = 1000;
    public const int MaxMs = 3_600_000;

    public static DateTime? NextWake(ChildState s, DateTime now, DateTime? hatDeWake)
    {
        var marks = new System.Collections.Generic.List<DateTime>();
        if (s.NextChange(now) is { } nc) marks.Add(nc);
        if (hatDeWake is { } hd) marks.Add(hd);
        // Marks at or before now are dropped; if none remain, there is nothing to wait for.
        marks = marks.Where(m => m > now).ToList();
        return marks.Count == 0 ? null : marks.Min();
    }

    public static int? IntervalMs(ChildState s, DateTime now, DateTime? hatDeWake)
    {
        if (NextWake(s, now, hatDeWake) is not { } wake) return null;
        // Adds the margin so the wake lands just after the change; e.g. 200 ms ahead gives 700,
        // which is raised to the 1000 minimum.
        var ms = Math.Clamp((wake - now).TotalMilliseconds + MarginMs, MinMs, MaxMs);
        return (int)Math.Min(ms, int.MaxValue);
    }
}
