/*
 * Records here hand Seq and TimestampMs, both defaulting to 0, to the SupportEvent base, so
 * callers may leave them out; the two EventArgs classes wrap either an event or a bare disconnect
 * together with the client's role and process id.
 */
namespace BraviNia.Shared;

public sealed record FileReceivedEvent(string ConnId, string Name, string Dir, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

public sealed record FileFailedEvent(string ConnId, string Name, string Error, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

public sealed record ViewerSessionStartEvent(string PeerId, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

public sealed record ViewerWaitingApprovalEvent(string PeerId, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

public sealed record ViewerConnectedEvent(string PeerId, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// Reason is the only field this record adds beyond PeerId; the other three viewer records carry
/// just PeerId.
/// </summary>
public sealed record ViewerEndedEvent(string PeerId, string Reason, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

public sealed class SupportEventArgs(SupportEvent supportEvent, string role, int clientPid) : EventArgs
{
    public SupportEvent Event { get; } = supportEvent;

    public string Role { get; } = role;

    public int ClientPid { get; } = clientPid;
}

/// <summary>
/// Unlike SupportEventArgs, this carries no SupportEvent, only which client disconnected.
/// </summary>
public sealed class SupportClientDisconnectedEventArgs(string role, int clientPid) : EventArgs
{
    public string Role { get; } = role;

    public int ClientPid { get; } = clientPid;
}

/// <summary>
/// The first line a client sends: its role and process id.
/// </summary>
public sealed record HelloEvent(string Role, int Pid, long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// The whole state at once: whether the host is registered, and its pending and authorized connections.
/// </summary>
public sealed record SnapshotEvent(
    bool Registered,
    IReadOnlyList<SnapshotConnection> Pending,
    IReadOnlyList<SnapshotConnection> Authorized,
    long Seq = 0,
    long TimestampMs = 0,
    long? ResumableUntilMs = null) : SupportEvent(Seq, TimestampMs);

public sealed record SnapshotConnection(string ConnId, string Kind);

/// <summary>
/// The host has registered with the server.
/// </summary>
public sealed record RegisteredEvent(long Seq = 0, long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);
