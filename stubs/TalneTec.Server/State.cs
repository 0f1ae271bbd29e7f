// Stand-in for the TalneTec backend (not the real service): the in-memory model and its helpers.
// Everything lives in process memory under one lock (S.Gate); nothing is saved.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TalneTec.Server;

/// An error answer: HTTP status plus the {code, error} body that ApiClient reads.
sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

sealed class User { public string Id = S.NewId("usr"), Email = "", Name = "", Password = "", FamilyId = ""; public bool Verified = true; }

sealed class Family
{
    public string Id = S.NewId("fam"), Name = "";
    public List<string> Pins = [];               // ParentPin verifiers "salt:hex"
    public DateTime? TrialUntil;                 // a trial starts once; no paid plan is ever granted here
}

sealed class Session
{
    public string Id = S.NewId("ses"), UserId = "", DeviceId = "", Refresh = S.Token();
    public DateTime LastUsed = DateTime.UtcNow;
    public DateTime? ReauthAt;
    public bool Revoked;
}

sealed class Device
{
    public string Id = "", FamilyId = "", Name = "", Platform = "Windows", OsVersion = "", Secret = "", Mode = "child"; // Mode: child (paired) or self (enrolled by a parent)
    public bool Removed, UsageReported, LimitEnabled;
    public DateTime? LastSeen;
    public string? LockState;
    public long LockUntil, Usage;
    public JsonObject? Apps, Permissions;        // as the device last reported them
    public int PolicyVersion = 1;
    public JsonArray Schedule = [];
    public JsonNode Reminders = new JsonObject(), Requested = new JsonObject();
    public string Restriction = "BLOCKLIST";
    public int PinFailures;
    public DateTime PinLockedUntil;
}

sealed class Pairing { public string Code = "", DeviceId = "", Secret = "", Name = "", Platform = "", OsVersion = ""; public DateTime Expires; public string? FamilyId, ChildName; }

sealed class Command
{
    public string Id = "", FamilyId = "", Target = "", Type = "", State = "QUEUED", Detail = "";
    public JsonObject Payload = new();
    public DateTime Created = DateTime.UtcNow;
    public int Ttl = 900;
}

sealed class ExtraRequest { public string Id = S.NewId("req"), DeviceId = "", FamilyId = "", Status = "PENDING"; public int Minutes; }

/// One open /sync/ws socket: a device's (DeviceId) or a parent session's (Session). Sends are chained so they keep their order.
sealed class Conn(WebSocket ws, string familyId, string? deviceId, Session? session)
{
    public WebSocket Ws => ws;
    public string FamilyId => familyId;
    public string? DeviceId => deviceId;
    public Session? Session => session;
    public bool Open => ws.State == WebSocketState.Open;
    private Task _tail = Task.CompletedTask;

    private Task Chain(Func<Task> work, Action? failed = null)
    {
        lock (this) return _tail = _tail.ContinueWith(async _ => { try { await work(); } catch { failed?.Invoke(); } }).Unwrap();
    }
    public void Push(JsonNode msg, Action? failed = null)
    {
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        Chain(() => ws.SendAsync(bytes, WebSocketMessageType.Text, true, default), failed);
    }
    public Task Close() => Chain(() => ws.State is WebSocketState.Open or WebSocketState.CloseReceived
        ? ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default) : Task.CompletedTask);
}

static class S
{
    public static readonly object Gate = new();
    public static readonly List<User> Users = [];
    public static readonly Dictionary<string, Family> Families = [];
    public static readonly List<Session> Sessions = [];
    public static readonly Dictionary<string, (Session S, DateTime Exp)> Access = [];
    public static readonly HashSet<string> OldRefresh = [];
    public static readonly Dictionary<string, Device> Devices = [];
    public static readonly List<Pairing> Pairings = [];
    public static readonly List<Command> Commands = [];
    public static readonly List<ExtraRequest> Requests = [];
    public static readonly List<Conn> Conns = [];

