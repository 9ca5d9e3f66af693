using System.Net.WebSockets;
using System.Runtime.InteropServices;

namespace BraviNia.Shared;

/// <summary>
/// Outbound, auto-reconnecting registration channel of an endpoint to the server. The
/// protocol is symmetric, so every role uses this one type; only the role differs.
/// </summary>
public sealed class DeviceLink
{
    private readonly string _serverWs;
    private readonly DeviceIdentity _id;
    private readonly DeviceRole _role;
    private readonly string? _tenantKey;
    private readonly object _lock = new();
    private WsConnection? _ws;
    private SystemSpec? _spec;
    private string? _hardwareId;

    public event Action<StartSessionMsg>? OnStartSession;
    public event Action<SessionEndedMsg>? OnSessionEnded;
    public event Action<CallUpdateMsg>? OnCallUpdate;
    public event Action<ChatMsg>? OnChat;
    public event Action<AudioStatusMsg>? OnAudioStatus;
    public event Action<FileActivityMsg>? OnFileActivity;
    public event Action<VoiceStateMsg>? OnVoiceState;
    public event Action<RecordingStateMsg>? OnRecordingState;
    public event Action<OutsiderJoinedMsg>? OnOutsiderJoined;
    public event Action<SessionStateMsg>? OnSessionState;
    public event Action<UnattendedStateMsg>? OnUnattendedState;
    public event Action<OutsiderStateMsg>? OnOutsiderState;
    public event Action<OutsiderCodeMsg>? OnOutsiderCode;
    public event Action<SysActionMsg>? OnSysAction;
    public event Action<HealthCheckWantedMsg>? OnHealthCheckWanted;

    /// <summary>The server turning system watch on or off.</summary>
    public event Action<bool>? OnWatchRun;
    private string? _refusedWhy;

    /// <summary>
    /// Reads the current connection under the lock; it counts as disconnected between attempts.
    /// </summary>
    public bool Connected { get { lock (_lock) return _ws?.IsOpen ?? false; } }

    public List<string> Can { get; } = new();
    public string BrandHash { get; set; } = "";
    public GivenPerson? InstalledFor { get; set; }

    /// <summary>
    /// Opt this machine into System Watch: announce the capability and send each sample
    /// the watcher takes, while the server has the watch switched on.
    /// </summary>
    public void OfferWatch()
    {
        // A second call must not add "watch" to Can again or subscribe OnWatchRun twice.
        if (_watcher is not null) return;   // one watcher per device link
        // Can is sent in every hello, so an offer made after connecting only takes effect on the
        // next reconnect.
        Can.Add(DeviceCan.Watch);
        _watcher = new MachineWatcher(s => Send(new WatchSampleMsg { Sample = s }));
        OnWatchRun += on => _watcher.Set(on);
    }

    /// Opt this machine into Wake-on-LAN — the capability the server asks for before
    /// having it send a magic packet on its behalf.
    public void OfferWake()
    {
        if (Can.Contains(DeviceCan.Wake)) return;
        Can.Add(DeviceCan.Wake);
        OnWakeSend += m =>
        {
            var result = new WakeSentMsg { RequestId = m.RequestId };
            // Sent is set only after the packets go out; an exception leaves it false and records
            // the message instead.
            try { result.Packets = WakeOnLan.Send(m.Macs, null); result.Sent = true; }
            catch (Exception ex) { result.Error = ex.Message; }
            Send(result);   // confirms NOT-SENT too
        };
    }

    /// <summary>The server removed this device; carries the server's message.</summary>
    public event Action<string?>? OnRemoved;
    public event Action<WakeSendMsg>? OnWakeSend;
    public event Action<BrandingMsg>? OnBranding;
    public event Action<UpdateRelease>? OnUpdateOffer;
    public event Action<string>? OnServerError;

    /// <summary>Fires whenever the link to the server goes up or down — the tray's connected
    /// light follows this.</summary>
    public event Action<bool>? OnConnectedChanged;

