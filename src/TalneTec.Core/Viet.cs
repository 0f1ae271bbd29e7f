/*
 * Turns server enum strings for platforms, commands and command states into display labels, mostly
 * through DesktopText, and formats second counts as short durations or clock text.
 */
namespace TalneTec.Core;

/// <summary>Nhãn hiển thị thống nhất cho enum/giá trị nghiệp vụ.</summary>
public static class Viet
{
    /// <summary>
    /// Three platform codes map to fixed text; null or empty gives the generic device label, and
    /// any other code is shown as is.
    /// </summary>
    public static string Platform(string? p) => p switch
    {
        "iOS" => "iPhone / iPad",
        "Android" => "Android",
        "Android_TV" => "Android TV",
        "macOS" => DesktopText.T("platform.mac"),
        "Windows" => DesktopText.T("platform.windows"),
        _ => string.IsNullOrEmpty(p) ? DesktopText.T("platform.device") : p
    };

    /// <summary>
    /// Several codes share one label; unknown codes, and null, pass through unchanged, hence the
    /// nullable result.
    /// </summary>
    public static string? Command(string? t) => t switch
    {
        "LOCK_APP" or "DEVICE_LOCK" or "REQUEST_IMMEDIATE_RESTRICTION" => DesktopText.T("limit.lock_now"),
        "UNLOCK_APP" or "RELEASE_RESTRICTION" => DesktopText.T("command.unlock"),
        "GRANT_EXTRA_TIME" => DesktopText.T("command.grant"),
        "REDUCE_EXTRA_TIME" => DesktopText.T("command.reduce"),
        "UNLOCK_ALL" => DesktopText.T("limit.turn_off"),
        "RESTORE_RESTRICTIONS" => DesktopText.T("limit.turn_on"),
        "APPLY_POLICY" => DesktopText.T("command.policy"),
        "UPDATE_APP_POLICY" => DesktopText.T("command.apps"),
        "REQUEST_APP_INVENTORY" => DesktopText.T("command.inventory"),
        "QUERY_STATUS" => DesktopText.T("command.status"),
        _ => t
    };

    public static string? CommandState(string? s) => s switch
    {
        "QUEUED" => DesktopText.T("state.queued"),
        "DELIVERED" => DesktopText.T("state.delivered"),
        "APPLIED" => DesktopText.T("state.applied"),
        "FAILED" => DesktopText.T("state.failed"),
        "UNSUPPORTED" => DesktopText.T("state.unsupported"),
        "EXPIRED" => DesktopText.T("state.expired"),
        _ => s
    };

    /// <summary>Thời lượng gọn (vd "1 giờ 5 phút", "30 giây").</summary>
    public static string Duration(long seconds)
    {
        var t = Math.Max(0, seconds);
        var h = t / 3600L;
        var m = (t % 3600L) / 60L;
        // Negative input counts as 0, and leftover seconds are dropped once there is an hour or a
        // minute: 3900 gives hours 1 and minutes 5, 3600 gives hours only, 90 gives minutes 1;
        // only under 60 does t reach the seconds text.
        if (h > 0) return m > 0 ? DesktopText.T("duration.hm", ("h", h), ("m", m)) : DesktopText.T("duration.h", ("h", h));
        return m > 0 ? DesktopText.T("duration.m", ("m", m)) : DesktopText.T("duration.s", ("s", t));
    }

    /// <summary>Thời lượng dạng đồng hồ cho "Còn lại hôm nay": mm:ss hoặc h:mm:ss.</summary>
    public static string Clock(long seconds)
    {
        var t = Math.Max(0L, seconds);
        var h = t / 3600L;
        var m = (t % 3600L) / 60L;
        var s = t % 60L;
        // Hours are not padded: 3725 gives 1:02:05, 125 gives 02:05.
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    /// <summary>
    /// Rebuilt from the comma-separated translation on each read.
    /// </summary>
    public static string[] WeekdayShort => DesktopText.T("weekday.short").Split(',');
}
