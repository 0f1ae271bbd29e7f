/*
 * Maps whether the session is verified to where going home leads and whether the parent view
 * follows.
 */
namespace TalneTec.Core;

public static class GoHomeRules
{
    public enum Outcome { ParentHome, SafeOutermost }

    public static Outcome Decide(bool sessionVerified) =>
        sessionVerified ? Outcome.ParentHome : Outcome.SafeOutermost;

    public static bool WantsParentAfter(bool sessionVerified) => sessionVerified;
}
