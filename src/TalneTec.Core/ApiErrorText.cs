namespace TalneTec.Core;

/// <summary>
/// The error shown for a rejected request. A typed code with catalogue copy maps to that
/// copy; otherwise the server's own message is shown.
/// </summary>
public static class ApiErrorText
{
    /// <summary>
    /// A null or uncatalogued code falls back to the server's own message, never to generic copy.
    /// </summary>
    public static string For(string? code, string serverError) =>
        code is not null && DesktopText.Keys.Contains("api.code." + code)
            ? DesktopText.T("api.code." + code)
            : serverError;
}
