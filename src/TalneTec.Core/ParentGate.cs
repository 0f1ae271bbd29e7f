using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// PIN = format check, 4-6 digits. Verifier = PBKDF2-HMAC-SHA256, 10,000
/// iterations, hex lowercase; verifier string is "salt:hexhash".
/// </summary>
public static class ParentPin
{
    /// <summary>
    /// Changing either constant changes every derived hash, so verifiers stored with the old values
    /// stop matching.
    /// </summary>
    public const int Iterations = 10000;
    public const int KeyBytes = 32;

    /// <summary>
    /// Only ASCII 0-9 count, so other Unicode digits are rejected; null fails.
    /// </summary>
    public static bool IsValidFormat(string? pin)
        => pin is { Length: >= 4 and <= 6 } && pin.All(c => c is >= '0' and <= '9');

    public static string Hash(string pin, string salt)
    {
        // The salt is UTF-8 text, not hex-decoded; 32 key bytes give 64 hex characters.
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(salt), Iterations, HashAlgorithmName.SHA256, KeyBytes);
        return Convert.ToHexString(key).ToLowerInvariant();
    }

    /// <summary>Constant-time compare of salt:hex verifier; returns false on any parse issue (fail closed).</summary>
    public static bool MatchesVerifier(string pin, string verifier)
    {
        // The format check runs first, so a malformed PIN never costs a PBKDF2 run.
        if (string.IsNullOrEmpty(verifier) || !IsValidFormat(pin)) return false;
        var colon = verifier.IndexOf(':');
        // The salt is everything before the first colon; e.g. ":abc" and "salt:" are both
        // rejected.
        if (colon <= 0 || colon == verifier.Length - 1) return false;
        var salt = verifier[..colon];
        // Trimmed and lowercased so that a verifier stored in uppercase hex still matches.
        var expected = verifier[(colon + 1)..].Trim().ToLowerInvariant();
        var actual = Hash(pin, salt);
        // Equal-length inputs are compared without early exit; a length mismatch returns false.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// Offline verifiers are usable ONLY for the cached family/device pair they
    /// were written under.
    /// </summary>
    public static IReadOnlyList<string> UsableVerifiers(string? storedFamilyId, string? storedDeviceId, string? currentFamilyId, string? currentDeviceId, IEnumerable<string>? verifiers)
    {
        // Both family ids must be present and equal; a missing id on either side yields no
        // verifiers.
        if (string.IsNullOrEmpty(storedFamilyId) || string.IsNullOrEmpty(currentFamilyId) || storedFamilyId != currentFamilyId) return Array.Empty<string>();
        // An empty stored device id skips the device check; otherwise the current id must equal it
        // exactly.
        if (!string.IsNullOrEmpty(storedDeviceId) && storedDeviceId != currentDeviceId) return Array.Empty<string>();
        // A null sequence gives an empty list.
        return (verifiers ?? Array.Empty<string>()).ToList();
    }

    public static bool VerifyOffline(string pin, IEnumerable<string> verifiers)
    {
        // Evaluate every verifier (no early exit) to keep timing uniform.
        bool ok = false;
        // A null sequence counts as no verifiers and yields false.
        foreach (var v in verifiers ?? Array.Empty<string>()) ok |= MatchesVerifier(pin, v);
        return ok;
    }
}

/// <summary>
/// Pure decisions for guarding sensitive parent actions. A server rejection
/// wins even if the PIN also matches a local offline verifier; a local match
/// only authorizes when the server gave no definitive answer.
/// </summary>
public static class ParentGateRules
{
    public enum Result { Allowed, Incorrect, Locked, NotSet, OfflineNoVerifiers, OfflineIncorrect }

    /// <summary>
    /// Order matters: 2xx, then lock, then PIN_NOT_SET, then 400/401/403; e.g. 403 with code
    /// PIN_LOCKED gives Locked, not Incorrect.
    /// </summary>
    public static Result Decide(int status, string? code, string? pin, IReadOnlyCollection<string>? storedVerifiers)
    {
        if (status is >= 200 and <= 299) return Result.Allowed;
        if (status == 429 || code == "PIN_LOCKED") return Result.Locked;
        if (code == "PIN_NOT_SET") return Result.NotSet;
        // 400/401/403 are server authority; a local PIN/verifier match must NOT
        // override them.
        if (status is 400 or 401 or 403) return Result.Incorrect;
        // Otherwise a local match may authorize ONLY when there IS cached
        // verifier material.
        if (storedVerifiers is null || storedVerifiers.Count == 0) return Result.OfflineNoVerifiers;
        // Reached for any other status, e.g. 0 or 500; a null PIN becomes "", fails the format
        // check and gives OfflineIncorrect.
        return ParentPin.VerifyOffline(pin ?? "", storedVerifiers) ? Result.Allowed : Result.OfflineIncorrect;
    }

    /// <summary>
    /// Allowed maps to an empty key, meaning no message.
    /// </summary>
    public static string MessageKey(Result r) => r switch
    {
        Result.Incorrect or Result.OfflineIncorrect => "gate.pin_incorrect",
        Result.Locked => "gate.pin_locked",
        Result.NotSet => "gate.pin_not_set",
        Result.OfflineNoVerifiers => "gate.offline_no_verifiers",
        _ => "",
    };
}

