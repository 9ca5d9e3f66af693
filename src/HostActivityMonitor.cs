/*
 * Tracks a host's session activity, such as sharing, resuming or may-have-ended, from two sources
 * that share one lock: typed support events passed to ApplyEvent, and matched rows of the server's
 * debug log until the first such event arrives. Both sources update the same state under _gate:
 * pending and authorized connection ids, whether an approval window was seen, registration, and a
 * resume deadline in Unix milliseconds. Activity changes go through TransitionLocked, so listeners
 * hear only real changes, and ActivityChanged is raised after the lock is released. Each applied
 * event and each activity read also checks the resume deadline, so an expired window is noticed on
 * the next call rather than by a timer.
 */
using System.Text.RegularExpressions;

namespace BraviNia.Shared;

internal sealed partial class HostActivityMonitor
{
    /// <summary>
    /// Added to a resume deadline before it counts as lapsed: a deadline of 10,000 ms ends the
    /// session only once the clock reaches 15,000 ms.
    /// </summary>
    internal static readonly TimeSpan ResumeExpiryGrace = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by ClampDeadlineLocked when a close gives no deadline; MaxResumeWindow caps any given
    /// deadline relative to the current time.
    /// </summary>
    internal static readonly TimeSpan DefaultResumeWindow = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan MaxResumeWindow = TimeSpan.FromSeconds(120);
    private const int MaxBytesPerRead = 64 * 1024;
    /// <summary>
    /// ReadBoundary reads at most this many trailing bytes.
    /// </summary>
    private const int BoundarySize = 64;
    /// <summary>
    /// Anchored with \A to the start of a row: a bracketed timestamp with an optional 1 to 9 digit
    /// fraction and a UTC offset; Source and Connection are fragments joined into the row patterns
    /// below.
    /// </summary>
    private const string Header = @"\A\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,9})? [+-]\d{2}:\d{2}\] ";
    private const string Source = @" \[src[\\/]server[\\/]";
    private const string Connection = @"connection\.rs:\d+\] ";

    private readonly string _logFile;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Only the first 192 characters of the current row are kept, and the patterns are matched
    /// against this prefix alone.
    /// </summary>
    private readonly char[] _prefix = new char[192];
    /// <summary>
    /// Ordinal sets of connection ids; authorizing an id moves it from the pending set to the
    /// authorized set.
    /// </summary>
    private readonly HashSet<string> _pendingConnIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _authorizedConnIds = new(StringComparer.Ordinal);
    private int _prefixLength;
    private bool _skipRow;
    private bool _needBaseline = true;
    private DateTime? _createdAt;
    private long _offset;
    private int _boundary;
    private HostActivity _activity;
    /// <summary>
    /// Lets later close and reject handling treat the session as occupied even when no pending id
    /// remains.
    /// </summary>
    private bool _approvalWindowSeen;
    private bool _registered;
    // Set once snapshot/server events drive this monitor instead of the log.
    private bool _eventDriven;
    private bool _serverPipeDisconnected;
    private bool _loginRefused;
    /// <summary>
    /// Unix milliseconds; null while no resume window is open.
    /// </summary>
    private long? _resumeDeadlineMs;

    /// <summary>
    /// A DEBUG row from connection.rs whose whole message is "Start cm", with an optional carriage
    /// return before the end.
    /// </summary>
    [GeneratedRegex(Header + "DEBUG" + Source + Connection + @"Start cm\r?\z")]
    private static partial Regex ApprovalWindowRow();

    /// <summary>
    /// An INFO row that is either the peer's supported encodings from connection.rs or a new video
    /// service from video_service.rs; either one means sharing.
    /// </summary>
    [GeneratedRegex(Header + "INFO" + Source + "(?:" + Connection + @"peer info supported_encoding:|video_service\.rs:\d+\] new video service:)")]
    private static partial Regex SharingRow();

    /// <summary>
    /// An INFO, WARN or ERROR row from connection.rs with a numbered connection that closed or
    /// whose loop exited.
    /// </summary>
    [GeneratedRegex(Header + "(?:INFO|WARN|ERROR)" + Source + Connection + @"#\d+ (?:Connection closed:|connection loop exited\b)")]
    private static partial Regex ClosedRow();

