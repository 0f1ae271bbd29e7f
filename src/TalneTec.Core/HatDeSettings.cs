/*
 * Turns either a settings object or an array of reminder entries into an enabled flag and a
 * descending list of minute milestones. Absent, unrecognised or empty input falls back to the
 * standard list or the off state.
 */
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>Tương đương DesktopHatDeSettings.java</summary>
public sealed record HatDeSettings(bool Enabled, IReadOnlyList<int> Milestones)
{
    public static readonly int[] DefaultMilestones = { 10, 5, 1, 0 };

    public static HatDeSettings Standard => new(true, DefaultMilestones);
    public static HatDeSettings Off => new(false, Array.Empty<int>());

    /// <summary>
    /// Keeps values from 0 to 120, drops repeats and sorts descending; for example 5, 10, 5, 200,
    /// -1 gives 10, 5.
    /// </summary>
    private static HatDeSettings Make(IEnumerable<int> ms)
    {
        var filtered = ms
            .Where(m => m >= 0 && m <= 120)
            .Distinct()
            .OrderByDescending(m => m)
            .ToArray();
        return new HatDeSettings(true, filtered);
    }

    private static int? IntOf(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (int)d;
        // Numeric strings such as "15" are also accepted.
        if (v.TryGetValue<string>(out var s) && int.TryParse(s, out var x)) return x;
        return null;
    }

    private static bool? BoolOf(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        return v.TryGetValue<bool>(out var b) ? b : null;
    }

    public static HatDeSettings Parse(JsonNode? raw)
    {
        if (raw is JsonObject obj)
        {
            // Only an explicit false disables; a missing or non-bool flag keeps reminders on. An
            // empty filtered list returns Standard.
            if (BoolOf(obj["mascotEnabled"]) == false) return Off;
            var arr = obj["milestones"] as JsonArray ?? new JsonArray();
            var s = Make(arr.Select(IntOf).OfType<int>());
            return s.Milestones.Count > 0 ? s : Standard;
        }
        if (raw is JsonArray arrTop)
        {
            var items = arrTop.OfType<JsonObject>().ToList();
            if (items.Count == 0) return Standard;
            // Entries without isEnabled count as enabled. Offsets are limited to 1–120 and 0 is
            // always appended, so this branch never yields an empty list.
            var enabled = items.Where(i => BoolOf(i["isEnabled"]) ?? true).ToList();
            if (enabled.Count == 0) return Off;
            return Make(enabled.Select(i => IntOf(i["timeOffsetMinutes"])).OfType<int>().Where(m => m >= 1 && m <= 120).Append(0));
        }
        return Standard;
    }
}
