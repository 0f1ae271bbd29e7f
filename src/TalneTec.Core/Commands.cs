using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// Sunucudan gelen bir komut: WS komut-push mesajı veya pending satırı. Payload
/// güvenilmez girdi — typed erişim typed okuyucular üzerinden.
/// </summary>
public sealed class IncomingCommand
{
    /// <summary>
    /// Must be non-empty; FromWs and FromPendingRow return null otherwise. Processed is keyed by
    /// this value.
    /// </summary>
    public required string CommandId { get; init; }

    public required string Type { get; init; }

    public JsonObject Payload { get; init; } = new();

    public long CreatedAtEpoch { get; init; }

    /// <summary>
    /// Used when the message has no TTL field.
    /// </summary>
    public int TtlSeconds { get; init; } = 900;

    /// <summary>
    /// Reads the value as int, then as double, then as a numeric string. A double is truncated
    /// toward zero (2.9 → 2), and a string is parsed ("42" → 42). A missing key or any other shape
    /// gives null.
    /// </summary>
    public int? Int(string key)
    {
        if (Payload[key] is JsonValue v)
        {
            if (v.TryGetValue<int>(out var i))
            {
                return i;
            }

            if (v.TryGetValue<double>(out var d))
            {
                return (int)d;
            }

            if (v.TryGetValue<string>(out var s) && int.TryParse(s, out var p))
            {
                return p;
            }
        }

        return null;
    }

