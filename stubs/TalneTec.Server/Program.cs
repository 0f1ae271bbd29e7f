// Stand-in for the TalneTec backend (not the real service): the HTTP routes and the /sync/ws relay.
// Run: dotnet TalneTec.Server.dll --urls http://127.0.0.1:5080 [--manifest path/to/update-stable.json]
// Environment:
//   TALNETEC_STUB_MANIFEST               file served at /download/update-stable.json (read on each request; 404 while missing)
//   TALNETEC_STUB_REQUIRE_VERIFICATION=1 every registration needs e-mail verification; without it only an e-mail
//                                        containing "+verify" does. Unverified accounts can't sign in (403 EMAIL_NOT_VERIFIED).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using TalneTec.Server;
using static TalneTec.Server.S;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
string? manifest = app.Configuration["manifest"] ?? Environment.GetEnvironmentVariable("TALNETEC_STUB_MANIFEST");
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("TalneTec stand-in server listening on " + string.Join(", ", app.Urls)));

// Each route reads the JSON body, runs under the state lock and answers JSON; an ApiError becomes {code, error}.
async Task Run(HttpContext c, Func<HttpContext, JsonObject, JsonObject> f)
{
    JsonObject b = new();
    try { b = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? new(); } catch { }
    IResult r;
    try { lock (Gate) r = Results.Json(f(c, b)); }
    catch (ApiError e) { r = Results.Json(new JsonObject { ["code"] = e.Code, ["error"] = e.Message }, statusCode: e.Status); }
    await r.ExecuteAsync(c);
}
void Get(string p, Func<HttpContext, JsonObject, JsonObject> f) => app.MapGet("/api/v1/" + p, (HttpContext c) => Run(c, f));
void Post(string p, Func<HttpContext, JsonObject, JsonObject> f) => app.MapPost("/api/v1/" + p, (HttpContext c) => Run(c, f));
void Put(string p, Func<HttpContext, JsonObject, JsonObject> f) => app.MapPut("/api/v1/" + p, (HttpContext c) => Run(c, f));
void Delete(string p, Func<HttpContext, JsonObject, JsonObject> f) => app.MapDelete("/api/v1/" + p, (HttpContext c) => Run(c, f));

