/*
 * Turns a stream of UTF-8 bytes into typed support events. Feed keeps a partial line in a
 * per-instance buffer until a newline arrives, then hands each complete line to ParseLine.
 * ParseLine reads the line as a JSON object and maps its type field to an event record. Because
 * the partial line survives between Feed calls, a chunk may split a line at any byte, so one
 * instance should consume one stream in order. Overlong, blank and rejected lines produce no event
 * and do not disturb later lines, and the private helpers substitute defaults for missing or
 * mistyped properties.
 */
using System.Text.Json;

namespace BraviNia.Shared;

public sealed class SupportEventLineParser
{
    /// <summary>
    /// A line may hold up to this many bytes before its newline, a trailing carriage return
    /// included; ParseLine applies the same cap to lines passed to it directly.
    /// </summary>
    public const int MaxLineBytes = 4096;

    /// <summary>
    /// Holds the current unfinished line across Feed calls, so a line split between chunks is
    /// joined before parsing.
    /// </summary>
    private readonly byte[] _buffer = new byte[MaxLineBytes];
    private int _length;
    /// <summary>
    /// Set once a line outgrows the buffer; every byte up to the next newline is then ignored, and
    /// that line yields no event.
    /// </summary>
    private bool _overflow;

    /// <summary>
    /// Collects events into a new list; a chunk with no complete line returns an empty list.
    /// </summary>
    public List<SupportEvent> Feed(ReadOnlySpan<byte> chunk)
    {
        var events = new List<SupportEvent>();
        Feed(chunk, events);
        return events;
    }

    /// <summary>
    /// Appends events to output in line order and leaves any bytes after the last newline buffered
    /// for the next call. Splitting on raw 0x0A bytes works for UTF-8 because that byte never
    /// occurs inside a multi-byte character.
    /// </summary>
    public void Feed(ReadOnlySpan<byte> chunk, ICollection<SupportEvent> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        foreach (var b in chunk)
        {
            if (b == '\n')
            {
                // Empty lines and the newline that ends an overlong line are skipped here; in both
                // cases the state is reset below.
                if (!_overflow && _length > 0)
                {
                    var lineLen = _length;

                    // Drops one trailing carriage return so CRLF input parses like LF input; a
                    // line holding only \r becomes empty and is skipped.
                    if (lineLen > 0 && _buffer[lineLen - 1] == '\r')
                    {
                        lineLen--;
                    }

                    if (lineLen > 0)
                    {
                        var evt = ParseLine(_buffer.AsMemory(0, lineLen));
                        if (evt is not null)
                        {
                            output.Add(evt);
                        }
                    }
                }

                _length = 0;
                _overflow = false;
                continue;
            }

            if (_overflow)
            {
                continue;
            }

            // Reached only by a non-newline byte when the buffer is already full. A line of
            // exactly 4096 bytes still parses, but a 5000-byte line trips this on its 4097th byte
            // and is discarded.
            if (_length >= MaxLineBytes)
            {
                _overflow = true;
                _length = 0;
                continue;
            }

            _buffer[_length++] = b;
        }
    }

