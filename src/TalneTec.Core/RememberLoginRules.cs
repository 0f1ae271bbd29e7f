/*
 * A null remember-login setting counts as off, so nothing is persisted or restored.
 */
namespace TalneTec.Core;

public static class RememberLoginRules
{
    public static bool Persist(bool? rememberLogin) => rememberLogin == true;
    public static bool RestoreOnStart(bool? rememberLogin, bool hasStoredToken) => Persist(rememberLogin) && hasStoredToken;
}