    public DeviceLink(string serverWs, DeviceIdentity id, DeviceRole role, string? tenantKey = null)
    {
        // Trimmed so that appending "/ws/device" never produces a double slash.
        _serverWs = serverWs.TrimEnd('/');
        _id = id;
        _role = role;
        _tenantKey = string.IsNullOrWhiteSpace(tenantKey) ? null : tenantKey;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (SecureTransport.Refusal(_serverWs) is { } refused)
                {
                    // Refuse an insecure server; the loop below retries at the slow pace.
                    _refusedWhy = refused;
                    try { OnServerError?.Invoke(refused); } catch { }
                    // The throw lands in the catch below, which clears the socket and waits
                    // RefusedRetryMs before the next attempt.
                    throw new InsecureServerException(refused);
                }
                var cws = new ClientWebSocket();
                // Keeps the socket alive at the transport level, separate from the application
                // ping sent every 15 s.
                cws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await cws.ConnectAsync(new Uri(_serverWs + "/ws/device"), ct);

                var ws = new WsConnection(cws);
                // Published before the hello, so Send calls made from connection handlers already
                // have a socket.
                lock (_lock) _ws = ws;
                _refusedWhy = null;   // a clean connect clears any previous refusal
                _notAdmitted = false;
                // A handler that throws must not end the receive loop.
                ws.OnMessage += m => { try { HandleMessage(m); } catch { } };
                Notify(true);

                ws.Send(new HelloMsg
                {
                    Role = _role,
                    DeviceId = _id.DeviceId,
                    DeviceKey = _id.DeviceKey,
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    Os = Environment.OSVersion.VersionString,
                    Version = AppVersion.Current,
                    TenantKey = _tenantKey,
                    HardwareId = _hardwareId ??= MachineFingerprint.Get(),
                    // Collected once and remembered — reconnecting loops this, and the spec
                    // barely moves.
                    Spec = _spec ??= SystemSpecCollector.Collect(),
                    Can = Can.ToList(),
                    Cards = WakeOnLan.Cards(),
                    BrandHash = BrandHash,
                    InstalledForId = InstalledFor?.Id ?? "",
                    InstalledForName = InstalledFor?.Name ?? "",
                    InstalledForEmail = InstalledFor?.Email ?? "",
                });

                // Not awaited on purpose. It stops when the socket closes or the token is
                // cancelled.
                _ = PingLoop(ws, ct);
                await ws.RunAsync(ct);
            }
            catch { }
            lock (_lock) _ws = null;
            _watcher?.Set(false);   // no watching while disconnected
            Notify(false);
            // The slowest applicable pace wins: 15 min after a not-admitted error, 30 s after a
            // refusal, otherwise 3 s. Cancellation ends the loop.
            try { await Task.Delay(_notAdmitted ? NotAdmittedRetryMs : _refusedWhy != null ? RefusedRetryMs : RetryMs, ct); } catch { break; }
        }
    }

    private void Notify(bool connected) { try { OnConnectedChanged?.Invoke(connected); } catch { } }

    private async Task PingLoop(WsConnection ws, CancellationToken ct)
    {
        try
        {
            while (ws.IsOpen && !ct.IsCancellationRequested)
            {
                ws.Send(new PingMsg());
                await Task.Delay(15000, ct);
            }
        }
        catch { }
    }

    private MachineWatcher? _watcher;
    private const int RetryMs = 3000;
    private const int RefusedRetryMs = 30000;     // the server said no — retry slower
    private const int NotAdmittedRetryMs = 900000; // every 15 min
    private bool _notAdmitted;                      // the stand-down: the next wait is the long one, not a retry gap

    private void HandleMessage(Msg m)
    {
        switch (m)
        {
            case StartSessionMsg so: OnStartSession?.Invoke(so); break;
            case SessionEndedMsg se: OnSessionEnded?.Invoke(se); break;
            case CallUpdateMsg cu: OnCallUpdate?.Invoke(cu); break;
            case ChatMsg ch: OnChat?.Invoke(ch); break;
            case AudioStatusMsg au: OnAudioStatus?.Invoke(au); break;
            case FileActivityMsg fa: OnFileActivity?.Invoke(fa); break;
            case RecordingStateMsg rc: OnRecordingState?.Invoke(rc); break;
            case OutsiderJoinedMsg oj: OnOutsiderJoined?.Invoke(oj); break;
            case VoiceStateMsg vs: OnVoiceState?.Invoke(vs); break;
            case SessionStateMsg ss: OnSessionState?.Invoke(ss); break;
            case UnattendedStateMsg us: OnUnattendedState?.Invoke(us); break;
            case OutsiderStateMsg os: OnOutsiderState?.Invoke(os); break;
            case OutsiderCodeMsg oc: OnOutsiderCode?.Invoke(oc); break;
            case SysActionMsg sa: OnSysAction?.Invoke(sa); break;
            case HealthCheckWantedMsg hc: OnHealthCheckWanted?.Invoke(hc); break;
            case WatchRunMsg wr: OnWatchRun?.Invoke(wr.On); break;
            case WakeSendMsg ws: OnWakeSend?.Invoke(ws); break;
            case BrandingMsg br: OnBranding?.Invoke(br); break;
            case UpdateOfferMsg uo: OnUpdateOffer?.Invoke(uo.Release); break;
            case ErrorMsg er:
                // Set per message; a successful reconnect clears both flags again.
                _refusedWhy = er.Message;                 // retry slower while the server says no
                _notAdmitted = er.NotAdmitted;
                // Removal is raised BEFORE the general error path.
                if (er.Uninstall) { try { OnRemoved?.Invoke(er.Message); } catch { } }
                try { OnServerError?.Invoke(er.Message); } catch { }
                break;
        }
    }

    public void RequestCall(string contact, string subject, string details = "", byte[]? screenshot = null, string email = "")
        => SendIfOpen(new RequestCallMsg { ContactName = contact, ContactEmail = email, Issue = subject, Details = details, Screenshot = screenshot });

    public void CancelCall() => SendIfOpen(new CancelCallMsg());

    public void SendChat(string from, string text)
        => SendIfOpen(new ChatMsg { From = from, Text = text, FromTech = false });

    public void Send(Msg m) => SendIfOpen(m);

    /// <summary>
    /// Tell the server this client is going away, then close the link. Returns false if no
    /// link is up — the caller decides what happens next.
    /// </summary>
    public async Task<bool> SayClosingAsync()
    {
        WsConnection? ws;
        lock (_lock) ws = _ws;
        if (ws is null || !ws.IsOpen) return false;
        ws.Send(new ClientClosingMsg());
        // Awaited outside the lock, so sends from other threads are not blocked during the close.
        await ws.CloseAsync("closed by the user");
        return true;
    }

    private void SendIfOpen(Msg m)
    {
        // Sending under the lock keeps the socket from being replaced or cleared partway through a
        // send. With no link the message is dropped silently.
        lock (_lock)
        {
            var ws = _ws;
            if (ws is null) return;
            ws.Send(m);
        }
    }
}
