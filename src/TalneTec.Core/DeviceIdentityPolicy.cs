/*
 * Maps a server response status and code to a device action, counting consecutive unauthenticated
 * rejections; removal, revocation, unpairing and any 2xx reply reset the count.
 */
namespace TalneTec.Core {
public static class DeviceIdentityPolicy {
    public enum Action { None, Count, Unpair, StopRemoved }
    public const int UnauthLimit = 3;
    public static (Action action, int rejectCount) OnResponse(int status, string? code, int rejectCount) {
        if (status == 410 && code == "DEVICE_REMOVED") return (Action.StopRemoved, 0);
        if (status == 403 && code == "DEVICE_REVOKED") return (Action.StopRemoved, 0);
        if (status == 401 && code == "DEVICE_UNAUTHENTICATED") {
            // With UnauthLimit 3, counts go 0→1 and 1→2, then the third rejection unpairs.
            return rejectCount + 1 < UnauthLimit ? (Action.Count, rejectCount + 1) : (Action.Unpair, 0);
        }
        if (status is >= 200 and <= 299) return (Action.None, 0);
        return (Action.None, rejectCount);
    }
}
}
