namespace TalneTec.Core;

/// <summary>
/// Tương đương DesktopEntitlementSyncRules.java — logic thuần cho reconcile entitlement.
/// </summary>
public static class EntitlementSyncRules
{
    /// <summary>
    /// Khi gói KHÔNG còn Enforced (hết hạn / ngưng phục vụ), cưỡng chế TẠM BỎ GIÁM SÁT
    /// của máy báo về: xoá khoá tay, gỡ gián đoạn, trả lượt cho phép.
    /// Tương đương DesktopEntitlementSyncRules.reconcileEntitlementPaused.
    /// </summary>
    /// <returns>true nếu thực sự có thay đổi cần gửi lên.</returns>
    public static bool ReconcileEntitlementPaused(ChildState s, bool? entitlementPaused)
    {
        // Only an explicit true acts; null and false both return false and leave the state
        // untouched.
        if (entitlementPaused != true) return false; // giám sát vẫn hiệu lực → để logic thường
        bool changed = false;
        if (s.ManualLock) { s.ManualLock = false; changed = true; }
        if (!s.Paused) { s.Paused = true; changed = true; }
        if (s.TempAllowedUntil != null) { s.TempAllowedUntil = null; changed = true; }
        // A null value also differs from false, so it is overwritten and reported as a change.
        if (s.LastServerLimit != false) { s.LastServerLimit = false; changed = true; }
        return changed;
    }
}