    /// Lifetimes, shortened by tests through these variables: access token 1 hour, pairing code 600 s.
    public const int AccessTtl = 3600, PairTtl = 600;
    public const int TrialDays = 14;

    public static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..16];
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static long Epoch => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string SqlTime(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public static JsonObject Ok() => new() { ["ok"] = true };

    // ---- JSON readers ----
    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n is JsonValue x ? x.ToString() : null;
    public static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d
        : Str(n) is { } s && int.TryParse(s, out var i) ? i : null;
    public static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    public static JsonNode? Clone(JsonNode? n) => n?.DeepClone();

    // ---- auth ----
    public static (Session S, User U, Family F) ByToken(string? token)
    {
        if (token is null || !Access.TryGetValue(token, out var a)) throw new ApiError(401, "UNAUTHENTICATED", "Not signed in.");
        if (a.S.Revoked) throw new ApiError(401, "SESSION_REVOKED", "This session was signed out.");
        if (a.Exp < DateTime.UtcNow) throw new ApiError(401, "TOKEN_EXPIRED", "The access token has expired.");
        var u = Users.First(x => x.Id == a.S.UserId);
        a.S.LastUsed = DateTime.UtcNow;
        return (a.S, u, Families[u.FamilyId]);
    }

    public static JsonObject Tokens(Session s)
    {
        var access = Token();
        Access[access] = (s, DateTime.UtcNow.AddSeconds(AccessTtl));
        return new JsonObject { ["accessToken"] = access, ["refreshToken"] = s.Refresh, ["expiresIn"] = AccessTtl };
    }

    public static JsonObject UserJson(User u) => new()
    {
        ["userId"] = u.Id, ["email"] = u.Email, ["displayName"] = u.Name, ["familyId"] = u.FamilyId, ["familyName"] = Families[u.FamilyId].Name,
    };

    /// "Device id:secret" → the device; 401 DEVICE_UNAUTHENTICATED when unknown, 410 DEVICE_REMOVED once removed.
    public static Device ByDevice(string? header)
    {
        var (id, secret) = DeviceHeader(header);
        if (!Devices.TryGetValue(id, out var d) || d.Secret != secret) throw new ApiError(401, "DEVICE_UNAUTHENTICATED", "Unknown device.");
        if (d.Removed) throw new ApiError(410, "DEVICE_REMOVED", "This device was removed from its family.");
        d.LastSeen = DateTime.UtcNow;
        return d;
    }
    public static (string Id, string Secret) DeviceHeader(string? header)
    {
        var p = header is not null && header.StartsWith("Device ") ? header[7..].Split(':', 2) : [];
        return p.Length == 2 ? (p[0], p[1]) : throw new ApiError(401, "DEVICE_UNAUTHENTICATED", "Device credentials missing.");
    }

    /// True when the install id is a paired child machine of another family than the account's: only its own
    /// family's parents may sign in there (a new account's family is never the machine's).
    public static bool ChildLocked(string? deviceId, string? familyId = null) =>
        deviceId is not null && Devices.TryGetValue(deviceId, out var d) && !d.Removed && d.Mode == "child" && d.FamilyId != familyId;

    public static void Revoke(Session s)
    {
        s.Revoked = true;
        foreach (var c in Conns.Where(c => c.Session == s).ToList())
        {
            c.Push(new JsonObject { ["type"] = "SESSION_REVOKED", ["reason"] = "REVOKED" });
            c.Close();
        }
    }

    public static void RequireReauth(Session s)
    {
        if (s.ReauthAt is not { } t || DateTime.UtcNow - t > TimeSpan.FromMinutes(5))
            throw new ApiError(403, "REAUTH_REQUIRED", "Please enter your password again.");
    }

    // ---- parent PIN (ParentPin's verifier form) ----
    public static bool ValidPin(string? pin) => pin is { Length: >= 4 and <= 6 } && pin.All(char.IsAsciiDigit);
    public static string Hash(string pin, string salt) => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
        Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256, 32)).ToLowerInvariant();
    public static void SetPin(Family f, string? pin)
    {
        if (!ValidPin(pin)) throw new ApiError(400, "INVALID_PIN", "The PIN must be 4 to 6 digits.");
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        f.Pins = [salt + ":" + Hash(pin!, salt)];
    }
    public static bool PinMatches(Family f, string? pin) => ValidPin(pin) && f.Pins.Any(v =>
        v.IndexOf(':') is var i and > 0 && Hash(pin!, v[..i]) == v[(i + 1)..]);

    /// PIN check on a device: 409 PIN_NOT_SET, 403 PIN_INCORRECT; the 5th failure in a row locks the device's PIN
    /// checks for 5 minutes (429 PIN_LOCKED, for that attempt and every one until the lock ends).
    public static void CheckPin(Device d, string? pin)
    {
        var f = Families[d.FamilyId];
        if (f.Pins.Count == 0) throw new ApiError(409, "PIN_NOT_SET", "The family has no parent PIN yet.");
        if (d.PinLockedUntil > DateTime.UtcNow) throw new ApiError(429, "PIN_LOCKED", "Too many wrong PINs; try again later.");
        if (PinMatches(f, pin)) { d.PinFailures = 0; return; }
        if (++d.PinFailures < 5) throw new ApiError(403, "PIN_INCORRECT", "Wrong PIN.");
        d.PinFailures = 0;
        d.PinLockedUntil = DateTime.UtcNow.AddMinutes(5);
        throw new ApiError(429, "PIN_LOCKED", "Too many wrong PINs; try again in 5 minutes.");
    }
    public static JsonObject PinInfo(Device d) => new()
    {
        ["ok"] = true, ["verifiers"] = new JsonArray(Families[d.FamilyId].Pins.Select(v => (JsonNode)v).ToArray()),
        ["familyId"] = d.FamilyId, ["deviceId"] = d.Id,
    };

    // ---- billing ----
    public static bool Active(Family f) => f.TrialUntil > DateTime.UtcNow;
    /// Paused once the trial has ended; a family that never had one is not paused (but has no active plan either).
    public static bool Paused(Family f) => f.TrialUntil <= DateTime.UtcNow;

    /// <summary>The family's plan: the trial while it runs, otherwise none (nothing here grants a paid plan).</summary>
    public static JsonObject Entitlement(Family f)
    {
        var now = DateTime.UtcNow;
        bool trial = Active(f);
        int limit = trial ? 5 : 0, used = FamilyDevices(f.Id).Count();
        return new JsonObject
        {
            ["plan"] = trial ? "TRIAL" : "NONE",
            ["planLabel"] = trial ? "Trial" : "None",
            ["status"] = trial ? "TRIAL_ACTIVE" : f.TrialUntil is null ? "NONE" : "EXPIRED",
            ["limit"] = limit, ["used"] = used,
            ["paused"] = Paused(f), ["overLimit"] = limit > 0 && used > limit, ["enforced"] = trial,
            ["expiresAt"] = trial ? f.TrialUntil!.Value.ToString("o") : null,
            ["internalTrial"] = new JsonObject
            {
                ["eligible"] = f.TrialUntil is null, ["active"] = trial,
                ["daysLeft"] = trial ? (int)Math.Ceiling((f.TrialUntil!.Value - now).TotalDays) : 0,
                ["totalDays"] = TrialDays, ["reason"] = f.TrialUntil is null ? null : "TRIAL_ALREADY_USED",
            },
        };
    }

    // ---- devices and commands ----
    public static IEnumerable<Device> FamilyDevices(string familyId) => Devices.Values.Where(d => d.FamilyId == familyId && !d.Removed);

    public static Device FamilyDevice(Family f, string? id) =>
        id is not null && Devices.TryGetValue(id, out var d) && d.FamilyId == f.Id && !d.Removed ? d
        : throw new ApiError(404, "DEVICE_NOT_FOUND", "No such device in this family.");

    public static bool Live(string deviceId) => Conns.Any(c => c.DeviceId == deviceId && c.Open);

    /// Tells every parent socket of the family that something changed (they reload).
    public static void Changed(string familyId, string what)
    {
        foreach (var c in Conns.Where(c => c.Session is not null && c.FamilyId == familyId))
            c.Push(new JsonObject { ["type"] = "CHANGED", ["what"] = what });
    }

    /// Pushes to the device's open sockets; false when it has none.
    public static bool ToDevice(string deviceId, JsonNode msg, Action? failed = null)
    {
        var conn = Conns.LastOrDefault(c => c.DeviceId == deviceId && c.Open);
        conn?.Push(msg, failed);
        return conn is not null;
    }

    /// DELIVERED when pushed to the device's open socket, else QUEUED for commands/pending and devices/sync.
    public static string Deliver(Command c)
    {
        var msg = new JsonObject
        {
            ["type"] = "EXECUTE_COMMAND",
            ["command"] = new JsonObject
            {
                ["commandId"] = c.Id, ["type"] = c.Type, ["payload"] = Clone(c.Payload),
                ["createdAtEpoch"] = new DateTimeOffset(c.Created).ToUnixTimeSeconds(), ["ttlSeconds"] = c.Ttl,
            },
        };
        bool sent = ToDevice(c.Target, msg, () => { lock (Gate) if (c.State == "DELIVERED") c.State = "QUEUED"; });
        return c.State = sent ? "DELIVERED" : "QUEUED";
    }

    /// The device's queued commands as pending rows; handing them out marks them delivered.
    public static JsonArray TakePending(Device d)
    {
        var rows = new JsonArray();
        foreach (var c in Commands.Where(c => c.Target == d.Id && c.State == "QUEUED"))
        {
            if (c.Created.AddSeconds(c.Ttl) < DateTime.UtcNow) { c.State = "EXPIRED"; continue; }
            c.State = "DELIVERED";
            rows.Add(new JsonObject
            {
                ["command_id"] = c.Id, ["type"] = c.Type, ["payload"] = Clone(c.Payload),
                ["created_at"] = SqlTime(c.Created), ["ttl_seconds"] = c.Ttl,
            });
        }
        return rows;
    }

    /// The server's view of "limits on" for a device, moved by the commands sent to it.
    public static void NoteLimit(Device d, string type)
    {
        if (type is "RESTORE_RESTRICTIONS" or "LOCK_APP" or "DEVICE_LOCK" or "REQUEST_IMMEDIATE_RESTRICTION" or "GRANT_EXTRA_TIME") d.LimitEnabled = true;
        else if (type == "UNLOCK_ALL") d.LimitEnabled = false;
    }

    public static JsonObject Policy(Device d) => new()
    {
        ["policyVersion"] = d.PolicyVersion, ["scheduleRules"] = Clone(d.Schedule), ["reminderSettings"] = Clone(d.Reminders),
        ["restrictionMode"] = d.Restriction, ["requestedRestrictions"] = Clone(d.Requested),
    };

    /// Removes a device from its family: later Device calls get 410, its socket is closed, its queue dropped.
    public static void Drop(Device d)
    {
        d.Removed = true;
        foreach (var c in Commands.Where(c => c.Target == d.Id && c.State == "QUEUED")) c.State = "CANCELLED";
        foreach (var r in Requests.Where(r => r.DeviceId == d.Id && r.Status == "PENDING")) r.Status = "CANCELLED";
        CloseDevice(d.Id);
        Changed(d.FamilyId, "devices");
    }
    public static void CloseDevice(string deviceId)
    {
        foreach (var c in Conns.Where(c => c.DeviceId == deviceId)) c.Close();
    }
}
