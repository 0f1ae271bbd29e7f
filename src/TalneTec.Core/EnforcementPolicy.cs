namespace TalneTec.Core;

/// <summary>
/// Which applications count as "managed": TalneTec's own processes and the whole Windows
/// shell must never be torn down (closing <c>explorer</c> kills the taskbar). One rule for
/// every close path, so a name cannot be in one list and out of another.
/// </summary>
public static class AppRestrictionPolicy
{
    /// <summary>The defaults the parent sees before reporting any inventory.</summary>
    public static readonly string[] DefaultBlocklist =
    {
        "chrome", "msedge", "firefox", "brave", "opera",
        "robloxplayerbeta", "minecraft", "minecraftlauncher", "steam", "epicgameslauncher",
        "discord", "vlc", "leagueclient", "valorant",
    };

    // Never close the agent, the user-visible shell, or core Windows processes.
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "talnetec", "explorer", "dwm", "winlogon", "csrss", "lsass", "services", "svchost",
        "taskmgr", "sihost", "ctfmon", "searchhost", "startmenuexperiencehost",
        "shellexperiencehost", "textinputhost", "systemsettings", "applicationframehost",
        "runtimebroker", "lockapp", "logonui", "fontdrvhost", "consent", "smartscreen",
        "securityhealthsystray", "system", "smss", "wininit", "spoolsv", "audiodg",
        "dllhost", "conhost", "wudfhost", "searchindexer", "searchui", "searchapp",
        "msmpeng", "nissrv", "securityhealthservice", "phoneexperiencehost", "widgets",
        "gamebarpresencewriter", "useroobebroker", "werfault", "msiexec", "rundll32",
        "mmc", "control", "osk", "magnify", "narrator", "notepad", "calc", "calculatorapp",
        "mspaint", "snippingtool", "screenclippinghost", "windowsterminal", "cmd", "powershell",
    };

    private static readonly HashSet<string> BrowserExe = new(StringComparer.OrdinalIgnoreCase)
    { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "browser", "coccoc" };

    private static readonly HashSet<string> GameExe = new(StringComparer.OrdinalIgnoreCase)
    {
        "robloxplayerbeta", "robloxplayerlauncher", "minecraft", "minecraftlauncher",
        "steam", "epicgameslauncher", "leagueclient", "valorant", "riotclientservices",
        "battle.net", "garena", "fortniteclient-win64-shipping",
    };

    private static readonly HashSet<string> VideoExe = new(StringComparer.OrdinalIgnoreCase)
    {
        "discord", "vlc", "spotify", "zalo", "netflix", "tiktok", "messenger", "telegram",
        "potplayermini64",
    };

    public enum Suggestion { Games, Browsers, VideoSocial }

    /// <summary>The label the parent sees in the quick-suggestion list.</summary>
    public static string SuggestionLabel(Suggestion s) => s switch
    {
        Suggestion.Games => DesktopText.T("suggest.games"),
        Suggestion.Browsers => DesktopText.T("suggest.browsers"),
        _ => DesktopText.T("suggest.video"),
    };

    public static HashSet<Suggestion> Suggestions(string processName, string? label)
    {
        // Normalizing first lets "Chrome.exe" or a full path match the bare "chrome" in the sets.
        var exe = Normalize(processName);
        // A null label counts as empty, so only the executable name can produce a suggestion.
        var text = (label ?? "").ToLowerInvariant();
        // One process can fall into several groups at once. When nothing matches, the result is an
        // empty set rather than null.
        var set = new HashSet<Suggestion>();
        if (BrowserExe.Contains(exe) || text.Contains("browser") || text.Contains("trình duyệt")) set.Add(Suggestion.Browsers);
        if (GameExe.Contains(exe) || text.Contains("game") || text.Contains("roblox") || text.Contains("minecraft")) set.Add(Suggestion.Games);
        if (VideoExe.Contains(exe) || text.Contains("youtube") || text.Contains("tiktok") || text.Contains("netflix")) set.Add(Suggestion.VideoSocial);
        return set;
    }

    /// <summary>Strips any path and a trailing <c>.exe</c>, since the parent types a name and promises it covers the file.</summary>
    public static string Normalize(string name)
    {
        // Trim runs before GetFileName so padding cannot survive. Example: "  C:\Apps\Steam.EXE "
        // becomes "Steam". Only one trailing ".exe" is removed.
        var trimmed = Path.GetFileName(name.Trim());
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }

    public static bool IsProtected(string processName) =>
        Protected.Contains(Normalize(processName));

    /// <summary>Whether an observed process should be closed right now.</summary>
    public static bool ShouldClose(string processName, bool hasWindow, ChildState s, bool locked)
    {
        var key = Normalize(processName);
        // When unlocked, for an empty name, or for a protected name, nothing closes. The protected
        // check runs before the list, so an allowlist that omits explorer still leaves it running.
        if (!locked || key.Length == 0 || IsProtected(key)) return false;

        // Null ManagedApps falls back to the defaults. An empty list stays empty: in blocklist
        // mode nothing closes, and in allowlist mode every windowed app closes.
        var apps = new HashSet<string>(
            s.ManagedApps ?? DefaultBlocklist.ToList(), StringComparer.OrdinalIgnoreCase);
        // Any mode other than "ALLOWLIST", including null, acts as a blocklist. Windowless
        // processes are never closed under an allowlist.
        return s.RestrictionMode == "ALLOWLIST"
            ? hasWindow && !apps.Contains(key)   // every visible app not on the list closes
            : apps.Contains(key);                // only these names close
    }
}