    /// <summary>
    /// Returns null instead of throwing in these cases: malformed JSON, a non-object root, a
    /// version other than integer 1, a missing or empty type, an unknown type, or a hello without a
    /// role. seq and ts default to 0.
    /// </summary>
    public static SupportEvent? ParseLine(ReadOnlyMemory<byte> utf8Line)
    {
        if (utf8Line.IsEmpty || utf8Line.Length > MaxLineBytes)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(utf8Line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!TryGetInt32(root, "v", out var v) || v != 1)
            {
                return null;
            }

            if (!TryGetRequiredString(root, "type", out var type))
            {
                return null;
            }

            var seq = GetOptionalInt64(root, "seq");
            var ts = GetOptionalInt64(root, "ts");

            // Apart from hello's role, optional fields fall back to empty strings, 0 or false, so
            // a known type with missing fields still produces an event.
            return type switch
            {
                "hello" => ParseHello(root, seq, ts),
                "snapshot" => ParseSnapshot(root, seq, ts),
                "registered" => new RegisteredEvent(seq, ts),
                "login_pending" => new LoginPendingEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalId(root, "peer_id"),
                    GetOptionalString(root, "peer_name"),
                    GetOptionalString(root, "kind"),
                    seq,
                    ts),
                "authorized" => new AuthorizedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "kind"),
                    GetOptionalString(root, "via"),
                    seq,
                    ts),
                "rejected" => new RejectedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "reason"),
                    seq,
                    ts) { Detail = GetOptionalString(root, "detail") },
                "closed" => new ClosedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "reason"),
                    seq,
                    ts,
                    GetOptionalBool(root, "resumable"),
                    GetOptionalNullableInt64(root, "resume_until")),
                "resume_expired" => new ResumeExpiredEvent(
                    GetOptionalString(root, "reason"),
                    seq,
                    ts),
                "file_started" => new FileStartedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "name"),
                    GetOptionalInt64(root, "total_size"),
                    seq,
                    ts),
                "file_received" => new FileReceivedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "name"),
                    GetOptionalString(root, "dir"),
                    seq,
                    ts),
                "file_failed" => new FileFailedEvent(
                    GetOptionalId(root, "conn_id"),
                    GetOptionalString(root, "name"),
                    GetOptionalString(root, "error"),
                    seq,
                    ts),
                "session_start" => new ViewerSessionStartEvent(
                    GetOptionalId(root, "peer_id"),
                    seq,
                    ts),
                "waiting_approval" => new ViewerWaitingApprovalEvent(
                    GetOptionalId(root, "peer_id"),
                    seq,
                    ts),
                "connected" => new ViewerConnectedEvent(
                    GetOptionalId(root, "peer_id"),
                    seq,
                    ts),
                "ended" => new ViewerEndedEvent(
                    GetOptionalId(root, "peer_id"),
                    GetOptionalString(root, "reason"),
                    seq,
                    ts),
                _ => null,
            };
        }
        // GetString throws InvalidOperationException for a string that is not valid UTF-16, such
        // as an escaped lone surrogate.
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static HelloEvent? ParseHello(JsonElement root, long seq, long ts)
    {
        if (!TryGetRequiredString(root, "role", out var role))
        {
            return null;
        }

        // pid becomes 0 when it is missing, non-numeric or outside the int range.
        var pid = TryGetInt32(root, "pid", out var p) ? p : 0;
        return new HelloEvent(role, pid, seq, ts);
    }

    private static SnapshotEvent? ParseSnapshot(JsonElement root, long seq, long ts)
    {
        // Only the JSON literal true counts; a string "true" or the number 1 leaves registered
        // false.
        var registered = root.TryGetProperty("registered", out var reg)
                         && reg.ValueKind == JsonValueKind.True;
        var pending = GetOptionalConnections(root, "pending");
        var authorized = GetOptionalConnections(root, "authorized");
        var resumableUntil = GetOptionalNullableInt64(root, "resumable_until");

        return new SnapshotEvent(registered, pending, authorized, seq, ts, resumableUntil);
    }

    /// <summary>
    /// A missing or non-array property yields an empty list. Entries that are not objects, or whose
    /// conn_id is empty, are skipped, so [{"conn_id":5},3,{"kind":"x"}] gives one connection with
    /// id "5".
    /// </summary>
    private static IReadOnlyList<SnapshotConnection> GetOptionalConnections(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<SnapshotConnection>();
        }

        var result = new List<SnapshotConnection>();
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var connId = GetOptionalId(item, "conn_id");
            if (connId.Length == 0)
            {
                continue;
            }

            var kind = GetOptionalString(item, "kind");
            result.Add(new SnapshotConnection(connId, kind));
        }

        return result;
    }

    /// <summary>
    /// An empty string is treated like a missing property, so "type":"" rejects the line.
    /// </summary>
    private static bool TryGetRequiredString(JsonElement root, string name, out string value)
    {
        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            if (!string.IsNullOrEmpty(s))
            {
                value = s;
                return true;
            }
        }

        value = "";
        return false;
    }

    private static string GetOptionalString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return el.GetString() ?? "";
    }

    /// <summary>
    /// Ids may arrive as strings or numbers. A number keeps its exact source text, so 42 becomes
    /// "42" and 1e3 stays "1e3". Other kinds, such as null, give "".
    /// </summary>
    private static string GetOptionalId(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el))
        {
            return "";
        }

        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.GetRawText(),
            _ => "",
        };
    }

    private static bool TryGetInt32(JsonElement root, string name, out int value)
    {
        if (root.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool GetOptionalBool(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Null, unlike 0, tells callers the value was absent, non-numeric or beyond the long range, so
    /// they can separate a missing value from a zero one.
    /// </summary>
    private static long? GetOptionalNullableInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return el.TryGetInt64(out var v) ? v : null;
    }

    /// <summary>
    /// Collapses absent, non-numeric and out-of-range values to 0, so a seq of 1.5 or 1e30 reads as
    /// 0.
    /// </summary>
    private static long GetOptionalInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        return el.TryGetInt64(out var v) ? v : 0;
    }
}
