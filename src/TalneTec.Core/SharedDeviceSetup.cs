/*
 * Stateless checks that choose the next setup step and decide whether recovery is allowed.
 */
namespace TalneTec.Core;

public static class SharedDeviceSetup
{
    public enum Step { Login, CreatePin, VerifyPin }

    /// <summary>
    /// Login comes first; once authenticated, an existing PIN is verified, otherwise one is
    /// created.
    /// </summary>
    public static Step Next(bool authenticated, bool hasPin)
        => !authenticated ? Step.Login : hasPin ? Step.VerifyPin : Step.CreatePin;

    public static bool SameFamily(string expected, string actual)
        => !string.IsNullOrWhiteSpace(expected) && expected == actual;

    /// <summary>
    /// With an owner set, owner and family must match; without one, both the old PIN and
    /// confirmation are required.
    /// </summary>
    public static bool CanRecover(string owner, string family, bool authenticated, bool oldPinVerified, bool confirmed)
        => authenticated && !string.IsNullOrWhiteSpace(family)
           && (!string.IsNullOrEmpty(owner) ? SameFamily(owner, family)
               : oldPinVerified && confirmed);
}
