using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TalneTec.Core;

/// <summary>
/// Kênh thời gian thực qua WebSocket: ping định kỳ, canh lặng và nối lại có backoff.
/// </summary>
public sealed class RealtimeClient : IDisposable
{
    private readonly Func<Uri?> _url;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because ForceReconnect reads it from the caller's thread while Loop sets and clears
    /// it.
    /// </summary>
    private volatile ClientWebSocket? _active;
    public const int PingSeconds = 25;
    public const int SilenceLimitSeconds = 70;
    public event Action<JsonObject>? Message;
    public event Action<bool>? ConnectedChanged;
    public event Action? AuthRejected;
    public event Action<string, string>? Log;
    public bool Connected { get; private set; }

    /// <summary>
    /// Starts at 0. ReconnectNow only releases when the count is 0, so repeated calls collapse into
    /// a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0);
    /// <summary>
    /// Kept as ticks so the receive loop and the ping task can share it through Interlocked.
    /// </summary>
    private long _lastMessageTicks = DateTime.UtcNow.Ticks;

    public RealtimeClient(Func<Uri?> url)
    {
        _url = url;
    }

    public void Start()
    {
        // Only one Loop runs per Start. The previous loop exits once it sees its cancelled token.
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => Loop(ct));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        SetConnected(false);
    }

    /// <summary>Đánh thức vòng chờ để nối lại sớm, không cắt kết nối hiện tại.</summary>
    public void ReconnectNow()
    {
        if (_kick.CurrentCount == 0) _kick.Release();
    }

    /// <summary>Hủy socket hiện tại rồi nối lại ngay.</summary>
    public void ForceReconnect()
    {
        try { _active?.Abort(); } catch { }
        ReconnectNow();
    }

    public void Dispose() => Stop();

    private void SetConnected(bool v)
    {
        if (Connected == v) return;
        Connected = v;
        ConnectedChanged?.Invoke(v);
    }

    public static double BackoffSeconds(int attempt, double jitter01)
    {
        // The base is 2·2^(attempt−1), with the exponent capped at 8 and the result capped at 300
        // s, then scaled by 0.8–1.2. Attempt 1 gives 1.6–2.4 s, attempt 4 gives 12.8–19.2 s, and
        // attempt 9 or more gives 240–360 s. Attempt ≤ 0 counts as 1.
        return Math.Min(300, 2 * Math.Pow(2, Math.Min(Math.Max(attempt, 1) - 1, 8))) * (0.8 + Math.Clamp(jitter01, 0, 1) * 0.4);
    }

    public static bool IsSilent(DateTime lastMessageUtc, DateTime nowUtc)
        => (nowUtc - lastMessageUtc).TotalSeconds > SilenceLimitSeconds;

    private async Task Loop(CancellationToken ct)
    {
        var attempt = 0;
        var rnd = new Random();
        while (!ct.IsCancellationRequested)
        {
            // The URL is read again on every cycle, so a pairing change applies from the next
            // connect.
            var url = _url();
            if (url is not null) // chưa ghép phụ huynh/thiết bị thì chỉ chờ
            {
                using var ws = new ClientWebSocket();
                // Cancelled in finally, which stops the ping task of this connection.
                using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    _active = ws;
                    // Bắt tay treo vĩnh viễn làm mất lớp này suốt phiên nếu không giới hạn thời gian.
                    using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                        await ws.ConnectAsync(url, connectTimeout.Token).ConfigureAwait(false);
                    }
                    // Resets the silence clock so a timestamp from an earlier session cannot abort
                    // this one at the first check.
                    Interlocked.Exchange(ref _lastMessageTicks, DateTime.UtcNow.Ticks);

                    // Nhịp ping độc lập receive, canh lặng và tự đóng mọi kiểu mất kết nối im lặng.
                    _ = Task.Run(async () =>
                    {
                        // The first ping goes out 25 s after connect. An exception here ends only
                        // this task; the receive loop notices the socket state on its own.
                        while (!session.IsCancellationRequested && ws.State == WebSocketState.Open)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(PingSeconds), session.Token).ConfigureAwait(false);
                            if (IsSilent(new DateTime(Interlocked.Read(ref _lastMessageTicks), DateTimeKind.Utc), DateTime.UtcNow))
                            {
                                Log?.Invoke("WS_SILENT", "không còn tín hiệu, nối lại");
                                // The next wait then uses attempt 1, about 2 s.
                                attempt = 0;
                                ws.Abort();
                                return;
                            }
                            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"type\":\"PING\"}")),
                                WebSocketMessageType.Text, true, session.Token).ConfigureAwait(false);
                        }
                    }, session.Token);

                    // 64 KiB per read. Longer messages are assembled fragment by fragment in ms.
                    var buf = new byte[1 << 16];
                    while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                    {
                        using var ms = new MemoryStream();
                        WebSocketReceiveResult res;
                        do
                        {
                            // Waits on ct, not on session. A silent connection is unblocked by the
                            // Abort in the ping task.
                            res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                            if (res.MessageType == WebSocketMessageType.Close) break;
                            ms.Write(buf, 0, res.Count);
                        }
                        while (!res.EndOfMessage);

                        if (res.MessageType == WebSocketMessageType.Close) break;
                        // Any complete non-close message refreshes the clock, PONG included, so
                        // server replies to pings keep the connection from counting as silent.
                        Interlocked.Exchange(ref _lastMessageTicks, DateTime.UtcNow.Ticks);

                        JsonObject? msg = null;
                        try { msg = JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray())) as JsonObject; }
                        catch { /* khung lạ/hỏng — bỏ */ }
                        if (msg is null) continue;
                        var type = msg["type"]?.ToString();

                        // Connected turns true only on the server's HELLO, not when the socket
                        // opens. HELLO is still passed on to Message.
                        if (type == "HELLO")
                        {
                            attempt = 0;
                            SetConnected(true);
                            Log?.Invoke("WS_CONNECTED", "đã kết nối");
                        }

                        if (type == "PONG") continue; // keepalive từ server — không phải tín hiệu nghiệp vụ, không cần xử lý
                        Message?.Invoke(msg);
                    }
                }
                catch (WebSocketException wsex) when (wsex.Message.Contains("401") || wsex.Message.Contains("403"))
                {
                    // Token bị từ chối: báo lên và giãn thời gian chờ trước khi thử lại.
                    AuthRejected?.Invoke();
                    // ++attempt below raises it to at least 9, so the wait is 240–360 s.
                    attempt = Math.Max(attempt, 8); // bắt đầu từ mốc backoff dài, không quay lại tốc độ ban đầu
                }
                catch when (!ct.IsCancellationRequested) { /* rớt mạng — nối lại */ }
                finally
                {
                    // Clearing _active stops ForceReconnect from reaching a socket that is being
                    // disposed.
                    _active = null;
                    session.Cancel();
                }
                // Logged only if HELLO had arrived during this session.
                if (Connected) Log?.Invoke("WS_DISCONNECTED", "mất kết nối, sẽ nối lại");
                SetConnected(false);
            }

            if (ct.IsCancellationRequested) break;
            // When the URL is null, attempt still grows, so waiting for pairing backs off toward
            // 300 s unless woken.
            var delay = BackoffSeconds(++attempt, rnd.NextDouble());
            try
            {
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var kicked = _kick.WaitAsync(waitCts.Token);
                // Cancelling ct makes Task.Delay throw, which the catch below absorbs. A kick
                // resets attempt and reconnects at once.
                if (await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(delay), ct), kicked).ConfigureAwait(false) == kicked)
                {
                    attempt = 0;
                    continue;
                }
                // Stops the pending WaitAsync so it cannot take a later Release.
                waitCts.Cancel();
                // Xả tín hiệu đánh thức còn sót để vòng sau không nối lại sớm vô cớ.
                if (_kick.CurrentCount > 0) await _kick.WaitAsync(0).ConfigureAwait(false);
            }
            catch { /* hết hạn do Stop/ct — vòng lặp kiểm tra IsCancellationRequested */ }
        }
    }
}