/// <summary>
/// Lending mode rules. Legacy mode "solo" migrates to parent mode with lending
/// active.
/// </summary>
public static class LendingRules
{
    /// <summary>
    /// Only the exact, case-sensitive "solo" migrates, and its lending flag is forced to true.
    /// </summary>
    public static (string Mode, bool LendingActive) Migrate(string mode, bool lendingActive)
        => mode == "solo" ? ("parent", true) : (mode, lendingActive);

    /// <summary>
    /// Any other mode string is never restricted.
    /// </summary>
    public static bool Restricted(string mode, bool lendingActive, bool childActive)
        => (mode == "child" && childActive) || (mode == "parent" && lendingActive);

    /// <summary>
    /// An empty own id never counts as self, even when the target is empty too.
    /// </summary>
    public static bool IsSelfTarget(string targetDeviceId, string thisDeviceId)
        => !string.IsNullOrEmpty(thisDeviceId) && targetDeviceId == thisDeviceId;

    public static JsonObject LocalResult(string state, string detail)
    {
        // Unknown or differently cased states collapse to FAILED.
        var normalized = state is "APPLIED" or "FAILED" or "UNSUPPORTED" ? state : "FAILED";
        var result = new JsonObject
        {
            ["state"] = normalized,
            ["enforcementDetails"] = detail,
        };
        if (normalized != "APPLIED") result["failureReason"] = detail;
        return result;
    }
}

/// <summary>
/// App restriction picker rules: start state, adding apps to a tab, the save
/// payload and when saving is offered.
/// </summary>
public static class AppPickerRules
{
    private const string Blocklist = "BLOCKLIST", Allowlist = "ALLOWLIST";

    /// <summary>
    /// Case-insensitive, so "App" and "app" count as one entry.
    /// </summary>
    private static HashSet<string> Clean(IEnumerable<string> s) =>
        s.Where(x => !string.IsNullOrWhiteSpace(x) && !AppRestrictionPolicy.IsProtected(x))
         .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Start state: any stored mode other than ALLOWLIST is BLOCKLIST. A missing
    /// managed set falls back to the default blocklist in BLOCKLIST mode and to
    /// an empty list otherwise; a stored empty list stays empty. The managed
    /// list goes to the active tab, the other tab starts empty.
    /// </summary>
    public static (string Mode, HashSet<string> Blocked, HashSet<string> Allowed) Start(
        string storedMode, IEnumerable<string>? managed)
    {
        string mode = storedMode == Allowlist ? Allowlist : Blocklist;
        var managedSet = new HashSet<string>(managed ?? (mode == Blocklist ? AppRestrictionPolicy.DefaultBlocklist : Array.Empty<string>()),
                                        StringComparer.OrdinalIgnoreCase);
        var other = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The tuple order is (mode, blocked, allowed); the managed set fills the active mode's
        // slot.
        return mode == Allowlist ? (mode, other, managedSet) : (mode, managedSet, other);
    }

    /// <summary>
    /// Mutates the passed sets. The other tab is cleared only if at least one non-blank id was
    /// added. Protected packages are not filtered here.
    /// </summary>
    public static string Check(string tab, ISet<string> blocked, ISet<string> allowed, IEnumerable<string> ids)
    {
        var mode = tab == Allowlist ? Allowlist : Blocklist;
        var managed = mode == Allowlist ? allowed : blocked;
        var other = mode == Allowlist ? blocked : allowed;
        bool changed = false;
        foreach (var id in ids)
            if (!string.IsNullOrWhiteSpace(id)) { managed.Add(id); changed = true; }
        if (changed) other.Clear();
        return mode;
    }

    /// <summary>
    /// otherModePackages is always sent empty, and any mode but ALLOWLIST is sent as BLOCKLIST.
    /// </summary>
    public static JsonObject Payload(IEnumerable<string> managed, string mode) => new()
    {
        ["managedPackages"] = new JsonArray(managed.Select(x => (JsonNode)x).ToArray()),
        ["otherModePackages"] = new JsonArray(),
        ["restrictionMode"] = mode == Allowlist ? Allowlist : Blocklist,
    };

    /// <summary>
    /// Save is offered only for a real config change. An empty list for the
    /// active mode is savable only when it clears a non-empty list of the same
    /// mode.
    /// </summary>
    public static bool CanSave(bool hasApps, string initialMode,
        IEnumerable<string> initialBlocked, IEnumerable<string> initialAllowed,
        string mode, IEnumerable<string> blocked, IEnumerable<string> allowed)
    {
        if (!hasApps) return false;
        var ib = Clean(initialBlocked);
        var ia = Clean(initialAllowed);
        var cb = Clean(blocked);
        var ca = Clean(allowed);
        // Change detection ignores protected packages, blank entries and
        // case-only duplicates.
        if (mode == initialMode && cb.SetEquals(ib) && ca.SetEquals(ia)) return false;
        var active = mode == Allowlist ? ca : cb;
        var initialActive = initialMode == Allowlist ? ia : ib;
        // E.g. switching from BLOCKLIST {x} to an empty ALLOWLIST is not savable, while emptying
        // BLOCKLIST {x} in the same mode is.
        return active.Count > 0 || (mode == initialMode && initialActive.Count > 0);
    }
}
