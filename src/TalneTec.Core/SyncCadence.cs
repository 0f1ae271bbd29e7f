using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// Nhịp làm mới và hỏi lại trạng thái ghép — thuần logic.
/// </summary>
public static class SyncCadence
{
    public enum Scope { Full, DevicesOnly, RequestsOnly }

    /// <summary>Chu kỳ làm mới phụ huynh theo trạng thái hiển thị và tình trạng kênh thời gian thực.</summary>
    public readonly record struct Refresh(int IntervalSeconds, Scope Scope);

    public static Refresh ParentRefresh(bool visible, bool realtimeConnected)
    {
        // Visible and connected: 30 s, devices only. Visible but disconnected: 20 s, full. Hidden:
        // requests only, every 900 s if connected and 300 s if not.
        return (visible, realtimeConnected) switch
        {
            (true, true) => new Refresh(30, Scope.DevicesOnly),
            (true, false) => new Refresh(20, Scope.Full),
            (false, true) => new Refresh(900, Scope.RequestsOnly),
            (false, false) => new Refresh(300, Scope.RequestsOnly),
        };
    }

    /// <summary>Polling ghép phụ huynh: 3 giây trong phút đầu, 5 giây đến phút thứ năm, sau đó 10 giây.</summary>
    public static int PairingPollInterval(int waitedSeconds)
    {
        // Boundaries: 59 → 3, 60 → 5, 299 → 5, 300 → 10.
        return waitedSeconds < 60 ? 3 : waitedSeconds < 300 ? 5 : 10;
    }

    /// <summary>Đã đến lượt hỏi lại trạng thái ghép theo nhịp của PairingPollInterval hay chưa.</summary>
    public static bool ShouldPollPairing(int waitedSeconds, int lastPollAt)
        => waitedSeconds - lastPollAt >= PairingPollInterval(waitedSeconds);
}

/// <summary>
/// Quy tắc đồng bộ với server — thuần logic.
/// </summary>
public static class ServerSyncRules
{
    /// <summary>
    /// Chỉ dùng endpoint cũ khi server trả 401, 403 hoặc 404; các mã khác thì không.
    /// </summary>
    public static bool ShouldTryLegacy(int status) => status is 401 or 403 or 404;

    /// <summary>
    /// Lấy lại chính sách khi số phiên bản heartbeat báo khác số đang có, theo cả hai chiều.
    /// </summary>
    public static bool ShouldFetchPolicy(int? heartbeatPolicyVersion, int localVersion)
        => heartbeatPolicyVersion is int v && v != localVersion;

    /// <summary>
    /// Áp công tắc giới hạn từ server khi giá trị khác lần trước: bật thì khóa và bỏ tạm dừng, tắt thì mở khóa.
    /// Trả true khi trạng thái đã đổi; server không gửi giá trị thì bỏ qua.
    /// </summary>
    public static bool ReconcileLimit(ChildState s, bool? serverLimitEnabled)
    {
        // When the server sends null, LastServerLimit and the lock are left as they are.
        if (serverLimitEnabled is not { } v) return false;
        var previous = s.LastServerLimit;
        // When the value is unchanged, local ManualLock/Paused changes are kept until the server
        // value flips.
        if (previous == v) return false;
        s.LastServerLimit = v;
        // Switching off clears only the lock. Paused stays as it was.
        if (v) { s.ManualLock = true; s.Paused = false; }
        else { s.ManualLock = false; }
        return true;
    }
}
