using System.Net;

namespace TalneTec.Core;

/// <summary>
/// What an HTTP failure means for the session. Only a failure the server has explained
/// — a revoked token, an expired token, a refresh-token replay — counts as a confirmed
/// revocation; anything else keeps polling.
/// </summary>
public static class SessionPolicy
{
    // The distinct codes the server sets only after a failed authentication.
    private static readonly HashSet<string> Confirmed = new()
    { "UNAUTHENTICATED", "TOKEN_REVOKED", "TOKEN_EXPIRED", "TOKEN_THEFT_DETECTED" };

    /// <summary>
    /// Both 401 and 403 need one of these codes. Any other status, or a listed status without a
    /// listed code, keeps polling.
    /// </summary>
    public static bool IsConfirmedRevocation(int status, string? code) =>
        status is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden
        && code is not null && Confirmed.Contains(code);
}
