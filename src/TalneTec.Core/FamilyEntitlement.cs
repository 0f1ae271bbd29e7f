/*
 * Builds a plan snapshot from a JSON object and turns it into an access class and two display
 * strings. From reads each field with a fallback, so absent keys still yield a snapshot, and
 * numeric fields pass through Num. AccessState, HeadlineText and DetailText each test the trial
 * condition first, so a running trial outranks Paused or an EXPIRED status. Classify adds an
 * offline-unverified case for when no snapshot could be loaded.
 */
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// Snapshot thống nhất từ /devices/me/state.global.
/// Phân tích tương đương với DesktopEntitlement.from(Map) phía Java.
/// </summary>
public sealed record FamilyEntitlement(
    string Plan,
    string PlanLabel,
    string Status,
    int Limit,
    int Used,
    bool Paused,
    bool OverLimit,
    bool Enforced,
    string? ExpiresAt,
    bool TrialEligible,
    bool TrialActive,
    int TrialDaysLeft,
    int TrialTotalDays,
    string? TrialReason,
    IReadOnlyList<SubscriptionPlanInfo>? AvailablePlans = null)
{
    public static FamilyEntitlement From(JsonObject json)
    {
        // Searches products, then appleProducts, for the first object whose plan matches and whose
        // limit is above zero. For example, a PRO entry with limit 0 in products is skipped, and a
        // PRO entry with limit 6 in appleProducts gives 6; with no match the fallback is used.
        int ExtractLimit(string plan, int fallback)
        {
            foreach (var key in new[] { "products", "appleProducts" })
            {
                if (json[key] is not JsonArray arr) continue;
                foreach (var node in arr)
                {
                    if (node is not JsonObject o) continue;
                    if (o["plan"]?.ToString() == plan && Num(o["limit"]) > 0) return Num(o["limit"]);
                }
            }
            return fallback;
        }

        var plan = json["plan"]?.ToString() ?? "NONE";
        // An absent or non-object internalTrial becomes an empty object, so every trial field
        // below takes its default.
        var trial = json["internalTrial"] as JsonObject ?? new JsonObject();
        var planInfos = new SubscriptionPlanInfo[]
        {
            new("PRO", ExtractLimit("PRO", 5), "99.000đ/tháng", "999.000đ/năm"),
            new("PROMAX", ExtractLimit("PROMAX", 10), "129.000đ/tháng", "1.300.000đ/năm")
        };

        // Missing flags default to false except enforced, which defaults to true; a missing
        // totalDays gives 14.
        return new FamilyEntitlement(
            plan,
            json["planLabel"]?.ToString() ?? plan,
            json["status"]?.ToString() ?? "NONE",
            Num(json["limit"]),
            Num(json["used"]),
            json["paused"]?.GetValue<bool>() ?? false,
            json["overLimit"]?.GetValue<bool>() ?? false,
            json["enforced"]?.GetValue<bool>() ?? true,
            json["expiresAt"]?.ToString(),
            trial["eligible"]?.GetValue<bool>() ?? false,
            trial["active"]?.GetValue<bool>() ?? false,
            Num(trial["daysLeft"]),
            Num(trial["totalDays"], 14),
            trial["reason"]?.ToString(),
            planInfos);
    }

    /// <summary>
    /// Phân loại trạng thái hiển thị: executable vs expired/none.
    /// Tương đương với DesktopEntitlement.AccessState phía Java.
    /// </summary>
    public EntitlementAccessState AccessState
    {
        get
        {
            if (TrialActive || Status == "TRIAL_INTERNAL" || Status == "TRIAL" || Status == "TRIAL_ACTIVE")
                return EntitlementAccessState.TrialActive;
            // Reached only without a trial; a paused, EXPIRED or NONE snapshot skips both plan
            // checks. PRO is tested before PROMAX, so Plan PRO with Status PROMAX_ACTIVE yields
            // ProActive, and any other plan name ends in ExpiredOrNone.
            if (!Paused && Status != "EXPIRED" && Status != "NONE")
            {
                if (Plan == "PRO" || Status == "PRO_ACTIVE") return EntitlementAccessState.ProActive;
                if (Plan == "PROMAX" || Status == "PROMAX_ACTIVE") return EntitlementAccessState.PromaxActive;
            }
            return EntitlementAccessState.ExpiredOrNone;
        }
    }

    public bool IsExpiredOrNone => AccessState == EntitlementAccessState.ExpiredOrNone;

    public static EntitlementAccessState Classify(FamilyEntitlement? entitlement, bool offlineError)
    {
        // A loaded snapshot always decides; only without one does offlineError choose between
        // UnverifiedOffline and ExpiredOrNone.
        if (entitlement is not null) return entitlement.AccessState;
        return offlineError ? EntitlementAccessState.UnverifiedOffline : EntitlementAccessState.ExpiredOrNone;
    }

    /// <summary>Dòng chữ hiển thị chính — tương đương DesktopEntitlement.PlanHeadline</summary>
    public string HeadlineText
    {
        get
        {
            if (TrialActive || Status == "TRIAL_INTERNAL" || Status == "TRIAL" || Status == "TRIAL_ACTIVE")
                return DesktopText.T("plan.trial_head",
                    ("total", TrialTotalDays), ("left", Math.Max(0, TrialDaysLeft)));
            // Shown limits are floored at 5 for PRO and 10 for PROMAX, so Limit 0 on an active PRO
            // plan displays as 5.
            if (Plan == "PRO" && !Paused && Status != "EXPIRED")
                return DesktopText.T("plan.devices_head", ("plan", "TalneTec Pro"), ("used", Used), ("limit", Math.Max(Limit, 5)));
            if (Plan == "PROMAX" && !Paused && Status != "EXPIRED")
                return DesktopText.T("plan.devices_head", ("plan", "TalneTec ProMax"), ("used", Used), ("limit", Math.Max(Limit, 10)));
            // Other plans with a positive limit use PlanLabel and the raw limit. A paused snapshot
            // with status NONE falls to the expired headline, not the none headline.
            if (!Paused && Limit > 0 && Status != "EXPIRED")
                return DesktopText.T("plan.devices_head", ("plan", PlanLabel), ("used", Used), ("limit", Limit));
            if (Status == "EXPIRED" || Paused) return DesktopText.T("plan.expired_head");
            return DesktopText.T("plan.none_head", ("total", TrialTotalDays));
        }
    }

    /// <summary>Dòng chữ phụ — tương đương DesktopEntitlement.PlanDetail</summary>
    public string DetailText
    {
        get
        {
            if (TrialActive || Status == "TRIAL_INTERNAL" || Status == "TRIAL" || Status == "TRIAL_ACTIVE")
                return DesktopText.T("plan.trial_detail", ("limit", Math.Max(Limit, 5)), ("used", Used));
            // Uses the same active-with-limit test as the headline, and OverLimit picks between
            // the over-limit and max-devices texts. Without a usable limit, trial eligibility
            // chooses between the offer and the upgrade hint.
            if (!Paused && Limit > 0 && Status != "EXPIRED")
                return OverLimit
                    ? DesktopText.T("plan.over_limit", ("used", Used), ("limit", Limit))
                    : DesktopText.T("plan.max_devices", ("limit", Limit));
            if (TrialEligible) return DesktopText.T("plan.trial_offer", ("total", TrialTotalDays));
            return DesktopText.T("plan.upgrade_hint");
        }
    }

    /// <summary>
    /// Accepts integer or floating JSON numbers and truncates toward zero, so 4.7 gives 4; strings,
    /// objects, arrays and null give def.
    /// </summary>
    internal static int Num(JsonNode? n, int def = 0)
    {
        if (n is not JsonValue v) return def;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return def;
    }
}

/// <summary>
/// Hằng trạng thái entitlement phía client — tương đương DesktopEntitlement.Access enum.
/// </summary>
public enum EntitlementAccessState
{
    TrialActive,
    ProActive,
    PromaxActive,
    ExpiredOrNone,
    /// <summary>
    /// Lỗi mạng/timeout khi tải global: KHÔNG hiển thị EXPIRED cứng (trial vẫn hiệu lực).
    /// </summary>
    UnverifiedOffline
}
