using System;
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LoginPendingEvent), "login-pending")]
[JsonDerivedType(typeof(AuthorizedEvent), "authorized")]
[JsonDerivedType(typeof(RejectedEvent), "rejected")]
[JsonDerivedType(typeof(ClosedEvent), "closed")]
[JsonDerivedType(typeof(ResumeExpiredEvent), "resume-expired")]
[JsonDerivedType(typeof(FileStartedEvent), "file-started")]
[JsonDerivedType(typeof(HelloEvent), "hello")]
[JsonDerivedType(typeof(SnapshotEvent), "snapshot")]
[JsonDerivedType(typeof(RegisteredEvent), "registered")]
public abstract record SupportEvent(long Seq, long TimestampMs);

/// <summary>
/// A connection is parked in pending. Carries every field the web prompt
/// displays — peer name/kind are wire-level claims
/// the web labels "(claimed)".
/// </summary>
public sealed record LoginPendingEvent(
    string ConnId,
    string PeerId,
    string PeerName,
    string Kind,
    long Seq = 0,
    long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// Authorized. Via is "proof", "approve", or "unattended" and drives the web's
/// indicator and announcement wording.
/// </summary>
public sealed record AuthorizedEvent(
    string ConnId,
    string Kind,
    string Via,
    long Seq = 0,
    long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// Pending connection ended without authorization, on either side.
/// </summary>
public sealed record RejectedEvent(
    string ConnId,
    string Reason,
    long Seq = 0,
    long TimestampMs = 0)
    : SupportEvent(Seq, TimestampMs)
{
    /// <summary>The connecting party presented no proof.</summary>
    public const string DetailNoProof = "no_proof";

    /// <summary>The proof the connecting party presented failed authentication outright.</summary>
    public const string DetailBadProof = "bad_proof";

    /// <summary>
    /// Why a "guard"-reason rejection happened — empty when the reason alone is
    /// enough (an operator outcome) or for non-"guard" reasons. Drives whether
    /// the web's re-entry form appears (ConnectionCode.md "Re-entering a lost
    /// Code"): only <see cref="DetailNoProof"/>/<see cref="DetailBadProof"/> offer
    /// the form, after which the browser's next connect carries the code.
    /// </summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// True for a "guard" rejection whose detail is a missing or failed proof,
    /// i.e. a credential failure rather than an operator outcome.
    /// </summary>
    public bool IsProofRejection =>
        string.Equals(Reason, "guard", StringComparison.Ordinal)
        && (string.Equals(Detail, DetailNoProof, StringComparison.Ordinal)
            || string.Equals(Detail, DetailBadProof, StringComparison.Ordinal));
}

/// <summary>
/// Drop signal. Gating remains fail-closed, but Resumable tells the web RS can
/// still honour a readable proof form inside the host's recovery window; this is
/// strictly guidance and never an authorization.
/// </summary>
public sealed record ClosedEvent(
    string ConnId,
    string Reason,
    long Seq = 0,
    long TimestampMs = 0,
    bool Resumable = false,
    long? ResumeUntilMs = null) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// The host's resume/password timer expired before its local reconnect decision.
/// This is the web RS projection of the host's resume expiry: a closed resumable event
/// is guidance, while this event means the host has started the safe teardown
/// path. Action buttons remain host-gated; the browser does not receive a final
/// authorization state or host authority from this event.
/// </summary>
public sealed record ResumeExpiredEvent(
    string Reason,
    long Seq = 0,
    long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);

/// <summary>
/// The agent CLI's <c>sendfile</c> accepted a decoded small-file action
/// (SendDirScreenCapture.md "File send"). Recorded and forwarded only to the web
/// UI's host-visible received-file indicator; it never gates anything on the RS
/// and is inert on the host.
/// </summary>
public sealed record FileStartedEvent(
    string ConnId,
    string Name,
    long TotalSize,
    long Seq = 0,
    long TimestampMs = 0) : SupportEvent(Seq, TimestampMs);