    /// <summary>
    /// A DEBUG latency row from rendezvous_mediator.rs, taken as evidence that the server is
    /// registered.
    /// </summary>
    [GeneratedRegex(Header + @"DEBUG \[src[\\/]rendezvous_mediator\.rs:\d+\] Latency of \S+: \d")]
    private static partial Regex RegisteredRow();

    /// <summary>
    /// Raised outside _gate with the new activity, and only when it differs from the previous one.
    /// </summary>
    internal event Action<HostActivity>? ActivityChanged;

    internal HostActivityMonitor(string logFile, TimeProvider? time = null)
    {
        _logFile = logFile;
        _time = time ?? TimeProvider.System;
        // Reads the log once so the initial state reflects rows already written; no listener can
        // be attached yet, so a change found here is not reported.
        ReadActivity();
    }

    internal long? ResumeDeadlineMs { get { lock (_gate) return _resumeDeadlineMs; } }

    internal bool LoginRefused { get { lock (_gate) return _loginRefused; } }
    // True once snapshot/typed events drive this monitor; log parsing then
    // stops updating activity.
    internal bool IsEventDriven { get { lock (_gate) return _eventDriven; } }
    /// <summary>
    /// OnServerPipeDisconnected ignores the call outside event mode, and any later server event
    /// except Hello clears the flag again.
    /// </summary>
    internal bool IsServerPipeDisconnected { get { lock (_gate) return _eventDriven && _serverPipeDisconnected; } }

