using System.Linq;

namespace TalneTec.Core;

public static class Server
{
    // Meta Paketi Yapılandırma
    public const bool IsProduction = true;

    /// <summary>
    /// Bu meta paketin bağlanacağı sunucu adresi. Build-time sabit; sunucu
    /// taşınırsa yalnız burası güncellenir.
    /// </summary>
    public static Uri BaseUrl => new(Environment.GetEnvironmentVariable("TALNETEC_API_URL") is { Length: > 0 } url ? url : "https://api.sync-service.example");

    public static Uri WebSocketUrl(IDictionary<string, string> query)
    {
        var builder = new UriBuilder(BaseUrl);
        builder.Scheme = BaseUrl.Scheme == "http" ? "ws" : "wss";
        builder.Path = "/sync/ws";
        // Http(s)Uri'nin Port'u varsayılan portta -1 — URI'ye port konmuyor;
        // özeli korunuyor.
        builder.Port = BaseUrl.IsDefaultPort ?
            -1 :
            BaseUrl.Port;
        builder.Query = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        return builder.Uri;
    }
}
