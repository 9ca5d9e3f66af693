/*
 * Wraps a WebSocket with a bounded outgoing queue, which one background loop drains, and a receive
 * loop that reassembles messages and raises events. Send and SendBinary seal payloads through Seal
 * when it is active, and Write then queues them while tracking pending and peak bytes. When the
 * backlog grows, expendable media frames are dropped first. The owner must await RunAsync to read;
 * it stamps the last-heard time, caps message size and opens sealed frames. On exit it cancels the
 * shared token, which stops the send loop and any silence watcher.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace BraviNia.Shared;

public sealed class WsConnection : IAsyncDisposable
{
    /// <summary>
    /// Bounds queued items, not bytes; Write uses TryWrite, so a full queue makes it return false
    /// instead of blocking.
    /// </summary>
    public const int Capacity = 4096;

    /// <summary>
    /// Above this backlog, SendBinary rejects media and file frames while other traffic can still
    /// queue up to the hard limit.
    /// </summary>
    public const long DropFramesAboveBytes = 2L * 1024 * 1024;
    public const long HardLimitBytes = 8L * 1024 * 1024;
    public const long DefaultMaxIncomingBytes = 32L * 1024 * 1024;

    public const long BeforeHelloBytes = 256 * 1024;

    private readonly Channel<(byte[] Bytes, bool Text)> _out = Channel.CreateBounded<(byte[], bool)>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.Wait });
    private readonly WebSocket _ws;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _sendLoop;
    /// <summary>
    /// Write adds to _queuedBytes and the send loop subtracts on dequeue, so it counts bytes not
    /// yet handed to SendAsync; _peakBytes records its high-water mark.
    /// </summary>
    private long _queuedBytes, _peakBytes;
    /// <summary>
    /// Public fields so Interlocked can increment them; DroppedFrames counts non-critical drops and
    /// DroppedCritical counts critical ones.
    /// </summary>
    public long DroppedFrames;
    public long DroppedCritical;

    public long PendingBytes => Interlocked.Read(ref _queuedBytes);
    public int PendingSends => _out.Reader.CanCount ? _out.Reader.Count : 0;
    public long PeakBytes => Interlocked.Read(ref _peakBytes);

    public long MaxIncomingBytes { get; set; } = DefaultMaxIncomingBytes;

    public bool TooLarge { get; private set; }

    public event Action<Msg>? OnMessage;
    public event Action<ReadOnlyMemory<byte>>? OnBinary;
    public event Action<Exception?>? OnClosed;

    public bool IsOpen => _ws.State == WebSocketState.Open;
    public object? Tag { get; set; }

    /// <summary>
    /// Starts at construction time and is refreshed on every received fragment; the silence watcher
    /// reads it.
    /// </summary>
    private long _lastHeardMs = Environment.TickCount64;

    /// <summary>
    /// Makes sealing and queuing one step, so sealed frames enter the queue in the order the seal
    /// produced them.
    /// </summary>
    private readonly object _sealOrder = new();

    public WsConnection(WebSocket ws)
    {
        _ws = ws;
        _sendLoop = Task.Run(SendLoopAsync);
    }

    /// <summary>
    /// Set when the peer sends a PingMsg; until then the silence check is skipped, so a peer that
    /// never pings is never dropped for silence.
    /// </summary>
    private volatile bool _pinged;

    public bool DroppedForSilence { get; private set; }

    /// <summary>
    /// Polls every fifth of the limit, but at least every 250 ms, so a 10 s limit checks every 2 s;
    /// aborting the socket makes RunAsync end. Each call starts another watcher.
    /// </summary>
    public void DropWhenSilent(TimeSpan limit)
    {
        var limitMs = (long)limit.TotalMilliseconds;
        var check = TimeSpan.FromMilliseconds(Math.Max(250, limitMs / 5));
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_cts.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    await Task.Delay(check, _cts.Token);
                    if (!_pinged) continue;
                    if (Environment.TickCount64 - Interlocked.Read(ref _lastHeardMs) <= limitMs) continue;
                    // Set before Abort, so it is already true when RunAsync reports the close.
                    DroppedForSilence = true;
                    try { _ws.Abort(); }
                    catch { }
                    break;
                }
            }
            catch { }
        });
    }

    public SessionSeal? Seal { get; set; }

    public bool Send(Msg m)
    {
        // Read once so a concurrent change to Seal cannot split one send across two seals.
        var seal = Seal;
        if (seal != null && seal.Sealing && seal.Keyed && !SessionSeal.StaysClear(m))
            lock (_sealOrder)
                return Write(seal.SealMessage(m), text: false);
        return Write(Encoding.UTF8.GetBytes(Json.Serialize(m)), text: true);
    }

    public bool SendBinary(byte[] data)
    {
        var kind = data.Length > 0 ? BinKind.Of(data[0]) : (byte)0;
        var expendable = kind == BinKind.Jpeg || kind == BinKind.Frame || kind == BinKind.Audio
            || kind == BinKind.File;
        // Media and file frames are dropped once 2 MiB are pending, which leaves room for control
        // traffic below the 8 MiB limit.
        if (expendable && PendingBytes >= DropFramesAboveBytes)
        {
            Interlocked.Increment(ref DroppedFrames);
            return false;
        }
        var seal = Seal;
        // Only content frames are sealed, and the kind is judged on the clear first byte.
        if (seal != null && seal.Sealing && seal.Keyed && data.Length > 0 && SessionSeal.IsContentBinary(data[0]))
            lock (_sealOrder)
                return Write(seal.SealBinary(data), text: false);
        return Write(data, text: false);
    }

    private bool Write(byte[] data, bool text)
    {
        // Critical status only picks which counter to bump; critical frames are dropped just the
        // same.
        var critical = text || (data.Length > 0 &&
            (BinKind.Of(data[0]) == BinKind.Control || BinKind.Of(data[0]) == BinKind.Result
             || data[0] == BinKind.Sealed));
        // Fails if 7.9 MiB are pending and a 200 KiB frame arrives, or when 4096 items are already
        // queued or the writer is completed.
        if (PendingBytes + data.Length > HardLimitBytes || !_out.Writer.TryWrite((data, text)))
        {
            if (critical) Interlocked.Increment(ref DroppedCritical);
            else Interlocked.Increment(ref DroppedFrames);
            return false;
        }
        var total = Interlocked.Add(ref _queuedBytes, data.Length);
        if (total > Interlocked.Read(ref _peakBytes))
            Interlocked.Exchange(ref _peakBytes, total);
        return true;
    }

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var (bytes, text) in _out.Reader.ReadAllAsync(_cts.Token))
            {
                // Subtracted before sending, so PendingBytes excludes the frame in flight.
                Interlocked.Add(ref _queuedBytes, -bytes.Length);
                // Once the socket is no longer open the loop ends, and anything still queued is
                // never sent.
                if (_ws.State != WebSocketState.Open) break;
                await _ws.SendAsync(bytes, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, _cts.Token);
            }
        }
        catch { }
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        Exception? err = null;
        try
        {
            while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                ms.SetLength(0);
                // Releases the stream's buffer after a message over 1 MiB, so one large message
                // doesn't keep its memory.
                if (ms.Capacity > 1024 * 1024) ms.Capacity = 0;
                WebSocketReceiveResult res;
                bool closed = false;
                do
                {
                    res = await _ws.ReceiveAsync(buf, ct);
                    Interlocked.Exchange(ref _lastHeardMs, Environment.TickCount64);
                    if (res.MessageType == WebSocketMessageType.Close) { closed = true; break; }
                    // The cap covers the whole reassembled message; the throw ends the loop with
                    // TooLarge set.
                    if (ms.Length + res.Count > MaxIncomingBytes)
                    {
                        TooLarge = true;

                        try { _ws.Abort(); } catch { }
                        throw new InvalidDataException($"a message of more than {MaxIncomingBytes} bytes");
                    }
                    ms.Write(buf, 0, res.Count);
                } while (!res.EndOfMessage);

                if (closed) break;
                var seal = Seal;
                if (res.MessageType == WebSocketMessageType.Text)
                {
                    Msg? m = null;
                    // JSON that fails to parse is ignored and the loop continues.
                    try { m = Json.Deserialize<Msg>(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length)); } catch { }
                    if (m != null)
                    {
                        if (m is PingMsg) _pinged = true;
                        // Under a seal, a clear message that should be sealed is either skipped or
                        // noted, as the seal decides.
                        if (seal != null && !SessionSeal.StaysClear(m))
                        {
                            if (seal.RefuseClearContent) continue;
                            seal.NoteClearContent();
                        }
                        OnMessage?.Invoke(m);
                    }
                }
                else
                {
                    var data = ms.ToArray();
                    // A sealed frame is opened into a message or into inner binary; if opening
                    // yields null, the frame is dropped.
                    if (data.Length > 0 && seal != null && SessionSeal.IsSealedFrame(data))
                    {
                        if (data[0] == BinKind.Sealed)
                        {
                            var m = seal.OpenMessage(data);
                            if (m != null) OnMessage?.Invoke(m);
                        }
                        else
                        {
                            var inner = seal.OpenBinary(data);
                            if (inner != null) OnBinary?.Invoke(inner);
                        }
                        continue;
                    }

                    if (seal != null && data.Length > 0 && SessionSeal.IsContentBinary(data[0]))
                    {
                        if (seal.RefuseClearContent) continue;
                        seal.NoteClearContent();
                    }
                    OnBinary?.Invoke(data);
                }
            }
        }
        catch (Exception e) { err = e; }
        // Runs after errors and cancellation as well, stopping the send loop and watchers before
        // OnClosed fires.
        _cts.Cancel();
        OnClosed?.Invoke(err);
    }

    public async Task CloseAsync(string reason = "bye")
    {
        // Completing the writer lets the send loop flush what is queued, for at most 3 s, and
        // makes later writes fail.
        try { _out.Writer.TryComplete(); } catch { }
        try { await _sendLoop.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the send loop without draining the queue.
        _cts.Cancel();
        try { await _sendLoop; } catch { }
        _ws.Dispose();
    }
}