    internal void ApplyEvent(SupportEvent supportEvent)
    {
        ArgumentNullException.ThrowIfNull(supportEvent);
        HostActivity? changed = null;
        lock (_gate)
        {
            switch (supportEvent)
            {
                // Only a hello from the "server" role switches modes; other roles fall through to
                // the expiry check after the switch.
                case HelloEvent { Role: "server" }:
                    _eventDriven = true;
                    break;
                // A snapshot replaces both id sets wholesale, so occupancy is captured before
                // clearing; empty ids are skipped, and an id listed as both pending and authorized
                // ends up authorized.
                case SnapshotEvent snapshot:
                {
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    _registered = snapshot.Registered;
                    bool previouslyOccupied = _authorizedConnIds.Count > 0 ||
                        _pendingConnIds.Count > 0 || _approvalWindowSeen ||
                        _activity == HostActivity.Sharing;
                    _pendingConnIds.Clear();
                    _authorizedConnIds.Clear();
                    foreach (SnapshotConnection connection in snapshot.Pending)
                    {
                        if (connection.ConnId.Length > 0)
                        {
                            _pendingConnIds.Add(connection.ConnId);
                        }
                    }
                    foreach (SnapshotConnection connection in snapshot.Authorized)
                    {
                        if (connection.ConnId.Length > 0)
                        {
                            _pendingConnIds.Remove(connection.ConnId);
                            _authorizedConnIds.Add(connection.ConnId);
                        }
                    }
                    if (_pendingConnIds.Count > 0)
                    {
                        _approvalWindowSeen = true;
                    }
                    // Cases are ranked: authorized peers mean Sharing, then a resumable hold means
                    // Resuming, then pending approvals alone end an earlier Sharing or Resuming,
                    // then an empty snapshot ends an occupied session.
                    if (_authorizedConnIds.Count > 0)
                    {
                        _resumeDeadlineMs = null;
                        changed = TransitionLocked(HostActivity.Sharing);
                    }
                    else if (snapshot.ResumableUntilMs is { } resumableUntil)
                    {
                        // A resumable hold: authenticated connections are gone
                        // but the window lands on Resuming, not MayHaveEnded.
                        _resumeDeadlineMs = ClampDeadlineLocked(resumableUntil);
                        changed = TransitionLocked(HostActivity.Resuming);
                    }
                    else if (_pendingConnIds.Count > 0)
                    {
                        // Only approvals are pending: no resume deadline, and
                        // an earlier sharing or resuming state has ended.
                        _resumeDeadlineMs = null;
                        if (_activity is HostActivity.Sharing or HostActivity.Resuming)
                        {
                            changed = TransitionLocked(HostActivity.MayHaveEnded);
                        }
                    }
                    else if (previouslyOccupied || _resumeDeadlineMs is not null ||
                             _activity == HostActivity.Resuming)
                    {
                        // Server present with nothing left to show.
                        _resumeDeadlineMs = null;
                        changed = TransitionLocked(HostActivity.MayHaveEnded);
                    }
                    break;
                }
                case RegisteredEvent:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    _registered = true;
                    break;
                // A pending login clears an earlier refusal but changes no activity.
                case LoginPendingEvent pending:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    _approvalWindowSeen = true;
                    _loginRefused = false;
                    if (pending.ConnId.Length > 0)
                    {
                        _pendingConnIds.Add(pending.ConnId);
                    }
                    break;
                // Authorization always means Sharing, even with an empty id, and cancels any open
                // resume window.
                case AuthorizedEvent authorized:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    if (authorized.ConnId.Length > 0)
                    {
                        _pendingConnIds.Remove(authorized.ConnId);
                        _authorizedConnIds.Add(authorized.ConnId);
                    }
                    _resumeDeadlineMs = null;
                    _loginRefused = false;
                    changed = TransitionLocked(HostActivity.Sharing);
                    break;
                case RejectedEvent rejected:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    bool pendingRemoved = rejected.ConnId.Length > 0 &&
                        _pendingConnIds.Remove(rejected.ConnId);
                    // A proof refusal is flagged only when this side is idle, with no pending or
                    // authorized ids.
                    if (rejected.IsProofRejection && _activity == HostActivity.Unconfirmed &&
                        _authorizedConnIds.Count == 0 && _pendingConnIds.Count == 0)
                    {
                        // Proof refusal with no live session state on this side.
                        _loginRefused = true;
                    }
                    // Ends the session when not resuming, no connection remains, the reason is not
                    // "guard", and this rejection removed a pending id, an approval window was
                    // seen, or the reason is "customer"; for example, Sharing with no ids left and
                    // reason "customer" becomes MayHaveEnded.
                    if (_activity != HostActivity.Resuming && _authorizedConnIds.Count == 0 && _pendingConnIds.Count == 0 &&
                        !string.Equals(rejected.Reason, "guard", StringComparison.Ordinal) &&
                        (pendingRemoved || _approvalWindowSeen ||
                         string.Equals(rejected.Reason, "customer", StringComparison.Ordinal)))
                    {
                        changed = TransitionLocked(HostActivity.MayHaveEnded);
                    }
                    break;
                case ClosedEvent closed:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    // A resumable close lands on Resuming rather than MayHaveEnded.
                    if (closed.Resumable)
                    {
                        if (closed.ConnId.Length > 0)
                        {
                            _authorizedConnIds.Remove(closed.ConnId);
                            _pendingConnIds.Remove(closed.ConnId);
                        }
                        _resumeDeadlineMs = ClampDeadlineLocked(closed.ResumeUntilMs);
                        if (_authorizedConnIds.Count == 0)
                        {
                            changed = TransitionLocked(HostActivity.Resuming);
                        }
                    }
                    else if (string.Equals(closed.Reason, "superseded", StringComparison.Ordinal))
                    {
                        // A re-login displaced this peer connection: keep or
                        // open a resume deadline for the replacement.
                        if (closed.ConnId.Length > 0)
                        {
                            _authorizedConnIds.Remove(closed.ConnId);
                            _pendingConnIds.Remove(closed.ConnId);
                        }
                        // No transition here; the default deadline opened for the replacement lets
                        // the expiry check end the session if nobody returns in time.
                        if (_authorizedConnIds.Count == 0 && _resumeDeadlineMs is null)
                        {
                            _resumeDeadlineMs = ClampDeadlineLocked(null);
                        }
                    }
                    else if (_activity == HostActivity.Resuming)
                    {
                        // A prior connection's close must not truncate the
                        // resume window the last close opened.
                        if (closed.ConnId.Length > 0)
                        {
                            _authorizedConnIds.Remove(closed.ConnId);
                            _pendingConnIds.Remove(closed.ConnId);
                        }
                    }
                    else if (closed.ConnId.Length > 0)
                    {
                        // With authorized {A} and pending {B}, closing B changes nothing while A
                        // remains; closing A then moves to MayHaveEnded.
                        bool wasAuthorized = _authorizedConnIds.Remove(closed.ConnId);
                        bool wasPending = _pendingConnIds.Remove(closed.ConnId);
                        // Only the last authenticated connection ends the
                        // session; an unauthorized connection closing must not
                        // falsely clear sharing, and any other pending approval
                        // keeps the window open.
                        if (_authorizedConnIds.Count == 0 &&
                            (wasAuthorized || _activity == HostActivity.Sharing ||
                             (wasPending && _pendingConnIds.Count == 0)))
                        {
                            changed = TransitionLocked(HostActivity.MayHaveEnded);
                        }
                    }
                    else
                    {
                        // A close without a connId cannot be keyed to a single
                        // peer, so it ends the whole session.
                        bool sessionOccupied = _authorizedConnIds.Count > 0 ||
                            _pendingConnIds.Count > 0 || _approvalWindowSeen ||
                            _activity == HostActivity.Sharing;
                        _authorizedConnIds.Clear();
                        _pendingConnIds.Clear();
                        if (!sessionOccupied)
                        {
                            break;
                        }
                        changed = TransitionLocked(HostActivity.MayHaveEnded);
                    }
                    break;
                case ResumeExpiredEvent:
                    _eventDriven = true;
                    _serverPipeDisconnected = false;
                    // A resume-window timeout ends the session unless an
                    // authenticated peer is still connected.
                    _resumeDeadlineMs = null;
                    if (_authorizedConnIds.Count == 0 && (_activity == HostActivity.Sharing || _activity == HostActivity.Resuming))
                    {
                        changed = TransitionLocked(HostActivity.MayHaveEnded);
                    }
                    break;
            }
            // Runs after every event, including ignored kinds, unless the event already produced a
            // change.
            changed ??= CheckResumeExpiryLocked();
        }

        if (changed is not null)
        {
            ActivityChanged?.Invoke(changed.Value);
        }
    }