(Session s, User u, Family f) Parent(HttpContext c) => ByToken(Bearer(c.Request.Headers.Authorization.ToString()));
static string? Bearer(string h) => h.StartsWith("Bearer ") ? h[7..].Trim() : null;
Device Dev(HttpContext c) => ByDevice(c.Request.Headers.Authorization.ToString());
static string Q(HttpContext c, string k) => c.Request.Query[k].ToString();
static ApiError Bad(string code, string msg) => new(400, code, msg);
User CheckPassword(string? email, string? password) =>
    Users.FirstOrDefault(u => u.Email.Equals(email?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == password)
    ?? throw new ApiError(401, "INVALID_CREDENTIALS", "Wrong e-mail or password.");

JsonObject SignIn(User u, string? deviceId)
{
    var s = new Session { UserId = u.Id, DeviceId = deviceId ?? "" };
    Sessions.Add(s);
    return new JsonObject { ["user"] = UserJson(u), ["tokens"] = Tokens(s) };
}

// ---------------------------------------------------------------- accounts and sessions
Post("auth/register", (c, b) =>
{
    string family = Str(b["familyName"])?.Trim() ?? "", name = Str(b["displayName"])?.Trim() ?? "", email = Str(b["email"])?.Trim() ?? "";
    string password = Str(b["password"]) ?? "", deviceId = Str(b["deviceId"]) ?? "";
    if (family.Length == 0 || name.Length == 0) throw Bad("VALIDATION_ERROR", "Family name and your name are required.");
    if (!email.Contains('@')) throw Bad("INVALID_EMAIL", "That e-mail address is not valid.");
    if (password.Length < 8) throw Bad("WEAK_PASSWORD", "The password needs at least 8 characters.");
    if (Users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "EMAIL_EXISTS", "An account with this e-mail already exists.");
    if (ChildLocked(deviceId)) throw new ApiError(409, "CHILD_DEVICE_LOCKED", "This computer is a child's device.");
    var f = new Family { Name = family };
    Families[f.Id] = f;
    // Verification rule of the stand-in: asked for by the env var, or by "+verify" in the address.
    bool verify = Environment.GetEnvironmentVariable("TALNETEC_STUB_REQUIRE_VERIFICATION") == "1" || email.Contains("+verify", StringComparison.OrdinalIgnoreCase);
    var u = new User { Email = email, Name = name, Password = password, FamilyId = f.Id, Verified = !verify };
    Users.Add(u);
    return verify ? new JsonObject { ["requiresVerification"] = true, ["user"] = UserJson(u) } : SignIn(u, deviceId);
});
Post("auth/email/resend", (c, b) => Ok());
Post("auth/login", (c, b) =>
{
    var u = CheckPassword(Str(b["email"]), Str(b["password"]));
    if (!u.Verified) throw new ApiError(403, "EMAIL_NOT_VERIFIED", "Please verify your e-mail first.");
    if (ChildLocked(Str(b["deviceId"]), u.FamilyId)) throw new ApiError(409, "CHILD_DEVICE_LOCKED", "This computer is another family's child device.");
    return SignIn(u, Str(b["deviceId"]));
});
Post("auth/refresh", (c, b) =>
{
    var token = Str(b["refreshToken"]) ?? "";
    var s = Sessions.FirstOrDefault(x => x.Refresh == token);
    if (s is null || s.Revoked)
        throw s is not null || OldRefresh.Contains(token) ? new ApiError(401, "TOKEN_REVOKED", "This sign-in is no longer valid.")
            : new ApiError(401, "UNAUTHENTICATED", "Unknown refresh token.");
    OldRefresh.Add(s.Refresh);
    s.Refresh = Token();
    s.LastUsed = DateTime.UtcNow;
    return new JsonObject { ["tokens"] = Tokens(s) };
});
Post("auth/logout", (c, b) => { Revoke(Parent(c).s); return Ok(); });
Post("auth/password/forgot", (c, b) => Ok());   // no message: the app shows its own confirmation
Post("auth/reauth", (c, b) =>
{
    var (s, u, _) = Parent(c);
    if (Str(b["provider"]) != "password") throw Bad("UNSUPPORTED_PROVIDER", "Only password re-authentication is available.");
    if (Str(b["password"]) != u.Password) throw new ApiError(401, "INVALID_CREDENTIALS", "Wrong password.");
    s.ReauthAt = DateTime.UtcNow;
    return Ok();
});
Get("auth/sessions", (c, b) =>
{
    var (me, u, f) = Parent(c);
    return new JsonObject
    {
        ["sessions"] = new JsonArray(Sessions.Where(s => s.UserId == u.Id && !s.Revoked).OrderByDescending(s => s.LastUsed).Select(s => (JsonNode)new JsonObject
        {
            ["sessionId"] = s.Id, ["platform"] = "Windows", ["deviceName"] = Devices.GetValueOrDefault(s.DeviceId)?.Name,
            ["loginMethod"] = "password", ["lastUsedAt"] = s.LastUsed.ToString("o"), ["country"] = null, ["isCurrent"] = s == me,
        }).ToArray()),
        ["summary"] = new JsonObject { ["pairedDevices"] = FamilyDevices(f.Id).Count() },
    };
});
app.MapDelete("/api/v1/auth/sessions/{id}", (HttpContext c, string id) => Run(c, (_, b) =>
{
    var (me, u, _) = Parent(c);
    RequireReauth(me);
    Revoke(Sessions.FirstOrDefault(s => s.Id == id && s.UserId == u.Id && !s.Revoked) ?? throw new ApiError(404, "SESSION_NOT_FOUND", "No such session."));
    return Ok();
}));
Post("auth/sessions/revoke-others", (c, b) =>
{
    var (me, u, _) = Parent(c);
    RequireReauth(me);
    var others = Sessions.Where(s => s.UserId == u.Id && s != me && !s.Revoked).ToList();
    others.ForEach(Revoke);
    return new JsonObject { ["ok"] = true, ["revoked"] = others.Count };
});
Delete("auth/me", (c, b) =>
{
    var (me, u, f) = Parent(c);
    RequireReauth(me);
    if (Str(b["confirmText"]) != "XOA TAI KHOAN") throw Bad("CONFIRM_TEXT_MISMATCH", "Type XOA TAI KHOAN to confirm.");
    Users.Remove(u);
    Sessions.Where(s => s.UserId == u.Id && !s.Revoked).ToList().ForEach(Revoke);
    if (!Users.Any(x => x.FamilyId == f.Id))
    {
        FamilyDevices(f.Id).ToList().ForEach(Drop);
        Families.Remove(f.Id);
    }
    return Ok();
});

// ---------------------------------------------------------------- family and its PIN
Get("auth/pin/status", (c, b) => new JsonObject { ["hasPin"] = Parent(c).f.Pins.Count > 0 });
Post("auth/pin", (c, b) =>
{
    var f = Parent(c).f;
    if (f.Pins.Count > 0 && !PinMatches(f, Str(b["currentPin"]))) throw new ApiError(403, "PIN_INCORRECT", "The current PIN is wrong.");
    SetPin(f, Str(b["newPin"]));
    return Ok();
});
Post("auth/pin/verify", (c, b) =>
{
    var f = Parent(c).f;
    if (f.Pins.Count == 0) throw new ApiError(409, "PIN_NOT_SET", "The family has no parent PIN yet.");
    return PinMatches(f, Str(b["pin"])) ? Ok() : throw new ApiError(403, "PIN_INCORRECT", "Wrong PIN.");
});
Post("auth/pin/reset", (c, b) =>
{
    var (_, u, f) = Parent(c);
    if (Str(b["password"]) != u.Password) throw new ApiError(401, "INVALID_CREDENTIALS", "Wrong password.");
    SetPin(f, Str(b["newPin"]));
    return Ok();
});
JsonObject FamilyJson(Family f) => new() { ["family"] = new JsonObject { ["familyId"] = f.Id, ["familyName"] = f.Name } };
Get("family", (c, b) => FamilyJson(Parent(c).f));
Put("family", (c, b) =>
{
    var f = Parent(c).f;
    var name = Str(b["familyName"])?.Trim() ?? "";
    if (name.Length == 0) throw Bad("VALIDATION_ERROR", "The family name is empty.");
    f.Name = name.Length <= 60 ? name : name[..60];
    Changed(f.Id, "family");
    return FamilyJson(f);
});

// ---------------------------------------------------------------- billing
Get("billing/entitlement", (c, b) => Entitlement(Parent(c).f));
Post("billing/trial/start", (c, b) =>
{
    var f = Parent(c).f;
    if (f.TrialUntil is not null) throw new ApiError(409, "TRIAL_ALREADY_USED", "The free trial was already used.");
    f.TrialUntil = DateTime.UtcNow.AddDays(TrialDays);
    Changed(f.Id, "billing");
    return Entitlement(f);
});

// ---------------------------------------------------------------- pairing and enrolment
Pairing FindPairing(string? code)
{
    var digits = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
    var p = Pairings.LastOrDefault(x => x.Code == "ST-" + digits && x.FamilyId is null)
        ?? throw new ApiError(404, "PAIRING_NOT_FOUND", "No device is waiting with this code.");
    if (p.Expires < DateTime.UtcNow) throw new ApiError(410, "PAIRING_EXPIRED", "This code has expired; ask for a new one.");
    return p;
}
void NotInOtherFamily(string deviceId, Family f)
{
    if (Devices.TryGetValue(deviceId, out var d) && !d.Removed && d.FamilyId != f.Id)
        throw new ApiError(409, "DEVICE_IN_OTHER_FAMILY", "This device belongs to another family.");
}
Post("devices/pair/request", (c, b) =>
{
    var id = Str(b["deviceId"]) ?? throw Bad("VALIDATION_ERROR", "deviceId is required.");
    Pairings.RemoveAll(p => p.DeviceId == id && p.FamilyId is null);
    string code;
    do code = "ST-" + Random.Shared.Next(0, 1_000_000).ToString("D6"); while (Pairings.Any(p => p.Code == code));
    var pr = new Pairing
    {
        Code = code, DeviceId = id, Secret = Token(), Name = Str(b["deviceName"]) ?? "", Platform = Str(b["platform"]) ?? "Windows",
        OsVersion = Str(b["osVersion"]) ?? "", Expires = DateTime.UtcNow.AddSeconds(PairTtl),
    };
    Pairings.Add(pr);
    return new JsonObject { ["pairingCode"] = code, ["ttlSeconds"] = PairTtl, ["sharedSecret"] = pr.Secret };
});
Get("devices/pair/status", (c, b) =>
{
    var (id, secret) = DeviceHeader(c.Request.Headers.Authorization.ToString());
    var p = Pairings.LastOrDefault(x => x.DeviceId == id && x.Code == Q(c, "pairingCode"))
        ?? throw new ApiError(404, "PAIRING_NOT_FOUND", "No such pairing.");
    if (p.Secret != secret) throw new ApiError(401, "DEVICE_UNAUTHENTICATED", "Wrong pairing secret.");
    if (p.FamilyId is not null) return new JsonObject { ["status"] = "CONFIRMED", ["familyId"] = p.FamilyId, ["childName"] = p.ChildName, ["deviceId"] = id };
    return new JsonObject { ["status"] = p.Expires < DateTime.UtcNow ? "EXPIRED" : "PENDING" };
});
Post("devices/pair/verify", (c, b) =>
{
    var f = Parent(c).f;
    var p = FindPairing(Str(b["pairingCode"]));
    NotInOtherFamily(p.DeviceId, f);
    return new JsonObject { ["deviceId"] = p.DeviceId, ["deviceName"] = p.Name, ["platform"] = p.Platform, ["osVersion"] = p.OsVersion, ["pairingCode"] = p.Code };
});
Post("devices/pair/confirm", (c, b) =>
{
    var f = Parent(c).f;
    var p = FindPairing(Str(b["pairingCode"]));
    NotInOtherFamily(p.DeviceId, f);
    CloseDevice(p.DeviceId);   // a re-paired device starts over with the new secret
    var name = Str(b["deviceName"])?.Trim() is { Length: > 0 } n ? n : p.Name;
    var d = Devices[p.DeviceId] = new Device { Id = p.DeviceId, FamilyId = f.Id, Name = name, Platform = p.Platform, OsVersion = p.OsVersion, Secret = p.Secret };
    (p.FamilyId, p.ChildName) = (f.Id, name);
    Changed(f.Id, "devices");
    return new JsonObject { ["deviceId"] = d.Id, ["deviceName"] = d.Name, ["platform"] = d.Platform, ["familyId"] = f.Id };
});
Post("devices/self-enroll", (c, b) =>
{
    var f = Parent(c).f;
    var id = Str(b["deviceId"]) ?? throw Bad("VALIDATION_ERROR", "deviceId is required.");
    NotInOtherFamily(id, f);
    if (!Devices.TryGetValue(id, out var d) || d.Removed)
        d = Devices[id] = new Device
        {
            Id = id, FamilyId = f.Id, Name = Str(b["deviceName"]) ?? "", Platform = Str(b["platform"]) ?? "Windows",
            OsVersion = Str(b["osVersion"]) ?? "", Secret = Token(), Mode = "self",
        };
    Changed(f.Id, "devices");
    return new JsonObject { ["sharedSecret"] = d.Secret, ["familyId"] = f.Id, ["deviceId"] = id };
});

// ---------------------------------------------------------------- devices, as the parent sees them
Get("devices", (c, b) =>
{
    var f = Parent(c).f;
    var now = DateTime.UtcNow;
    return new JsonObject
    {
        ["devices"] = new JsonArray(FamilyDevices(f.Id).Select(d => (JsonNode)new JsonObject
        {
            ["device_id"] = d.Id, ["device_name"] = d.Name, ["platform"] = d.Platform, ["liveOnline"] = Live(d.Id),
            ["lastSeenSecondsAgo"] = d.LastSeen is { } t ? (long?)(now - t).TotalSeconds : null,
            ["lockState"] = d.LockState, ["lockUntilEpoch"] = d.LockUntil, ["serverNowEpoch"] = Epoch,
            ["usageSecondsToday"] = d.Usage, ["usageReported"] = d.UsageReported, ["scheduleCount"] = d.Schedule.Count,
            ["managedAppCount"] = (d.Apps?["managedPackages"] as JsonArray)?.Count ?? 0, ["limitEnabled"] = d.LimitEnabled,
        }).ToArray()),
    };
});
app.MapPut("/api/v1/devices/{id}", (HttpContext c, string id) => Run(c, (_, b) =>
{
    var f = Parent(c).f;
    var d = FamilyDevice(f, id);
    var name = Str(b["deviceName"])?.Trim() ?? "";
    if (name.Length == 0) throw Bad("VALIDATION_ERROR", "The device name is empty.");
    d.Name = name.Length <= 60 ? name : name[..60];
    Changed(f.Id, "devices");
    return new JsonObject { ["deviceId"] = d.Id, ["deviceName"] = d.Name };
}));
app.MapDelete("/api/v1/devices/{id}", (HttpContext c, string id) => Run(c, (_, b) => { Drop(FamilyDevice(Parent(c).f, id)); return Ok(); }));
app.MapGet("/api/v1/devices/{id}/apps", (HttpContext c, string id) => Run(c, (_, b) =>
{
    var d = FamilyDevice(Parent(c).f, id);
    var a = d.Apps;
    var o = new JsonObject
    {
        ["apps"] = Clone(a?["apps"]) ?? new JsonArray(), ["managedPackages"] = Clone(a?["managedPackages"]) ?? new JsonArray(),
        ["restrictionMode"] = Str(a?["restrictionMode"]) ?? d.Restriction, ["reported"] = a is not null,
    };
    if (a?["allowedPackages"] is JsonArray al) o["allowedPackages"] = Clone(al);
    if (a?["blockedPackages"] is JsonArray bl) o["blockedPackages"] = Clone(bl);
    return o;
}));

// ---------------------------------------------------------------- the device's own calls (Device auth)
Post("devices/apps", (c, b) => { var d = Dev(c); d.Apps = b; Changed(d.FamilyId, "devices"); return Ok(); });
Post("devices/heartbeat", (c, b) =>
{
    var d = Dev(c);
    d.LockState = Str(b["lockState"]) ?? d.LockState;
    d.LockUntil = (long)(b["lockUntilEpoch"] is JsonValue v && v.TryGetValue<double>(out var lu) ? lu : 0);
    if (b["usageSecondsToday"] is JsonValue u && u.TryGetValue<double>(out var sec)) (d.Usage, d.UsageReported) = ((long)sec, true);
    Changed(d.FamilyId, "devices");
    return new JsonObject { ["serverNowEpoch"] = Epoch, ["policyVersion"] = d.PolicyVersion };
});
Post("devices/permission-check", (c, b) => { var d = Dev(c); d.Permissions = b["permissions"] as JsonObject; return Ok(); });
Get("devices/sync", (c, b) =>
{
    var d = Dev(c);
    return new JsonObject
    {
        ["serverNowEpoch"] = Epoch, ["pendingCommands"] = TakePending(d), ["limitEnabled"] = d.LimitEnabled,
        ["entitlement"] = new JsonObject { ["paused"] = Paused(Families[d.FamilyId]) },
        ["policyChanged"] = Q(c, "policyVersion") != d.PolicyVersion.ToString(), ["policy"] = Policy(d),
    };
});
Get("devices/policy", (c, b) =>
{
    var d = Dev(c);
    var p = Policy(d);
    p.Remove("requestedRestrictions");
    p["serverNowEpoch"] = Epoch;
    p["extraTimeRequestMinutes"] = 15;
    p["limitEnabled"] = d.LimitEnabled;
    return p;
});
Get("commands/pending", (c, b) => new JsonObject { ["pendingCommands"] = TakePending(Dev(c)) });
Get("devices/extra-time", (c, b) =>
{
    var d = Dev(c);
    var last = Requests.LastOrDefault(r => r.DeviceId == d.Id);
    return new JsonObject
    {
        ["allowedMinutes"] = 15, ["canRequest"] = last?.Status != "PENDING",
        ["request"] = last is null ? null : new JsonObject { ["requestId"] = last.Id, ["status"] = last.Status, ["minutes"] = last.Minutes },
    };
});
Post("devices/extra-time", (c, b) =>
{
    var d = Dev(c);
    if (Requests.Any(r => r.DeviceId == d.Id && r.Status == "PENDING")) throw new ApiError(409, "ALREADY_PENDING", "A request is already waiting for the parents.");
    var r = new ExtraRequest { DeviceId = d.Id, FamilyId = d.FamilyId, Minutes = Math.Clamp(Int(b["minutes"]) ?? 15, 1, 240) };
    Requests.Add(r);
    Changed(d.FamilyId, "requests");
    return new JsonObject { ["ok"] = true, ["requestId"] = r.Id, ["status"] = r.Status };
});
Post("devices/parent-pin/verify", (c, b) => { var d = Dev(c); CheckPin(d, Str(b["pin"])); return PinInfo(d); });
Post("devices/parent-pin/reset", (c, b) =>
{
    var d = Dev(c);
    var u = CheckPassword(Str(b["email"]), Str(b["password"]));
    if (u.FamilyId != d.FamilyId) throw new ApiError(403, "WRONG_FAMILY", "This account is not this device's family.");
    SetPin(Families[d.FamilyId], Str(b["newPin"]));
    (d.PinFailures, d.PinLockedUntil) = (0, default);
    return PinInfo(d);
});
Get("devices/parent-pin/verifiers", (c, b) => { var p = PinInfo(Dev(c)); p.Remove("ok"); return p; });
Post("devices/self-unpair", (c, b) =>
{
    var d = Dev(c);
    var parent = ByToken(Bearer(c.Request.Headers["X-Parent-Authorization"].ToString()));
    if (parent.F.Id != d.FamilyId) throw new ApiError(403, "WRONG_FAMILY", "This account is not this device's family.");
    CheckPin(d, Str(b["pin"]));
    Drop(d);
    return Ok();
});

// ---------------------------------------------------------------- commands
Command Record(Family f, Device d, string id, string type, JsonNode? payload, int ttl)
{
    var cmd = new Command { Id = id, FamilyId = f.Id, Target = d.Id, Type = type, Payload = Clone(payload) as JsonObject ?? new(), Ttl = ttl };
    Commands.Add(cmd);
    Changed(f.Id, "commands");
    return cmd;
}
void LocalDone(Command cmd, Device d, JsonObject r)
{
    cmd.State = Str(r["state"]) ?? "APPLIED";
    cmd.Detail = Str(r["failureReason"]) ?? Str(r["enforcementDetails"]) ?? "";
    if (cmd.State == "APPLIED") NoteLimit(d, cmd.Type);
}
Post("commands/submit", (c, b) =>
{
    var f = Parent(c).f;
    string id = Str(b["commandId"]) ?? NewId("cmd"), type = Str(b["type"]) ?? throw Bad("VALIDATION_ERROR", "type is required.");
    var local = b["localResult"] as JsonObject;
    if (Commands.FirstOrDefault(x => x.Id == id && x.FamilyId == f.Id) is { } dup) return new JsonObject { ["commandId"] = id, ["state"] = dup.State };
    var target = Str(b["targetDeviceId"]);
    if (target is null || !Devices.TryGetValue(target, out var d) || d.Removed || d.FamilyId != f.Id)
        throw new ApiError(404, local is null ? "DEVICE_NOT_FOUND" : "THIS_DEVICE_NOT_MANAGED", "No such device in this family.");
    if (!Active(f)) throw new ApiError(402, "ENTITLEMENT_PAUSED", "No active plan or trial: controls are paused.");
    var cmd = Record(f, d, id, type, b["payload"], Int(b["ttlSeconds"]) ?? 900);
    if (local is not null) LocalDone(cmd, d, local);
    else { NoteLimit(d, type); Deliver(cmd); }
    return new JsonObject { ["commandId"] = id, ["state"] = cmd.State };
});
Post("commands/local-report", (c, b) =>
{
    var d = Dev(c);
    CheckPin(d, Str(b["pin"]));
    string id = Str(b["commandId"]) ?? NewId("gate");
    var cmd = Commands.FirstOrDefault(x => x.Id == id && x.Target == d.Id);
    if (cmd is null)
    {
        cmd = Record(Families[d.FamilyId], d, id, Str(b["type"]) ?? "", b["payload"], 900);
        LocalDone(cmd, d, b["localResult"] as JsonObject ?? new());
    }
    return new JsonObject { ["ok"] = true, ["commandId"] = id, ["state"] = cmd.State };
});
Post("commands/ack", (c, b) =>
{
    var d = Dev(c);
    var cmd = Commands.FirstOrDefault(x => x.Id == Str(b["commandId"]) && x.Target == d.Id)
        ?? throw new ApiError(404, "COMMAND_NOT_FOUND", "No such command for this device.");
    cmd.State = Str(b["state"]) ?? "APPLIED";
    cmd.Detail = Str(b["detail"]) ?? "";
    Changed(d.FamilyId, "commands");
    return Ok();
});
Get("commands/history", (c, b) =>
{
    var f = Parent(c).f;
    int limit = Math.Clamp(int.TryParse(Q(c, "limit"), out var l) ? l : 50, 1, 500);
    return new JsonObject
    {
        ["commands"] = new JsonArray(Commands.Where(x => x.FamilyId == f.Id).Reverse().Take(limit).Select(x => (JsonNode)new JsonObject
        {
            ["command_id"] = x.Id, ["type"] = x.Type, ["state"] = x.State, ["detail"] = x.Detail,
            ["target_device_id"] = x.Target, ["created_at"] = SqlTime(x.Created),
        }).ToArray()),
    };
});

// ---------------------------------------------------------------- time requests and policies
Get("family/extra-time", (c, b) =>
{
    var f = Parent(c).f;
    return new JsonObject
    {
        ["requests"] = new JsonArray(Requests.Where(r => r.FamilyId == f.Id && r.Status == "PENDING").Select(r => (JsonNode)new JsonObject
        {
            ["requestId"] = r.Id, ["deviceId"] = r.DeviceId, ["deviceName"] = Devices.GetValueOrDefault(r.DeviceId)?.Name, ["requestedMinutes"] = r.Minutes,
        }).ToArray()),
    };
});
Post("family/extra-time/respond", (c, b) =>
{
    var f = Parent(c).f;
    var r = Requests.FirstOrDefault(x => x.Id == Str(b["requestId"]) && x.FamilyId == f.Id)
        ?? throw new ApiError(404, "REQUEST_NOT_FOUND", "No such request.");
    if (r.Status != "PENDING") throw new ApiError(409, "ALREADY_ANSWERED", "This request was already answered.");
    bool approve = Bool(b["approve"]) ?? false;
    int minutes = Int(b["minutes"]) ?? r.Minutes;
    r.Status = approve ? "APPROVED" : "DENIED";
    var o = new JsonObject { ["ok"] = true, ["status"] = r.Status };
    if (approve && Devices.TryGetValue(r.DeviceId, out var d) && !d.Removed)
    {
        var cmd = Record(f, d, NewId("cmd"), "GRANT_EXTRA_TIME", new JsonObject { ["grantedMinutes"] = minutes }, 900);
        NoteLimit(d, cmd.Type);
        o["commandId"] = cmd.Id;
        o["commandState"] = Deliver(cmd);
    }
    ToDevice(r.DeviceId, new JsonObject { ["type"] = "EXTRA_TIME_ANSWERED", ["requestId"] = r.Id, ["status"] = r.Status, ["minutes"] = approve ? minutes : 0 });
    Changed(f.Id, "requests");
    return o;
});
Get("policies", (c, b) => new JsonObject { ["policy"] = Policy(FamilyDevice(Parent(c).f, Q(c, "deviceId"))) });
Post("policies/update", (c, b) =>
{
    var f = Parent(c).f;
    var d = FamilyDevice(f, Str(b["deviceId"]));
    if (Int(b["baseVersion"]) != d.PolicyVersion) throw new ApiError(409, "POLICY_CONFLICT", "The policy changed meanwhile; reload it.");
    if (b["scheduleRules"] is JsonArray rules) d.Schedule = (JsonArray)rules.DeepClone();
    if (b["reminderSettings"] is { } rem) d.Reminders = rem.DeepClone();
    if (b["requestedRestrictions"] is { } req) d.Requested = req.DeepClone();
    if (Str(b["restrictionMode"]) is "ALLOWLIST" or "BLOCKLIST") d.Restriction = Str(b["restrictionMode"])!;
    d.PolicyVersion++;
    ToDevice(d.Id, new JsonObject { ["type"] = "POLICY_CHANGED", ["policyVersion"] = d.PolicyVersion });
    Changed(f.Id, "devices");
    return new JsonObject { ["ok"] = true, ["policy"] = Policy(d) };
});

// ---------------------------------------------------------------- update manifest
app.MapGet("/download/update-stable.json", () => manifest is not null && File.Exists(manifest)
    ? Results.Text(File.ReadAllText(manifest), "application/json")
    : Results.Json(new JsonObject { ["code"] = "NOT_FOUND", ["error"] = "No update manifest." }, statusCode: 404));

// ---------------------------------------------------------------- live channel
app.Map("/sync/ws", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    Device? dev = null;
    Session? ses = null;
    string family = "";
    lock (Gate)
    {
        string id = Q(c, "deviceId"), secret = Q(c, "deviceSecret"), token = Q(c, "token");
        if (secret.Length > 0) { if (Devices.TryGetValue(id, out var d) && d.Secret == secret && !d.Removed) (dev, family) = (d, d.FamilyId); }
        else if (token.Length > 0) try { var p = ByToken(token); (ses, family) = (p.S, p.F.Id); } catch (ApiError) { }
    }
    if (dev is null && ses is null) { c.Response.StatusCode = 401; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var conn = new Conn(ws, family, dev?.Id, ses);
    lock (Gate)
    {
        Conns.Add(conn);
        conn.Push(new JsonObject { ["type"] = "HELLO", ["serverNowEpoch"] = Epoch });
        if (dev is not null) { dev.LastSeen = DateTime.UtcNow; Changed(family, "devices"); }
    }
    var buf = new byte[8192];
    var msg = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, c.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string? type = null;
            try { type = Str(JsonNode.Parse(Encoding.UTF8.GetString(msg.ToArray()))?["type"]); } catch { }
            msg.SetLength(0);
            if (type == "PING") conn.Push(new JsonObject { ["type"] = "PONG" });
        }
    }
    catch { }
    lock (Gate)
    {
        Conns.Remove(conn);
        if (dev is not null) { dev.LastSeen = DateTime.UtcNow; Changed(family, "devices"); }
    }
    await conn.Close();
});

app.Run();
