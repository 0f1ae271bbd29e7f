/*
 * Defines recurring lock windows and finds which one is active at a given moment, or when the next
 * one starts. ScheduleRule holds a window as "HH:mm" start and end strings plus ISO weekdays
 * (Monday 1 to Sunday 7), and converts to and from JSON. ScheduleEngine copies the rule list once
 * and evaluates only enabled rules. A rule whose end is earlier than its start runs past midnight
 * and belongs to the day it started. Both engine methods skip rules with unparseable or equal
 * times.
 */
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// Haftanın günleri: ISO 1..7 (Pzt=1 ... Paz=7). dowIso = 1 + ((dow + 6) % 7).
public sealed class ScheduleRule
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "sch_" + Guid.NewGuid().ToString("N")[..8];
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = DesktopText.T("schedule.default_name");
    [System.Text.Json.Serialization.JsonPropertyName("startTime")] public string StartTime { get; set; } = "21:00";
    [System.Text.Json.Serialization.JsonPropertyName("endTime")] public string EndTime { get; set; } = "06:30";
    [System.Text.Json.Serialization.JsonPropertyName("daysOfWeek")] public List<int> DaysOfWeek { get; set; } = new() { 1, 2, 3, 4, 5, 6, 7 };
    [System.Text.Json.Serialization.JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Returns minutes since midnight; any third part such as seconds is ignored, and an hour or
    /// minute out of range gives null. For example, "06:30" gives 390.
    /// </summary>
    public static int? Minutes(string text)
    {
        var parts = text.Split(':');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
        {
            return null;
        }

        return h is < 0 or > 23 || m is < 0 or > 59 ? null : h * 60 + m;
    }

    public static ScheduleRule? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        var s = o["startTime"]?.GetValue<string>();
        var e = o["endTime"]?.GetValue<string>();
        if (s == null || e == null)
        {
            return null;
        }

        // Null array entries become 0 and are dropped, as are values outside 1..7. A missing array
        // falls back to every day, but an array that filters to empty stays empty.
        var days = (o["daysOfWeek"] as JsonArray)?.Select(x => x?.GetValue<int>() ?? 0).Where(d => d is >= 1 and <= 7).ToList();
        return new ScheduleRule
        {
            Id = o["id"]?.GetValue<string>() ?? s + "-" + e,
            Name = o["name"]?.GetValue<string>() ?? DesktopText.T("schedule.default_name"),
            StartTime = s,
            EndTime = e,
            DaysOfWeek = days ?? new List<int>() { 1, 2, 3, 4, 5, 6, 7 },
            IsEnabled = o["isEnabled"]?.GetValue<bool>() ?? true
        };
    }

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["startTime"] = StartTime,
        ["endTime"] = EndTime,
        ["daysOfWeek"] = new JsonArray(DaysOfWeek.Select(d => (JsonNode)d).ToArray()),
        ["isEnabled"] = IsEnabled
    };
}

public sealed record ActiveWindow(string Key, string Name, DateTime Start, DateTime End);

public sealed class ScheduleEngine(IEnumerable<ScheduleRule> rules)
{
    private readonly List<ScheduleRule> _rules = rules.ToList();

    /// <summary>
    /// Converts .NET DayOfWeek (Sunday = 0) to ISO: Sunday gives (0+6)%7+1 = 7 and Monday gives 1.
    /// </summary>
    private static int Weekday(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1;

    public ActiveWindow? Active(DateTime now)
    {
        var mins = now.Hour * 60 + now.Minute;
        var dow = Weekday(now);
        var yesterday = dow == 1 ? 7 : dow - 1;
        var day = now.Date;
        // The first enabled rule in list order that covers now wins, even if later rules overlap.
        foreach (var r in _rules.Where(r => r.IsEnabled))
        {
            var s = ScheduleRule.Minutes(r.StartTime);
            var e = ScheduleRule.Minutes(r.EndTime);
            if (s == null || e == null || s == e)
            {
                continue;
            }

            // An empty day list means every day.
            var days = r.DaysOfWeek.Count > 0 ? r.DaysOfWeek : [1, 2, 3, 4, 5, 6, 7];
            if (s < e)
            {
                // A same-day window covers start inclusive to end exclusive.
                if (!days.Contains(dow) || mins < s.Value || mins >= e.Value)
                {
                    continue;
                }

                return new ActiveWindow($"{r.Id}@{day:yyyyMMdd}", r.Name, day.AddMinutes(s.Value), day.AddMinutes(e.Value));
            }

            // This is the evening part of an overnight window on a listed day. For 21:00–06:30 at
            // Monday 22:00, End is Tuesday 06:30 (1440 + 390 minutes).
            if (days.Contains(dow) && mins >= s.Value)
            {
                return new ActiveWindow($"{r.Id}@{day:yyyyMMdd}", r.Name, day.AddMinutes(s.Value), day.AddMinutes(1440 + e.Value));
            }

            // This is the morning tail of a window that started on a listed previous day. The key
            // keeps the start date, so it stays the same across midnight.
            if (days.Contains(yesterday) && mins < e.Value)
            {
                return new ActiveWindow($"{r.Id}@{day.AddDays(-1):yyyyMMdd}", r.Name, day.AddDays(-1).AddMinutes(s.Value), day.AddMinutes(e.Value));
            }
        }

        return null;
    }

    public (DateTime At, string Name)? NextStart(DateTime now)
    {
        (DateTime, string)? best = null;
        // Scans today plus seven days, so a rule on a single weekday is still found when today's
        // start has already passed.
        for (var add = 0; add <= 7; add++)
        {
            var day = now.Date.AddDays(add);
            foreach (var r in _rules.Where(r => r.IsEnabled))
            {
                var s = ScheduleRule.Minutes(r.StartTime);
                var e = ScheduleRule.Minutes(r.EndTime);
                if (s == null || e == null || s == e || !(r.DaysOfWeek.Count > 0 ? r.DaysOfWeek : [1, 2, 3, 4, 5, 6, 7]).Contains(Weekday(day)))
                {
                    continue;
                }

                var at = day.AddMinutes(s.Value);
                // Only starts strictly after now count, so a window already running today is not
                // reported.
                if (at > now && (best == null || at < best.Value.Item1))
                {
                    best = (at, r.Name);
                }
            }

            if (best != null && add >= 1)
            {
                break;
            }
        }

        return best;
    }
}