    /// <summary>
    /// Outside event mode there is no server pipe to track, so the call is ignored.
    /// </summary>
    internal void OnServerPipeDisconnected()
    {
        lock (_gate)
        {
            if (!_eventDriven)
            {
                return;
            }
            _serverPipeDisconnected = true;
        }
    }

    internal HostActivity ReadActivity()
    {
        return ReadActivityWithPipeState().Activity;
    }

    internal (HostActivity Activity, bool ServerPipeDisconnected) ReadActivityWithPipeState()
    {
        HostActivity? changed = null;
        (HostActivity, bool) state;
        lock (_gate)
        {
            // The log is read only until events take over; a change is detected by comparing
            // activity before and after.
            if (!_eventDriven)
            {
                var before = _activity;
                ReadLogLocked();
                if (_activity != before)
                {
                    changed = _activity;
                }
            }
            // Lets a Resuming host time out on plain polling when no further events arrive.
            changed ??= CheckResumeExpiryLocked();
            state = (_activity, _eventDriven && _serverPipeDisconnected);
        }

        if (changed is not null)
        {
            ActivityChanged?.Invoke(changed.Value);
        }
        return state;
    }

    /// <summary>
    /// Unlike ReadActivityWithPipeState, this runs no resume expiry check.
    /// </summary>
    internal bool ReadRegistered()
    {
        HostActivity? changed = null;
        bool registered;
        lock (_gate)
        {
            if (!_eventDriven)
            {
                var before = _activity;
                ReadLogLocked();
                if (_activity != before)
                {
                    changed = _activity;
                }
            }
            registered = _registered;
        }
        if (changed is not null)
        {
            ActivityChanged?.Invoke(changed.Value);
        }
        return registered;
    }

    // Caller holds _gate.
    private HostActivity? CheckResumeExpiryLocked()
    {
        if (_resumeDeadlineMs is not { } deadline)
        {
            return null;
        }
        // An authenticated peer is back, so the open window is dropped without a transition.
        if (_authorizedConnIds.Count > 0)
        {
            _resumeDeadlineMs = null;
            return null;
        }
        // With deadline 10,000 ms and a 5 s grace, a clock at 14,999 ms keeps the window open and
        // 15,000 ms ends it.
        if (_time.GetUtcNow().ToUnixTimeMilliseconds() < deadline + (long)ResumeExpiryGrace.TotalMilliseconds)
        {
            return null;
        }
        _resumeDeadlineMs = null;
        return TransitionLocked(HostActivity.MayHaveEnded);
    }

