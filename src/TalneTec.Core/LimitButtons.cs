/*
 * Chooses the main limit button's command, label key and icon from whether the limit is on; Lock
 * now shows unless the state is LOCKED.
 */
namespace TalneTec.Core;

public static class LimitButtons
{
    public sealed record Plan(string MainType, string MainLabelKey, string MainIcon, bool ShowLockNow);

    public static Plan Decide(bool limitOn, string lockState) => new(
        limitOn ? CommandTypes.UnlockAll : CommandTypes.RestoreRestrictions,
        limitOn ? "limit.turn_off" : "limit.turn_on",
        limitOn ? "lock_open" : "lock",
        lockState != "LOCKED");
}
