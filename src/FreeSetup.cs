using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Setup steps the installer runs against the server once the client has its identity file: asking
/// whether this computer may be added to a job, waiting for the identity, and setting attended-only
/// access or an unattended password over the device connection.
/// </summary>
public static class FreeSetup
{
    /// <summary>
    /// Whether the server would let this computer be added to the named job, asked before the
    /// installer installs anything. Null if the server would; otherwise the message to show.
    /// </summary>
    public static async Task<string?> MayAddAsync(string origin, string slug, HttpClient? http = null)
    {
        // Only a client created here is disposed in the finally; a caller's client is left open
        // for the caller.
        var own = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            var api = DownloadIdentity.HttpOrigin(origin);
            // Checked before any request, so a refused origin never receives the hardware id.
            var refused = SecureTransport.Refusal(api);
            if (refused is not null) return refused;

            // Escaped because the id goes into the query string; when no fingerprint can be read
            // this sends an empty hw value.
            var hw = Uri.EscapeDataString(MachineFingerprint.Get());
            var j = await http.GetFromJsonAsync<JsonElement>($"{api}/download/{slug}/may-add?hw={hw}");
            // A reply without "ok", or with "ok" false, counts as a refusal; the server's message
            // is used when present, else a fixed one.
            return j.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                ? null
                : j.TryGetProperty("message", out var m) ? m.GetString() : "The server would not add this computer.";
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or a reply that is not JSON, becomes a message to
            // show rather than an exception.
            return "Could not ask the server whether this computer can be added. Check the internet connection and "
                 + "try again. (" + ex.Message + ")";
        }
        finally { if (own) http.Dispose(); }
    }

    /// <summary>
    /// Waits for the client to finish registering, i.e. for <c>device.json</c> to hold a device id.
    /// Null when none appeared within <paramref name="within"/>.
    /// </summary>
    public static async Task<DeviceIdentity?> WaitForIdentityAsync(TimeSpan within, string? dir = null)
    {
        DeviceIdentity? id = null;
        var path = Path.Combine(dir ?? DeviceIdentity.MachineDir, "device.json");
        // A deadline rather than a count of tries, so slow reads do not stretch the wait past
        // within.
        var until = DateTime.UtcNow + within;
        while (DateTime.UtcNow < until)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The client may still be writing the file; a partial read throws and the
                    // catch below turns it into another try.
                    id = JsonSerializer.Deserialize<DeviceIdentity>(await File.ReadAllTextAsync(path), Json.Options);
                    // A file that parses but has no device id yet is not finished registering, so
                    // the loop keeps waiting.
                    if (id is { DeviceId.Length: > 0 }) return id;
                }
            }
            catch { /* being written; try again */ }
            // Polls twice a second; the last try can start up to 500 ms before the deadline.
            await Task.Delay(500);
        }
        return null;
    }

    /// <summary>
    /// Attended only: connects as the device, turns unattended access off once the server reports the
    /// current state, and waits until the server reports it off.
    /// Returns the refusal, or null when the answer arrived.
    /// </summary>
    public static async Task<string?> SetAttendedOnlyAsync(
        string serverWs, string tenantKey, DeviceIdentity id, TimeSpan within, string? hardwareId = null)
    {
        var server = serverWs.TrimEnd('/');
        var refused = SecureTransport.Refusal(server);
        if (refused is not null) return refused;

        var got = new List<Msg>();
        var arrived = new SemaphoreSlim(0);
        // One deadline covers connecting, the hello and the whole exchange.
        using var giveUp = new CancellationTokenSource(within);

        WsConnection conn;
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(server + "/ws/device"), giveUp.Token);
            conn = new WsConnection(ws);
        }
        catch (Exception ex)
        {
            ws.Dispose();
            // Only a failure to connect is returned as a message here; failures after connecting
            // are rethrown below.
            return "Could not reach the server to finish setting up. (" + ex.Message + ")";
        }
        // Messages arrive on the reader loop's thread; the list is locked and each one releases
        // the semaphore once, so every wake matches one queued message.
        conn.OnMessage += m => { lock (got) got.Add(m); arrived.Release(); };
        var running = conn.RunAsync(giveUp.Token);

        Exception? problem = null;
        string? failure = null;
        try
        {
            conn.Send(new HelloMsg
            {
                Role = DeviceRole.Client,
                DeviceId = id.DeviceId,
                DeviceKey = id.DeviceKey,
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Os = Environment.OSVersion.VersionString,
                Version = "",
                TenantKey = tenantKey,
                HardwareId = hardwareId ?? MachineFingerprint.Get(),
            });

            // The first state report is answered with the change; only a later report that shows
            // unattended access off ends the wait.
            var said = false;
            var done = false;
            while (!done && !giveUp.IsCancellationRequested)
            {
                // Cancellation here is the deadline passing, and leaves done false so the timeout
                // message is set below.
                try { await arrived.WaitAsync(giveUp.Token); }
                catch (OperationCanceledException) { break; }
                Msg? m;
                // Takes the oldest message so reports are handled in the order they came.
                lock (got) m = got.Count > 0 ? got[0] : null;
                if (m is not null) lock (got) got.RemoveAt(0);

                switch (m)
                {
                    // A server error ends the wait at once, even before any state report.
                    case ErrorMsg e: failure = e.Message; done = true; break;
                    // The first report may still show access on, so its value is ignored and only
                    // the change is sent.
                    case UnattendedStateMsg s when !said:
                        conn.Send(new SetUnattendedMsg { On = false });
                        said = true;
                        break;
                    // Reports that still show access on after the change fall through and the wait
                    // goes on.
                    case UnattendedStateMsg { On: false }:
                        // Empty marks success apart from null, which still means no answer; it is
                        // turned into null on return.
                        failure = "";
                        done = true;
                        break;
                }
            }
            if (!done)
                failure = "The server did not answer in time. Check the internet connection and run the installer again.";
        }
        catch (Exception ex) { problem = ex; }
        finally
        {
            // Closed on every path, and the reader loop is awaited so it does not outlive the
            // call; errors from either are ignored.
            try { await conn.CloseAsync("set up"); } catch { /* we are done with it */ }
            try { await running; } catch { }
        }
        // Rethrown after cleanup with the original stack trace kept.
        if (problem is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(problem).Throw();
        return failure == "" ? null : failure;
    }

    /// <summary>
    /// Sets the unattended password: connects as the device, turns unattended access on if it is off,
    /// sends the password with a request id and waits for the server's answer to that request.
    /// Returns the refusal, or null when the server kept the password.
    /// </summary>
    public static async Task<string?> SetPasswordAsync(
        string serverWs, string tenantKey, DeviceIdentity id, string password,
        TimeSpan within, string? hardwareId = null, Action<bool>? awaitingConfirm = null)
    {
        // Checked locally before connecting, so a bad password never opens a connection.
        var problem = UnattendedPasswords.Problem(password);
        if (problem is { Length: > 0 }) return problem;
        var server = serverWs.TrimEnd('/');
        var refused = SecureTransport.Refusal(server);
        if (refused is not null) return refused;

        var got = new List<Msg>();
        var arrived = new SemaphoreSlim(0);
        using var giveUp = new CancellationTokenSource(within);

        WsConnection conn;
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(server + "/ws/device"), giveUp.Token);
            conn = new WsConnection(ws);
        }
        catch (Exception ex)
        {
            ws.Dispose();
            return "Could not reach the server to set the password. (" + ex.Message + ")";
        }
        // Same queue as in SetAttendedOnlyAsync: one semaphore release per message, list locked
        // across threads.
        conn.OnMessage += m => { lock (got) got.Add(m); arrived.Release(); };
        var running = conn.RunAsync(giveUp.Token);

        Exception? connException = null;
        string? result = null;
        try
        {
            conn.Send(new HelloMsg
            {
                Role = DeviceRole.Client,
                DeviceId = id.DeviceId,
                DeviceKey = id.DeviceKey,
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Os = Environment.OSVersion.VersionString,
                Version = "",
                TenantKey = tenantKey,
                HardwareId = hardwareId ?? MachineFingerprint.Get(),
            });
            // The request id tells the answer to this password apart from any other state report.
            var token = Guid.NewGuid().ToString("N");
            var sent = false;
            // started keeps the on-request from being sent again while reports still show access
            // off.
            var started = false;
            var done = false;
            while (!done && !giveUp.IsCancellationRequested)
            {
                try { await arrived.WaitAsync(giveUp.Token); }
                catch (OperationCanceledException) { break; }
                Msg? m;
                lock (got) m = got.Count > 0 ? got[0] : null;
                if (m is not null) lock (got) got.RemoveAt(0);

                switch (m)
                {
                    case ErrorMsg e:
                        result = e.Message;
                        done = true;
                        break;
                    // Matched before the general state case, so the answer to this request is
                    // never taken for an ordinary report.
                    case UnattendedStateMsg s when s.RequestId == token:
                        if (s.PasswordProblem.Length > 0)
                        {
                            // The server's own reason for refusing the password.
                            result = s.PasswordProblem;
                            done = true;
                            break;
                        }
                        // Told whether confirmation is pending only when the server has not
                        // refused the password.
                        awaitingConfirm?.Invoke(s.AwaitingConfirm);
                        result = s.HasPassword
                            ? null
                            : "The server did not keep the password. Run the installer again.";
                        done = true;
                        break;
                    case UnattendedStateMsg s:
                        // Unattended access is turned on first; the password is sent once it is on.
                        if (!s.On && !started && !sent)
                        {
                            // The password is not sent yet; the next report showing access on
                            // sends it.
                            conn.Send(new SetUnattendedMsg { On = true });
                            started = true;
                        }
                        else if (s.On && !sent)
                        {
                            // Sent only once; later reports without the request id are ignored
                            // until the answer arrives.
                            conn.Send(new SetUnattendedPasswordMsg { Password = password, RequestId = token });
                            sent = true;
                        }
                        break;
                }
            }
            if (!done)
                result = "The server did not answer in time. Check the internet connection and run the installer again.";
        }
        catch (Exception ex) { connException = ex; }
        finally
        {
            try { await conn.CloseAsync("set up"); } catch { /* we are done with it */ }
            try { await running; } catch { }
        }

        // Rethrown only after the connection is closed and the reader loop has ended.
        if (connException is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(connException).Throw();
        return result;
    }
}
