using System.Net.WebSockets;
using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Removing the client, in the order that matters: phone the server first, so the list
/// drops the device the moment we know — and so that a client removed while no internet
/// is around (a laptop off at the site) is merely a device that stops answering.
/// </summary>
public static class ClientUninstall
{
    /// <summary>The switch the client is launched with to remove itself.</summary>
    public const string Switch = "--remove";

    /// <summary>
    /// The client executable and the arguments that make it remove itself; null when the
    /// executable is not in <paramref name="installDir"/>.
    ///
    /// `--wait` hands it the pid of the client that's giving up.
    ///
    /// The path is trimmed of its trailing slash FIRST: a command line ENDING in a quoted
    /// backslash (`"C:\...\"`) reads back as an escaped quote, and the name, switch and pid
    /// would all land in ONE argument.
    /// </summary>
    public static (string? Uninstaller, string Args) Command(string installDir, int waitForPid = 0)
    {
        // Trim before Combine; see the summary on why a trailing backslash breaks the quoting.
        var uninstaller = Path.Combine(Path.TrimEndingDirectorySeparator(installDir), "BraviNia.Client.exe");
        if (!File.Exists(uninstaller)) return (null, "");
        // A pid of zero or less leaves out --wait entirely.
        return (uninstaller, Switch + (waitForPid > 0 ? $" --wait {waitForPid}" : ""));
    }

    /// <summary>
    /// Phone <c>/ws/device</c> and hold the line until the server has heard what we're
    /// about to do. Separate connection, separate socket.
    /// Returns "" on success, otherwise the reason we could not.
    ///
    /// The socket is held for the whole wait, not just the send: closing flushes the queue
    /// but does not DRAIN it. The server answers the hello with its unattended state; we
    /// wait for that, with the deadline still in charge if it never comes.
    /// </summary>
    public static async Task<string> TellServerAsync(string serverUrl, string tenantKey, DeviceIdentity id, TimeSpan within,
                                                     string? hardwareId = null)
    {
        var ws = WsBase(serverUrl);
        // Refused URLs return their reason before any socket is opened.
        if (SecureTransport.Refusal(ws) is { } why) return why;

        var got = new List<Msg>();
        // Counts messages as they are queued; each wait below consumes exactly one release.
        var arrived = new SemaphoreSlim(0);
        // A single deadline covers the connect, the wait for an answer and the 800 ms grace
        // period.
        using var cts = new CancellationTokenSource(within);

        var cws = new ClientWebSocket();
        try { await cws.ConnectAsync(new Uri(ws + "/ws/device"), cts.Token); }
        catch (Exception e) { return "could not reach the server (" + e.Message + ")"; }

        var conn = new WsConnection(cws);
        // Runs on the receive loop's thread, so the list is only touched under its own lock.
        conn.OnMessage += m => { lock (got) got.Add(m); arrived.Release(); };
        var loop = conn.RunAsync(cts.Token);
        try
        {
            conn.Send(new HelloMsg
            {
                Role = DeviceRole.Client,
                DeviceId = id.DeviceId, DeviceKey = id.DeviceKey,
                MachineName = Environment.MachineName, UserName = Environment.UserName,
                Os = Environment.OSVersion.VersionString, Version = "", TenantKey = tenantKey,
                HardwareId = hardwareId ?? MachineFingerprint.Get(),
            });

            while (!cts.IsCancellationRequested)
            {
                try { await arrived.WaitAsync(cts.Token); }
                catch (OperationCanceledException) { break; }

                Msg? m;
                // Oldest first. The peek and the remove take separate locks, which is fine because
                // this loop is the only reader.
                lock (got) m = got.Count > 0 ? got[0] : null;
                if (m != null) lock (got) got.RemoveAt(0);

                // Messages that are neither an error nor the state answer are dropped and the loop
                // waits again.
                if (m is ErrorMsg e) return "the server refused: " + e.Message;
                if (m is UnattendedStateMsg)
                {
                    // The server's state answer means our hello was heard — announce the
                    // uninstall and give it a moment to land.
                    conn.Send(new ClientUninstallingMsg());
                    // If the deadline cuts this pause short, the call still reports success
                    // because the notice has already been sent.
                    try { await Task.Delay(800, cts.Token); } catch (OperationCanceledException) { }
                    return "";
                }
            }
            return "the server did not answer in time";
        }
        finally { try { await conn.CloseAsync("uninstalled"); } catch { } try { await loop; } catch { } }
    }

    public static string WsBase(string url)
    {
        var u = (url ?? "").Trim().TrimEnd('/');
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + u[7..];
        if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + u[8..];
        if (u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) return u;
        // With no scheme given, the secure scheme is assumed.
        return "wss://" + u;
    }
}
