/*
 * The exact strings that command messages carry as their type. They are compared as plain strings,
 * so each value must match the wire text character for character; for example, GrantExtraTime
 * equals the literal the server writes when it approves extra time.
 */
namespace TalneTec.Core;

/// <summary>The command types the server sends to a child's device.</summary>
public static class CommandTypes
{
    public const string LockApp = "LOCK_APP";
    public const string DeviceLock = "DEVICE_LOCK";
    public const string RequestImmediateRestriction = "REQUEST_IMMEDIATE_RESTRICTION";
    public const string UnlockApp = "UNLOCK_APP";
    public const string ReleaseRestriction = "RELEASE_RESTRICTION";
    public const string GrantExtraTime = "GRANT_EXTRA_TIME";
    public const string ReduceExtraTime = "REDUCE_EXTRA_TIME";
    public const string UnlockAll = "UNLOCK_ALL";
    public const string RestoreRestrictions = "RESTORE_RESTRICTIONS";
    public const string ApplyPolicy = "APPLY_POLICY";
    public const string UpdateAppPolicy = "UPDATE_APP_POLICY";
    public const string RequestAppInventory = "REQUEST_APP_INVENTORY";
    public const string QueryStatus = "QUERY_STATUS";
}
