/*
 * Declares two enums naming lock reasons and side-effect kinds, with no logic.
 */
namespace TalneTec.Core;

public enum LockReason { Paused, TempAllowed, Manual, Schedule, Free }
public enum SideEffect { None, RefreshPolicy, UploadInventory, SendHeartbeat }