    private long ClampDeadlineLocked(long? deadlineMs)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // Defaults a missing deadline and clamps a far-future deadline to
        // the 120s resume-window ceiling.
        var ceiling = now + (long)MaxResumeWindow.TotalMilliseconds;
        // With the clock at 1,000,000 ms, a deadline of 1,500,000 becomes 1,120,000, a missing
        // deadline becomes 1,060,000, and a deadline already past is kept as given.
        return deadlineMs is { } value ? Math.Min(value, ceiling) : now + (long)DefaultResumeWindow.TotalMilliseconds;
    }

    private HostActivity? TransitionLocked(HostActivity next)
    {
        // Returning null for a repeat of the current state is what keeps listeners from hearing
        // duplicate notifications.
        if (_activity == next)
        {
            return null;
        }
        _activity = next;
        return next;
    }

    /// <summary>
    /// Reads what the engine appended to its log since the last call, at most MaxBytesPerRead a
    /// call. A log that was replaced (another creation time) or truncated (shorter than what was
    /// read, or other bytes before the offset) is read again from its start, with the state it gave
    /// cleared. A missing or unreadable file leaves the state alone. Caller holds _gate.
    /// </summary>
    private void ReadLogLocked()
    {
        try
        {
            if (!File.Exists(_logFile))
            {
                return;
            }
            using var file = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var createdAt = File.GetCreationTimeUtc(_logFile);
            var length = file.Length;
            Span<byte> tail = stackalloc byte[BoundarySize];
            if (!_needBaseline && (createdAt != _createdAt || length < _offset ||
                BoundaryHash(ReadBoundary(file, _offset, tail)) != _boundary))
            {
                _needBaseline = true;
                _activity = HostActivity.Unconfirmed;
                _approvalWindowSeen = false;
                _registered = false;
            }
            if (_needBaseline)
            {
                _needBaseline = false;
                _createdAt = createdAt;
                _offset = 0;
                _prefixLength = 0;
                _skipRow = false;
            }
            if (length > _offset)
            {
                var buffer = new byte[(int)Math.Min(MaxBytesPerRead, length - _offset)];
                file.Position = _offset;
                file.ReadExactly(buffer);
                Consume(buffer);
                _offset += buffer.Length;
            }
            _boundary = BoundaryHash(ReadBoundary(file, _offset, tail));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static ReadOnlySpan<byte> ReadBoundary(FileStream file, long end, Span<byte> buffer)
    {
        // Reads the last min(64, end) bytes before end, so a 10-byte file yields all ten; the
        // stream is left positioned at end.
        var boundary = buffer[..(int)Math.Min(BoundarySize, end)];
        file.Position = end - boundary.Length;
        file.ReadExactly(boundary);
        return boundary;
    }

    private static int BoundaryHash(ReadOnlySpan<byte> tail)
    {
        // HashCode is seeded per process, so these hashes are comparable only within one run.
        var hash = new HashCode();
        hash.AddBytes(tail);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Bytes gather into _prefix until a newline, then the completed row is tested against the
    /// patterns in order and the first match wins; a row split across calls carries over through
    /// _prefix and _prefixLength.
    /// </summary>
    private void Consume(ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            if (value == '\n')
            {
                var prefix = _prefix.AsSpan(0, _prefixLength);
                if (RegisteredRow().IsMatch(prefix))
                {
                    _registered = true;
                }
                else if (ApprovalWindowRow().IsMatch(prefix))
                {
                    _approvalWindowSeen = true;
                }
                else if (SharingRow().IsMatch(prefix))
                {
                    _activity = HostActivity.Sharing;
                }
                else if ((_approvalWindowSeen || _activity == HostActivity.Sharing) && ClosedRow().IsMatch(prefix))
                {
                    _activity = HostActivity.MayHaveEnded;
                }
                prefix.Clear();
                _prefixLength = 0;
                // Clearing the prefix and the skip flag at each newline starts the next row fresh.
                _skipRow = false;
            }
            else if (!_skipRow && _prefixLength < _prefix.Length)
            {
                _prefix[_prefixLength++] = (char)value;
            }
        }
    }
}
