/*
 * Sends one JSON request to a path under Server.BaseUrl through a single shared HttpClient and
 * returns the response body as a JSON object. Callers choose the method, body, query, extra
 * headers and one of the Auth records. Transport failures and non-success statuses both surface as
 * ApiException.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// Client REST: base URL lấy từ Server, lỗi ánh xạ qua ApiErrorText, timeout 20s.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Shared by all calls; a send that runs past the 20 s timeout is reported as OFFLINE below.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static ApiClient()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("TalneTec-Windows/1.0");
    }

    /// <summary>Xác thực cho một request: Bearer (phụ huynh) hoặc Device (thiết bị).</summary>
    public abstract record Auth;
    public sealed record NoAuth : Auth;
    public sealed record Bearer(string Token) : Auth;
    public sealed record Device(string Id, string Secret) : Auth;

    public async Task<JsonObject> Request(
        string method,
        string path,
        JsonObject? body = null,
        Auth? auth = null,
        IDictionary<string, string>? query = null,
        IDictionary<string, string>? headers = null)
    {
        var b = new UriBuilder(new Uri(Server.BaseUrl, path));
        // Setting Query replaces any query already in path; keys and values are escaped, so "a b"
        // is sent as a%20b.
        if (query is { Count: > 0 })
            b.Query = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

        using var req = new HttpRequestMessage(new HttpMethod(method), b.Uri);
        switch (auth)
        {
            case Bearer bearer:
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer.Token);
                break;
            case Device dev:
                // Device is not a standard scheme, so it is added without validation as "Device
                // id:secret"; NoAuth or null adds no Authorization header.
                req.Headers.TryAddWithoutValidation("Authorization",
                    $"Device {dev.Id}:{dev.Secret}");
                break;
        }
        if (headers is not null)
            foreach (var kv in headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);

        // Header ngôn ngữ điều khiển lỗi validate trả về.
        req.Headers.AcceptLanguage.Clear();
        req.Headers.AcceptLanguage.ParseAdd(DesktopText.LanguageTag());

        if (body is not null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage res;
        try
        {
            res = await Http.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw new ApiException(0, "OFFLINE", DesktopText.T("api.offline"));
        }

        var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject json;
        // Empty, non-JSON or non-object bodies such as [1] become an empty object, so the lookups
        // below still work.
        try { json = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch { json = new JsonObject(); }

        if (!res.IsSuccessStatusCode)
        {
            // Status 0 is left for the offline case; the message falls back to generic text
            // carrying the status, e.g. 503, when ApiErrorText.For yields null.
            throw new ApiException((int)res.StatusCode,
                json["code"]?.ToString(),
                ApiErrorText.For(json["code"]?.ToString(), json["error"]?.ToString())
                    ?? DesktopText.T("api.server_error", ("code", (int)res.StatusCode)));
        }
        return json;
    }
}
