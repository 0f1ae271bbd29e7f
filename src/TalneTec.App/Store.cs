/*
 * Keeps the app's settings, the child's state and the reminder data as JSON files in one per-user
 * folder, and wraps secrets with Windows DPAPI for the current user. Load and Write share one
 * lock, so a read cannot meet a half-done replace from another thread. Both log and swallow
 * errors: a missing or broken file gives a fresh default object, and a failed save leaves the old
 * file in place. Verifiers are saved with the family and device ids they were written for, so they
 * can later be checked against the current ones. HatDeStore uses the same folder and helpers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalneTec.Core;

namespace TalneTec.App;

/// <summary>
/// The data folder (LocalApplicationData\TalneTec): settings and the child's state as JSON
/// files, secrets protected with DPAPI for the current user.
/// </summary>
public static class Store
{
    /// <summary>
    /// One lock for every Load, Write and ResetState, including the calls HatDeStore makes through
    /// Load and Write.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneTec");
    private static string SettingsPath => Path.Combine(Dir, "settings.json");
    private static string StatePath => Path.Combine(Dir, "state.json");

    internal static T Load<T>(string path) where T : new()
    {
        lock (Gate)
        {
            // Any of these gives new T(): an absent file, an unreadable file, invalid JSON, or a
            // file holding the JSON literal null, which deserializes to null. Only the exception
            // type is logged.
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T(); }
            catch (Exception ex) { Diag.Log("LOAD_ERROR", Path.GetFileName(path) + ": " + ex.GetType().Name); return new T(); }
        }
    }

    internal static void Write(string path, string text)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Write beside, then replace, so a crash never leaves half a file.
                File.WriteAllText(path + ".tmp", text);
                // If this copy throws, the .tmp file stays behind and the error is only logged.
                // The next Write overwrites that file.
                File.Copy(path + ".tmp", path, true);
                File.Delete(path + ".tmp");
            }
            catch (Exception ex) { Diag.Log("SAVE_ERROR", Path.GetFileName(path) + ": " + ex.GetType().Name); }
        }
    }

    internal static void Write<T>(string path, T value) => Write(path, JsonSerializer.Serialize(value, Json));

    public static Settings LoadSettings() => Load<Settings>(SettingsPath);
    public static void Save(Settings cfg) => Write(SettingsPath, cfg);

    public static ChildState LoadState() => Load<ChildState>(StatePath);
    public static void Save(ChildState state) => Write(StatePath, state);
    public static void ResetState()
    {
        // After this, LoadState returns a new ChildState. Deleting a file that is already gone
        // does not throw, and any other failure is ignored without a log.
        lock (Gate) { try { File.Delete(StatePath); } catch { } }
    }

    public static string Protect(string plain)
    {
        // Null or empty input is stored as "", not as a DPAPI blob. Unprotect turns "" back into
        // "".
        if (string.IsNullOrEmpty(plain)) return "";
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return "";
        // Text that is not base64, or that was protected under another Windows user or machine,
        // comes back as "". Callers cannot tell that case apart from a secret that was never set.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }

    public static void SaveVerifiers(Settings cfg, IEnumerable<string> verifiers, string? familyId, string? deviceId)
    {
        // Empty strings are dropped, and null ids are stored as "". LoadVerifiers compares these
        // ids with the ones in cfg.
        cfg.Verifiers = verifiers.Where(v => v.Length > 0).ToList();
        cfg.VerifiersFamilyId = familyId ?? "";
        cfg.VerifiersDeviceId = deviceId ?? "";
        Save(cfg);
    }

    /// <summary>The stored verifiers, only when they were written for this family and device.</summary>
    public static List<string> LoadVerifiers(Settings cfg) =>
        ParentPin.UsableVerifiers(cfg.VerifiersFamilyId, cfg.VerifiersDeviceId, cfg.FamilyId, cfg.DeviceId, cfg.Verifiers).ToList();

    public static void ClearVerifiers(Settings cfg)
    {
        cfg.Verifiers = [];
        cfg.VerifiersFamilyId = "";
        cfg.VerifiersDeviceId = "";
        Save(cfg);
    }

    public static bool LegacyPinMatches(Settings cfg, string pin) => ParentPin.MatchesVerifier(pin, cfg.PinHash);
}

/// <summary>Hạt Dẻ's reminder settings (from the policy) and the milestones already spoken.</summary>
public static class HatDeStore
{
    private static string SettingsPath => Path.Combine(Store.Dir, "hatde_settings.json");
    private static string FiredPath => Path.Combine(Store.Dir, "hatde_fired.json");

    public static HatDeSettings LoadSettings()
    {
        // Unlike Store.Load, this read takes no lock and logs nothing. A missing or unparseable
        // file falls back to HatDeSettings.Standard.
        try { return File.Exists(SettingsPath) ? HatDeSettings.Parse(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(SettingsPath))) : HatDeSettings.Standard; }
        catch { return HatDeSettings.Standard; }
    }

    public static HatDeSettings SaveSettings(System.Text.Json.Nodes.JsonNode raw)
    {
        // The raw JSON text is stored unchanged, so LoadSettings parses it again every time it
        // reads the file.
        Store.Write(SettingsPath, raw.ToJsonString());
        return HatDeSettings.Parse(raw);
    }

    public static HatDeFiredStore LoadFired() => Store.Load<HatDeFiredStore>(FiredPath);
    public static void Save(HatDeFiredStore fired) => Store.Write(FiredPath, fired);
}