    /// <summary>
    /// Only string values count; a JSON number under this key gives null.
    /// </summary>
    public string? Str(string key) => Payload[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// WebSocket komut-push mesajı ({t:"cmd"} gövdesi) → komut.
    public static IncomingCommand? FromWs(JsonNode? c)
    {
        if (c is not JsonObject o)
        {
            return null;
        }

        var id = o["commandId"]?.GetValue<string>();
        var t = o["type"]?.GetValue<string>();
        if (string.IsNullOrEmpty(id) || t == null)
        {
            return null;
        }

        return new IncomingCommand
        {
            CommandId = id,
            Type = t,
            Payload = o["payload"] as JsonObject is { } po ? (JsonObject)po.DeepClone() : new JsonObject(),
            CreatedAtEpoch = (long)(o["createdAtEpoch"]?.GetValue<double>() ?? 0),
            TtlSeconds = (int)(o["ttlSeconds"]?.GetValue<double>() ?? 900)
        };
    }

    /// Heartbeat içindeki bekleyen komut satırı (/api/sync/next maddesi) → komut.
    public static IncomingCommand? FromPendingRow(JsonNode? r)
    {
        if (r is not JsonObject o)
        {
            return null;
        }

        var id = o["command_id"]?.GetValue<string>();
        var t = o["type"]?.GetValue<string>();
        if (string.IsNullOrEmpty(id) || t == null)
        {
            return null;
        }

        var po = new JsonObject();
        // Rows may carry the payload as JSON-encoded text or as an object. Text that fails to
        // parse, or parses to a non-object, gives an empty payload rather than dropping the
        // command.
        if (o["payload"] is JsonValue sv && sv.TryGetValue<string>(out var raw))
        {
            try
            {
                po = JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
            }
            catch
            {
                po = new JsonObject();
            }
        }
        else if (o["payload"] is JsonObject direct)
        {
            po = (JsonObject)direct.DeepClone();
        }

        return new IncomingCommand
        {
            CommandId = id,
            Type = t,
            Payload = po,
            CreatedAtEpoch = SqliteUtcEpoch(o["created_at"]?.GetValue<string>()),
            TtlSeconds = (int)(o["ttl_seconds"]?.GetValue<double>() ?? 900)
        };
    }

    /// <summary>
    /// SQLite CURRENT_TIMESTAMP → UTC epoch (sunucu satırı bicimi
    /// "2026-06-30 10:25:00"; ISO da gelirse olduğu gibi).
    /// </summary>
    public static long SqliteUtcEpoch(string? raw)
    {
        // Missing or empty input gives 0, the same as an unreadable value.
        if (string.IsNullOrEmpty(raw))
        {
            return 0;
        }

        // Only the first 19 characters ("yyyy-MM-dd HH:mm:ss") are parsed, so fractional seconds
        // after them are dropped.
        var normalized = raw.Length >= 19 ? raw[..19] : raw;
        // SQLite CURRENT_TIMESTAMP her zaman UTC ("YYYY-MM-DD HH:MM:SS") döndürür.
        if (DateTime.TryParseExact(normalized, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
        {
            return new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds();
        }

        // Fallback for ISO text; the full raw string is used here, so an explicit offset is
        // honoured.
        return DateTimeOffset.TryParse(raw, out var o) ?
            o.ToUnixTimeSeconds() :
            0;
    }
}

/// <summary>
/// İşlenmiş komutun kararı — executed / ignored / failed. Değer değiştiren →
/// Executed; state korunan, eşit koluna sessiz ACK → Ignored; payload
/// tanınamayan / parent unlink / relock başarısız → Failed.
/// </summary>
public sealed class ProcessedCommand
{
    public DateTime At { get; set; }

    public string State { get; set; } = ""; // executed / ignored / failed

    public string Detail { get; set; } = "";
}

/// Çocuk tarafında komutla değiştirilebilen durum — ACK'leri doldurur.
public sealed class ChildState
{
    public bool Paused { get; set; }

    public bool ManualLock { get; set; }

    public string? SuppressedScheduleKey { get; set; }

    public DateTime? TempAllowedUntil { get; set; }

    public string RestrictionMode { get; set; } = "BLOCKLIST";

    /// Server'ın yönettiği, bilinen blocklist ya da allowlist'e ait paketler.
    public List<string>? ManagedApps { get; set; }

    /// Server'dan gelen son politika sirası; eski yanıtlar bunu geri almaz.
    public int PolicyVersion { get; set; }

    /// En son sunucuya taşınan kilit kararı; eski mesajlar durumu geri almaz.
    public long LastLockCommandEpoch { get; set; }

    public bool? LastServerLimit { get; set; }

    public bool? ParentLock { get; set; }

    public List<string>? OtherModeApps { get; set; }

    public int? FrozenTempSeconds { get; set; }

    public List<ScheduleRule> ScheduleRules { get; set; } = [];

    /// Komut middleware'i (idempotency): işlenmiş commandId → karar.
    public Dictionary<string, ProcessedCommand> Processed { get; set; } = new();

    /// <summary>
    /// PARENT_LOCK and MANUAL come from the same Manual reason; only ParentLock == true tells them
    /// apart.
    /// </summary>
    public string AskLockType(DateTime now) => this.Reason(now).Item1 switch
    {
        LockReason.Paused => "PAUSED",
        LockReason.TempAllowed => "TEMP_ALLOWED",
        LockReason.Manual => this.ParentLock == true ? "PARENT_LOCK" : "MANUAL",
        LockReason.Schedule => "SCHEDULE",
        _ => "NONE"
    };

    /// <summary>
    /// Zorlama nedeni öncelik zinciri: DURAKLAT > temp > manuel > zamanlama.
    /// </summary>
    public (LockReason, ActiveWindow?) Reason(DateTime now)
    {
        // The order of these checks is the priority. Paused wins even while a temporary allowance
        // is running.
        if (this.Paused)
        {
            return (LockReason.Paused, null);
        }

        if (this.TempAllowedUntil is { } u && u > now)
        {
            return (LockReason.TempAllowed, null);
        }

        if (this.ManualLock)
        {
            return (LockReason.Manual, null);
        }

        var w = Features.ScheduleEnabled ? new ScheduleEngine(this.ScheduleRules).Active(now) : null;
        // A window whose key equals SuppressedScheduleKey counts as free. Other windows of the
        // same rule have a different date in the key and still lock.
        return w != null && w.Key != this.SuppressedScheduleKey ? (LockReason.Schedule, w) : (LockReason.Free, null);
    }

    /// <summary>
    /// Only Manual and Schedule count as locked; Paused and TempAllowed do not.
    /// </summary>
    public bool IsLocked(DateTime now) => this.Reason(now).Item1 is LockReason.Manual or LockReason.Schedule;

    public DateTime? NextChange(DateTime now)
    {
        var times = new List<DateTime>();
        if (this.TempAllowedUntil is { } u && u > now)
        {
            times.Add(u);
        }

        if (Features.ScheduleEnabled)
        {
            var engine = new ScheduleEngine(this.ScheduleRules);
            if (engine.Active(now) is { } w)
            {
                times.Add(w.End);
            }

            if (engine.NextStart(now) is { } ns)
            {
                times.Add(ns.At);
            }
        }

        // Earliest of: temp end, active window end, next window start. Null when none of them
        // exists.
        return times.Count > 0 ? times.Min() : null;
    }

    /// Yaklaşan ilk kilitlenme anı: açık temp varsa onun bitişi (yalnız o
    /// kilitliyse), yoksa bir sonraki zamanlama penceresinin başlangıcı
    /// (serbestken). Kartta "00:12'de kilitlenecek" için.
    public DateTime? NextLockAt(DateTime now)
    {
        if (this.IsLocked(now))
        {
            return null;
        }

        if (this.TempAllowedUntil is { } u && u > now)
        {
            // The copy leaves TempAllowedUntil unset. Its IsLocked shows what the state will be
            // once the allowance has ended.
            var s = new ChildState { Paused = this.Paused, ManualLock = this.ManualLock, SuppressedScheduleKey = this.SuppressedScheduleKey, ScheduleRules = this.ScheduleRules };
            // One second past the end, so the check falls after the allowance instead of at its
            // last instant.
            return s.IsLocked(u.AddSeconds(1))
                ? u
                : null;
        }

        // A next window start is given only while fully free; Paused returns null here.
        return !Features.ScheduleEnabled || this.Reason(now).Item1 != LockReason.Free
            ? null
            : new ScheduleEngine(this.ScheduleRules).NextStart(now) is { } ns
            ? ns.At
            : null;
    }

    /// Uygulama payload'ına eklenecek HatDe hedefi: yakın kilit anı + tetik.
    public HatDeTarget? NextHatDeTarget(DateTime now)
    {
        if (this.NextLockAt(now) is not { } at)
        {
            return null;
        }

        // A Local or Unspecified DateTime is converted using the local UTC offset.
        var epoch = new DateTimeOffset(at).ToUnixTimeSeconds();
        // Trigger is "temp@<epoch>" or "sched@<epoch>", matching the branch NextLockAt took.
        return new HatDeTarget(epoch, $"{(this.TempAllowedUntil is { } tu && tu > now ? "temp" : "sched")}@{epoch}");
    }

    /// Heartbeat blob'una konan kilit durumu (admin dashboard verisi):
    /// (kod, kilidin ne zaman biteceği epoch / süresiz = -1 / yok = 0).
    public (string, long) HeartbeatLock(DateTime now)
    {
        var (reason, w) = this.Reason(now);
        return reason switch
        {
            LockReason.Paused => ("PAUSED", 0),
            LockReason.TempAllowed =>
                ("TEMP_ALLOWED", new DateTimeOffset(this.TempAllowedUntil!.Value).ToUnixTimeSeconds()),
            LockReason.Manual => ("LOCKED", -1),
            LockReason.Schedule => ("LOCKED", new DateTimeOffset(w!.End).ToUnixTimeSeconds()),
            _ => ("UNLOCKED", 0)
        };
    }

    public void ExpireTemporary(DateTime now)
    {
        // An allowance ends at its exact end time; <= matches Reason's u > now.
        if (this.TempAllowedUntil is { } u && u <= now)
        {
            this.TempAllowedUntil = null;
        }

        // Suppression is cleared as soon as the suppressed window is no longer the active one. The
        // next occurrence gets a new date key, so it locks again.
        if (this.SuppressedScheduleKey != null &&
            new ScheduleEngine(this.ScheduleRules).Active(now)?.Key != this.SuppressedScheduleKey)
        {
            this.SuppressedScheduleKey = null;
        }
    }
}
