using System.Collections.Specialized;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.Win32;
using TalneTec.Core;

namespace TalneTec.App;

/// <summary>
/// Đăng nhập OAuth trên Windows.
///
/// Google và Apple đều chạy trong trình duyệt mặc định của hệ thống.
/// Kết quả quay về qua giao thức đã đăng ký rồi được chuyển vào
/// <see cref="Deliver"/>.
/// </summary>
public static class OAuth
{
    public enum Provider { Google, Apple }

    private const string GoogleClientId =
        "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

    private const string AppleServiceId = "YOUR_APPLE_SERVICE_ID";

    private const string AppScheme = "talnetec";
    private const string GoogleScheme =
        "com.googleusercontent.apps." +
        "YOUR_GOOGLE_CLIENT_ID";

    // HttpClient riêng cho OAuth, hết hạn sau 20 giây.
    private static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// At most one browser sign-in waits at a time; Browser cancels the earlier one before
    /// replacing it.
    /// </summary>
    private static TaskCompletionSource<Uri>? pending;

    /// <summary>
    /// Liên kết có thuộc một trong các giao thức trả về của đăng nhập không.
    /// </summary>
    public static bool IsCallbackUrl(string arg) =>
        arg.StartsWith($"{AppScheme}:", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith(GoogleScheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Đăng ký giao thức để trình duyệt trả liên kết về ứng dụng.
    ///
    /// Ghi vào HKCU: giao thức chỉ cần hiệu lực với người dùng hiện tại,
    /// nên không cần quyền quản trị.
    /// </summary>
    public static void RegisterProtocols()
    {
        foreach (var scheme in new[] { AppScheme, GoogleScheme })
        {
            try
            {
                // Each scheme is written on its own, and a failure is swallowed, so one failed key
                // doesn't stop the other scheme.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme)!;
                key.SetValue("", "URL:TalneTec");
                key.SetValue("URL Protocol", "");                // đánh dấu là giao thức chứ không phải loại hồ sơ
                using var cmd = key.CreateSubKey(@"shell\open\command")!;
                // The quoted "%1" passes the whole callback URL as one argument to this same
                // executable.
                cmd.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
            }
            catch { }
        }
    }

    public static void Deliver(string url)
    {
        // Strings that aren't absolute URIs are dropped. TrySetResult ignores any delivery after
        // the first, or after a cancel or timeout.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;

        pending?.TrySetResult(u);
    }

    // ------------------------------------------------------------ trình duyệt

    /// <summary>
    /// Mở trình duyệt tới <paramref name="url"/> và chờ liên kết trả về
    /// qua <see cref="Deliver"/>, tối đa 5 phút.
    /// </summary>
    private static async Task<Uri> Browser(string url)
    {
        // The earlier sign-in's await ends as cancelled rather than waiting forever for a link
        // that now goes to the new one.
        pending?.TrySetCanceled();
        // RunContinuationsAsynchronously keeps Deliver's caller from running the rest of the
        // sign-in inline.
        var tcs = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending = tcs;

        // UseShellExecute đẩy cho hệ điều hành mở đúng trình duyệt
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        // Không để ai treo vĩnh viễn.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(5)));
        if (done != tcs.Task)
        {
            // The timed-out source is cancelled, so a link arriving later can't complete it.
            tcs.TrySetCanceled();
            throw new ApiException(0, "TIMEOUT",
                "Chưa nhận được kết quả đăng nhập từ trình duyệt. Hãy thử lại.");
        }
        // Throws TaskCanceledException when a newer Browser call replaced this one.
        return await tcs.Task;
    }

    /// <summary>
    /// Base64url without padding: 48 bytes give 64 characters; a 32-byte SHA-256 digest gives 43.
    /// </summary>
    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).Replace("+", "-").Replace("/", "_").TrimEnd('=');

    /// <summary>Chạy toàn bộ luồng và trả về kết quả máy chủ.</summary>
    public static async Task<JsonObject> Run(Provider provider, ApiClient api, string deviceId)
    {
        if (provider == Provider.Google)
        {
            var body = new JsonObject
            {
                ["idToken"] = await GoogleIdToken(),
                ["deviceId"] = deviceId,
                ["platform"] = "Windows",
                ["deviceName"] = Environment.MachineName,
            };
            return await api.Request("POST", "api/v1/auth/google", body);
        }

        var (verifier, challenge) = Pkce();
        // The challenge travels in state, and the matching verifier is sent only with the exchange
        // below. The "lg." and "ra." prefixes set the sign-in and reauth flows apart.
        var cb = await AppleCallback("lg." + challenge);
        // The callback's own error is checked before the ticket, so its message wins over the
        // generic one.
        if (!string.IsNullOrEmpty(cb["error"])) throw new ApiException(0, null, cb["error"]);
        if (string.IsNullOrEmpty(cb["loginTicket"]))
            throw new ApiException(0, null, "Apple chưa trả về phiên đăng nhập. Máy chủ có thể chưa được cập nhật.");

        return await api.Request(
            "POST",
            "api/v1/auth/apple/exchange",
            new JsonObject
            {
                ["ticket"] = cb["loginTicket"],
                ["verifier"] = verifier,
                ["deviceId"] = deviceId,
                ["platform"] = "Windows",
                ["deviceName"] = Environment.MachineName,
            });
    }

    /// <summary>Cặp verifier và challenge (S256) cho PKCE.</summary>
    private static (string Verifier, string Challenge) Pkce()
    {
        // 48 random bytes give a 64-character verifier, within PKCE's 43–128 range.
        var verifier = B64Url(RandomNumberGenerator.GetBytes(48));
        return (verifier, B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    /// <summary>Thân yêu cầu xác thực lại của phụ huynh.</summary>
    public static async Task<JsonObject> ReauthBody(Provider provider)
    {
        if (provider == Provider.Google)
        {
            return new JsonObject
            {
                ["provider"] = Provider.Google.ToString().ToLowerInvariant(),
                ["idToken"] = await GoogleIdToken(),
            };
        }

        var (verifier, challenge) = Pkce();
        // Unlike Run, a missing ticket is checked first, and the callback's error becomes the
        // message only then.
        var cb = await AppleCallback("ra." + challenge);
        if (string.IsNullOrEmpty(cb["reauthTicket"]))
            throw new ApiException(0, null, string.IsNullOrEmpty(cb["error"]) ? "Apple chưa xác thực lại được." : cb["error"]);

        return new JsonObject
        {
            ["provider"] = Provider.Apple.ToString().ToLowerInvariant(),
            ["ticket"] = cb["reauthTicket"],
            ["verifier"] = verifier,
        };
    }

    /// <summary>
    /// Xác minh phụ huynh (Google hoặc Apple) ngay trên thiết bị con,
    /// gửi kèm thông tin xác thực của thiết bị.
    /// </summary>
    public static async Task<JsonObject> VerifyParentOnChildDevice(
        Provider provider,
        ApiClient api,
        string deviceId,
        string secret)
    {
        JsonObject body;
        if (provider == Provider.Google)
        {
            body = new JsonObject
            {
                ["provider"] = "google",
                ["idToken"] = await GoogleIdToken(),
            };
        }
        else
        {
            // No PKCE pair here: the state is just "pv_" plus 12 random hex characters.
            var cb = await AppleCallback("pv_" + Guid.NewGuid().ToString("N")[..12]);
            if (!string.IsNullOrEmpty(cb["error"])) throw new ApiException(0, null, cb["error"]);
            if (string.IsNullOrEmpty(cb["verifyTicket"]))
                throw new ApiException(0, null, "Apple chưa trả về kết quả xác minh. Máy chủ có thể chưa được cập nhật.");
            // Only the ticket is sent; the device credentials go with the request as
            // ApiClient.Device.
            body = new JsonObject { ["ticket"] = cb["verifyTicket"] };
        }

        return await api.Request(
            "POST",
            "api/v1/devices/parent-verify",
            body,
            new ApiClient.Device(deviceId, secret));
    }

    // ---------------------------------------------------------------- Google

    private static async Task<string> GoogleIdToken()
    {
        // Đường chuyển hướng dùng giao thức riêng của Google client.
        var redirect = GoogleScheme + ":/oauth2redirect";
        var verifier = B64Url(RandomNumberGenerator.GetBytes(48));
        var challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        var authUrl = "https://accounts.google.com/o/oauth2/v2/auth"
            + "?client_id=" + Uri.EscapeDataString(GoogleClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&response_type=code"
            + "&scope=" + Uri.EscapeDataString("openid email profile")
            + "&code_challenge=" + challenge
            + "&code_challenge_method=S256";

        var callbackUri = await Browser(authUrl);
        // The code comes from the redirect link's query; an error reply from Google carries none
        // and stops here.
        var code = HttpUtility.ParseQueryString(callbackUri.Query)["code"];
        if (string.IsNullOrEmpty(code))
            throw new ApiException(0, null, "Google chưa trả về mã xác thực.");

        var resp = await httpClient.PostAsync(
            "https://oauth2.googleapis.com/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = GoogleClientId,
                ["redirect_uri"] = redirect,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
            }));

        // The reply's status isn't read. A reply that isn't a JSON object, or has no id_token,
        // ends in the exception below.
        var tokenResponse = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
        var idToken = tokenResponse?["id_token"]?.ToString();
        if (string.IsNullOrEmpty(idToken))
            throw new ApiException(0, null, "Google chưa trả về thông tin đăng nhập.");
        return idToken!;
    }

    // ----------------------------------------------------------------- Apple

    /// <summary>Chạy một lần đăng nhập Apple và trả về thông số trong liên kết.</summary>
    private static async Task<NameValueCollection> AppleCallback(string? state)
    {
        // Apple posts its form to the server's callback URL; the app reads only the query of the
        // link that reaches Deliver.
        var redirect = new Uri(Server.BaseUrl, "api/v1/auth/apple/callback").ToString();

        // response_type là "code id_token", trả về qua form_post tới máy chủ.
        var authUrl = "https://appleid.apple.com/auth/authorize"
            + "?client_id=" + AppleServiceId
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&response_type=" + Uri.EscapeDataString("code id_token")
            + "&scope=" + Uri.EscapeDataString("name email")
            + "&response_mode=form_post";

        // A null state leaves the parameter out entirely.
        if (state != null)
        {
            authUrl += "&state=" + Uri.EscapeDataString(state);
        }

        var callbackUri = await Browser(authUrl);

        return HttpUtility.ParseQueryString(callbackUri.Query);
    }
}

/// <summary>
/// Một thiết bị trong gia đình, theo dữ liệu máy chủ trả về.
/// </summary>
public sealed class FamilyDevice
{
    public string Id = "", Name = "", Platform = "";
    public bool LiveOnline;
    public long? LastSeenSecondsAgo;
    public string? LockState;
    public long LockUntilEpoch, ServerNowEpoch;

    public long UsageSecondsToday;
    public bool UsageReported;
    public int ScheduleCount, ManagedAppCount;
    public bool? LimitEnabled;
    public DateTime ReceivedAt;
    public bool IsThisDevice;

    /// <summary>
    /// An explicit limitEnabled wins. Without it the limit counts as on unless the lock state is
    /// PAUSED or UNLOCKED, including when there is no lock state.
    /// </summary>
    public bool LimitOn => LimitEnabled ?? (LockState != "PAUSED" && LockState != "UNLOCKED");

    public string DisplayName =>
        IsThisDevice ? DesktopText.T("lend.this_device_label", ("name", Name)) : Name;

    public static FamilyDevice? From(JsonNode? n)
    {
        var o = n as JsonObject;
        long ReadLong(string k) =>
            (o?[k] as JsonValue) is { } v && v.TryGetValue<double>(out var d) ? (long)d : 0L;
        // An entry without device_id yields null; callers drop it.
        if (o?["device_id"]?.ToString() is not { } id) return null;

        return new FamilyDevice
        {
            Id = id,
            Name = o?["device_name"]?.ToString() is { Length: > 0 } nm ? nm : DesktopText.T("platform.device"),
            Platform = o?["platform"]?.ToString() ?? "",
            LiveOnline = o?["liveOnline"]?.GetValue<bool>() ?? false,
            LastSeenSecondsAgo = (o?["lastSeenSecondsAgo"] as JsonValue) is { } a && a.TryGetValue<double>(out var s) ? (long)s : null,
            LockState = o?["lockState"]?.ToString(),
            LockUntilEpoch = ReadLong("lockUntilEpoch"),
            ServerNowEpoch = ReadLong("serverNowEpoch"),
            UsageSecondsToday = ReadLong("usageSecondsToday"),
            UsageReported = o?["usageReported"]?.GetValue<bool>() ?? false,
            ScheduleCount = (int)ReadLong("scheduleCount"),
            ManagedAppCount = (int)ReadLong("managedAppCount"),
            LimitEnabled = (o?["limitEnabled"] as JsonValue) is { } e && e.TryGetValue<bool>(out var enabled) ? enabled : null,
            ReceivedAt = DateTime.UtcNow,
        };
    }

    /// <summary>Thời gian còn lại ở máy con, đã bù thời gian trôi từ lúc nhận.</summary>
    public long? SecondsLeft
    {
        get
        {
            // Zero or less means no deadline, shown as no countdown.
            if (LockUntilEpoch <= 0) return null;
            // Counts from the server's clock plus the time since receipt. Lock until 1000, server
            // now 900, 30 s since receipt: 1000 − (900 + 30) = 70. Never below 0.
            return Math.Max(
                0,
                LockUntilEpoch
                    - (ServerNowEpoch + (long)(DateTime.UtcNow - ReceivedAt).TotalSeconds));
        }
    }

    public string StateText
    {
        get
        {
            if (!LiveOnline) return DesktopText.T("device.offline");
            // Only an explicit false shows "not limited", and PAUSED still shows as paused; a null
            // flag falls through to the lock state.
            if (LimitEnabled == false && LockState != "PAUSED")
            {
                return DesktopText.T("device.not_limited");
            }
            return LockState switch
            {
                "LOCKED" => DesktopText.T("device.limited"),
                "TEMP_ALLOWED" => DesktopText.T("child.head_temp"),
                "PAUSED" => DesktopText.T("child.head_paused"),
                "UNLOCKED" => DesktopText.T("device.not_limited"),
                _ => DesktopText.T("device.unknown"),
            };
        }
    }
}

/// <summary>
/// Một dòng trong lịch sử.
/// </summary>
public sealed record HistoryItem(string Id, string Type, string State, string Target, DateTime? CreatedAt);

/// <summary>Yêu cầu thêm giờ đang chờ phụ huynh xử lý.</summary>
public sealed record ExtraRequest(string Id, string DeviceId, string DeviceName, int Minutes);
