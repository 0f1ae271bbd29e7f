namespace TalneTec.Core;

/// <summary>
/// The countdown target: the epoch second at which the lock takes effect, and the revision it belongs to.
/// </summary>
public sealed record HatDeTarget(long LockAtEpoch, string Revision);

public sealed record HatDeDecision(int? Fire, IReadOnlyList<string> MarkFired, long? NextWakeEpoch, long SecondsLeft);

public static class HatDeEngine
{
    /// <summary>Seconds past the lock time during which a decision is still made; beyond this the target is stale and nothing happens.</summary>
    public const int GraceAfterZero = 90;

    public static string Key(string revision, int minute) => $"{revision}#{minute}";

    /// <summary>
    /// Pure decision. `Fire` is the band to speak now (the nearest milestone that has
    /// arrived and not been spoken yet) or null; `MarkFired` are the `{revision}#{m}`
    /// keys to persist, including keys already past so they are dropped without a cue.
    /// </summary>
    public static HatDeDecision Evaluate(long nowEpoch, HatDeTarget? target, HatDeSettings settings, ISet<string> fired)
    {
        if (!settings.Enabled || target is null || settings.Milestones.Count == 0)
            return new HatDeDecision(null, Array.Empty<string>(), null, 0);
        long remaining = target.LockAtEpoch - nowEpoch;
        // Past the grace window, nothing is marked and no wake is scheduled.
        if (remaining < -GraceAfterZero)
            return new HatDeDecision(null, Array.Empty<string>(), null, remaining); // stale

        int? fire = null;
        var mark = new List<string>();
        var milestones = settings.Milestones.OrderBy(m => m).ToList();
        // The list is sorted ascending, so this picks the nearest milestone already reached. With
        // milestones 10, 5, 1 and 250s left, it picks 5.
        int arrived = milestones.FindIndex(m => remaining <= m * 60L); // smallest minute already reached
        if (arrived >= 0)
        {
            int band = milestones[arrived];
            // Every larger milestone is marked as well, so passed ones are never spoken later.
            mark = settings.Milestones.Where(m => m >= band).Select(m => Key(target.Revision, m)).ToList();
            // Keys are marked even when the band already fired, so a repeat call only re-persists
            // them.
            if (!fired.Contains(Key(target.Revision, band)))
                fire = band;
        }

        // The earliest milestone instant still in the future. A 0 milestone yields the lock time
        // itself. It is null once all have passed.
        var steps = settings.Milestones.Select(m => target.LockAtEpoch - m * 60L).Where(t => t > nowEpoch).ToList();
        long? next = steps.Count > 0 ? steps.Min() : null;
        return new HatDeDecision(fire, mark, next, remaining);
    }
}

/// <summary>The fired-state store: a small persisted set of `{revision}#{m}` keys, pruned by age.</summary>
public sealed class HatDeFiredStore
{
    public Dictionary<string, long> Keys { get; set; } = new();

    public ISet<string> Set() => new HashSet<string>(Keys.Keys);

    public void Mark(IEnumerable<string> keys, long lockAtEpoch)
    {
        // Stores the lock time rather than now, so pruning ages keys by their run.
        foreach (var k in keys) Keys[k] = lockAtEpoch;
    }

    /// <summary>Drop keys whose run is long past (lock a day ago or more).</summary>
    public void Prune(long nowEpoch)
    {
        // Materialized first because the dictionary cannot be modified while it is being
        // enumerated.
        foreach (var k in Keys.Where(p => p.Value <= nowEpoch - 86400).Select(p => p.Key).ToList())
            Keys.Remove(k);
    }
}
