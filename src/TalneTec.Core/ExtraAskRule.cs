namespace TalneTec.Core {

public static class ExtraAskRule {
    public const int ThresholdSeconds = 300;
    public enum Show { Hidden, Button, Pending, UsedToday }
    /// <summary>Show "Ask for" iff paired && childScreen && (TEMP_ALLOWED<300 | MANUAL | SCHEDULE | LIMIT). State overrides: pending→Pending, else UsedToday. Hidden otherwise.</summary>
    public static Show Decide(bool paired, bool childScreen, string? lockType, int remainingSeconds, bool pending, bool canRequestToday) {
        if (!paired || !childScreen) return Show.Hidden;
        // TEMP_ALLOWED qualifies only near expiry: 299 seconds remaining shows the control, but
        // 300 hides it. Unknown or null lock types stay hidden.
        var eligible = lockType switch {
            "TEMP_ALLOWED" => remainingSeconds < ThresholdSeconds,
            "MANUAL" or "SCHEDULE" or "LIMIT" => true,
            _ => false,
        };
        if (!eligible) return Show.Hidden;
        // Pending is checked before the daily allowance, so an open request shows Pending even
        // when today's request is used.
        if (pending) return Show.Pending;
        if (!canRequestToday) return Show.UsedToday;
        return Show.Button;
    }
}

}
