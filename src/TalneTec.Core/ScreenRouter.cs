/*
 * Decides which screen to show from the device kind, borrowing, session and navigation flags, and
 * when borrowing should end or resume around login.
 */
namespace TalneTec.Core;

public static class ScreenRouter
{
    public enum Kind { None, Child, Lending }
    public enum Screen { Child, ParentHome, Login, Pairing, Welcome }

    public static Screen Route(Kind kind, bool borrowing, bool session, bool wantsParent, bool pairingInProgress, bool showingWelcome = false)
    {
        if (kind == Kind.Child)
        {
            // Child devices never reach Pairing; without a parent request they show the child or
            // welcome screen.
            if (!wantsParent) return showingWelcome ? Screen.Welcome : Screen.Child;
            return session ? Screen.ParentHome : Screen.Login;
        }
        if (kind == Kind.Lending && borrowing)
        {
            // While borrowing, a parent request needs login first.
            if (wantsParent && !session) return Screen.Login;
            return !wantsParent && showingWelcome ? Screen.Welcome : Screen.Child;
        }
        // Covers None and lending when not borrowing: session wins, then pairing, then welcome
        // unless the parent view is wanted.
        return session ? Screen.ParentHome
            : pairingInProgress ? Screen.Pairing
            : !wantsParent ? Screen.Welcome
            : Screen.Login;
    }

    /// <summary>
    /// Legacy lending counts only outside child mode; an unenrolled child device is None.
    /// </summary>
    public static Kind KindOf(string mode, bool enrolled, bool legacyLending) =>
        mode == "child" ? (enrolled ? Kind.Child : Kind.None) : (enrolled || legacyLending ? Kind.Lending : Kind.None);

    public static bool ResumeBorrowingOnSessionLost(Kind kind, bool borrowing) => kind == Kind.Lending && !borrowing;
    public static bool EndBorrowingAfterLogin(Kind kind, bool borrowing, bool wantsParent) => kind == Kind.Lending && borrowing && wantsParent;
}
