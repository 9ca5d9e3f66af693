/*
 * Carries one launch request and one reply per connection as single newline-terminated UTF-8 lines
 * over a named pipe limited to the current user. LaunchPipeServer keeps one pipe instance
 * listening, reads a line within two seconds, hands a parsed request to its handler and writes
 * back ok, busy or invalid. LaunchPipeClient connects, writes the request and parses the reply,
 * returning null on failure or timeout. Both sides read with ReadLineAsync, which caps a line at
 * 128 bytes including the newline.
 */
using System.IO.Pipes;
using System.Text;

namespace BraviNia.Shared;

public static class LaunchPipe
{
    public static string NameForSession(int sessionId) => $"BraviNia.CustomerApp.{sessionId}";
    internal static string ToLine(LaunchPipeReply reply) => reply switch
    {
        LaunchPipeReply.Ok => "ok\n",
        LaunchPipeReply.Busy => "busy\n",
        LaunchPipeReply.Invalid => "invalid\n",
        _ => throw new ArgumentOutOfRangeException(nameof(reply))
    };
    /// <summary>
    /// Accepts LF or CRLF endings; anything else, including the empty string the client passes
    /// after a failed read, gives null.
    /// </summary>
    internal static LaunchPipeReply? ParseReply(string line) => line switch
    {
        "ok\n" or "ok\r\n" => LaunchPipeReply.Ok,
        "busy\n" or "busy\r\n" => LaunchPipeReply.Busy,
        "invalid\n" or "invalid\r\n" => LaunchPipeReply.Invalid,
        _ => null
    };
    /// <summary>
    /// Reads until a newline arrives and returns the line with the newline included. It returns
    /// null at end of stream, when the newline sits at byte 128 or later, or when 129 bytes arrive
    /// without one. Bytes after the newline in the same read are dropped, which suits the
    /// one-line-per-connection exchange. The buffer's extra byte lets an overlong line be detected
    /// rather than silently cut.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(PipeStream pipe, CancellationToken ct)
    {
        var bytes = new byte[LaunchRequestParser.MaxPipeMessageBytes + 1];
        int used = 0;
        while (used < bytes.Length)
        {
            var read = await pipe.ReadAsync(bytes.AsMemory(used), ct).ConfigureAwait(false);
            if (read == 0) return null;
            // Only the bytes just read are searched, since the earlier ones held no newline.
            var newline = Array.IndexOf(bytes, (byte)'\n', used, read);
            if (newline >= 0) return newline < LaunchRequestParser.MaxPipeMessageBytes ? Encoding.UTF8.GetString(bytes, 0, newline + 1) : null;
            used += read;
        }
        return null;
    }
}

public sealed class LaunchPipeServer : IAsyncDisposable
{
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(2);
    private readonly string _pipeName;
    private readonly Func<LaunchRequest, Task<bool>> _handler;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private int _disposed;

    public LaunchPipeServer(string pipeName, Func<LaunchRequest, Task<bool>> handler)
    {
        _pipeName = pipeName;
        _handler = handler;
        // The first pipe is created here, so a bad name or an instance already held elsewhere
        // throws from the constructor, and the pipe exists before the constructor returns.
        _loop = ListenAsync(OpenPipe(), _stop.Token);
    }

    /// <summary>
    /// One instance at a time: while a client is being served, the next client cannot connect until
    /// the loop opens a new pipe.
    /// </summary>
    private NamedPipeServerStream OpenPipe() => new(
        _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 4096, 128);

    private async Task ListenAsync(NamedPipeServerStream? first, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = first ?? OpenPipe();
                first = null;
                // Disposing the pipe on stop makes a pending connection wait or I/O end promptly.
                using var stop = ct.Register(pipe.Dispose);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await ServeAsync(pipe, ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // 한 클라이언트의 비정상 종료가 전역 수신기를 닫지 않도록 연결 단위로 복구한다.
                // The short delay keeps a pipe that fails repeatedly from spinning the loop.
                try { await Task.Delay(25, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
    /// <summary>
    /// A read timeout throws out to ListenAsync, so no reply is written. Any line that
    /// TryParsePipeMessage rejects, including null, gets invalid. A handler result of true becomes
    /// ok, while false or an exception becomes busy. WaitAsync lets shutdown stop waiting on a slow
    /// handler.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        string? line;
        using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            read.CancelAfter(IoTimeout);
            line = await LaunchPipe.ReadLineAsync(pipe, read.Token).ConfigureAwait(false);
        }
        var reply = LaunchPipeReply.Invalid;
        if (LaunchRequestParser.TryParsePipeMessage(line, out var request))
        {
            try { reply = await _handler(request).WaitAsync(ct).ConfigureAwait(false) ? LaunchPipeReply.Ok : LaunchPipeReply.Busy; }
            catch (Exception) when (!ct.IsCancellationRequested) { reply = LaunchPipeReply.Busy; }
        }
        using var write = CancellationTokenSource.CreateLinkedTokenSource(ct);
        write.CancelAfter(IoTimeout);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(LaunchPipe.ToLine(reply)), write.Token).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller cancels and disposes the token source; later callers just await
        // the same loop.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _stop.Cancel();
            await _loop.ConfigureAwait(false);
            _stop.Dispose();
        }
        else await _loop.ConfigureAwait(false);
    }
}

public static class LaunchPipeClient
{
    /// <summary>
    /// Returns the parsed reply, or null on a non-positive timeout, a failed connect, write or
    /// read, an unknown reply, or an expired timeout. The whole exchange, not only the connect,
    /// shares one deadline. Only cancellation of the caller's token escapes, as
    /// OperationCanceledException. onConnected runs right after connecting, before the request is
    /// written.
    /// </summary>
    public static async Task<LaunchPipeReply?> SendAsync(
        string pipeName,
        LaunchRequest request,
        TimeSpan timeout,
        CancellationToken ct = default,
        Action<NamedPipeClientStream>? onConnected = null)
    {
        ct.ThrowIfCancellationRequested();
        if (timeout <= TimeSpan.Zero) return null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(timeout);
            var token = deadline.Token;
            var message = Encoding.UTF8.GetBytes(LaunchRequestParser.ToPipeMessage(request) + "\n");
            using var pipe = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout, token).ConfigureAwait(false);
            onConnected?.Invoke(pipe);
            await pipe.WriteAsync(message, token).ConfigureAwait(false);
            return LaunchPipe.ParseReply(await LaunchPipe.ReadLineAsync(pipe, token).ConfigureAwait(false) ?? "");
        }
        catch (Exception) { ct.ThrowIfCancellationRequested(); return null; }
    }
}
