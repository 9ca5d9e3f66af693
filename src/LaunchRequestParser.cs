/*
 * Turns the launcher's own executable path into a launch request, and converts launch requests to
 * and from the short text lines sent over the pipe. FromProcessPath gives a ticket request only
 * when the file name matches a fixed pattern and JoinTickets.IsValid accepts the extracted ticket;
 * every other case gives a plain activation. ToPipeMessage writes either "activate" or "ticket "
 * followed by the ticket, and TryParsePipeMessage reads those same forms back.
 */
using System.Text.RegularExpressions;

namespace BraviNia.Shared;

public static partial class LaunchRequestParser
{
    /// <summary>
    /// Caps both the character count and the UTF-8 byte count of an incoming pipe line, with
    /// trailing line breaks counted.
    /// </summary>
    public const int MaxPipeMessageBytes = 128;
    private const string ActivateMessage = "activate";
    private const string TicketPrefix = "ticket ";

    /// <summary>
    /// Must match the whole name once ".exe" is removed: a fixed prefix, 32 hex digits captured as
    /// ticket, then an optional " (n)" suffix of 1–3 digits. IgnoreCase also admits uppercase hex.
    /// </summary>
    [GeneratedRegex("""\ACalneRen_t(?<ticket>[0-9a-f]{32})(?: \([0-9]{1,3}\))?\z""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FileNamePattern();

    public static LaunchRequest FromProcessPath(string? processPath)
    {
        if (string.IsNullOrEmpty(processPath))
            return new LaunchRequest.Activate();

        ReadOnlySpan<char> path = processPath.AsSpan();
        // Strips a long-path prefix and then a drive prefix, so the drive's colon is the only one
        // allowed; any later colon fails the character check below.
        if (path.StartsWith(@"\\?\".AsSpan(), StringComparison.Ordinal))
            path = path[4..];
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            path = path[2..];

        foreach (char ch in path)
        {
            if (ch < ' ' || ch is '"' or '*' or ':' or '<' or '>' or '?' or '|')
                return new LaunchRequest.Activate();
        }

        // With no separator, LastIndexOfAny returns -1, so the whole path becomes the file name.
        ReadOnlySpan<char> fileName = path[(path.LastIndexOfAny('\\', '/') + 1)..];
        if (!fileName.EndsWith(".exe".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return new LaunchRequest.Activate();

        // Example: "…\<prefix>_tABCD…(32 hex) (2).exe" loses ".exe" and matches; the captured hex
        // is lowercased below.
        Match match = FileNamePattern().Match(fileName[..^4].ToString());
        if (!match.Success)
            return new LaunchRequest.Activate();

        var ticket = match.Groups["ticket"].Value.ToLowerInvariant();
        return JoinTickets.IsValid(ticket)
            ? new LaunchRequest.ByTicket(ticket)
            : new LaunchRequest.Activate();
    }

    /// <summary>
    /// A null request falls to the discard arm and throws, just as an invalid ticket does.
    /// </summary>
    public static string ToPipeMessage(LaunchRequest request) => request switch
    {
        LaunchRequest.Activate => ActivateMessage,
        LaunchRequest.ByTicket(var ticket) when JoinTickets.IsValid(ticket) => TicketPrefix + ticket,
        _ => throw new ArgumentException("시작 요청 형식이 올바르지 않습니다.", nameof(request)),
    };

    public static bool TryParsePipeMessage(string? line, out LaunchRequest request)
    {
        // request stays Activate whenever false is returned, so callers can ignore it on failure.
        request = new LaunchRequest.Activate();
        // The character length is checked first, so an overlong string is rejected before its
        // UTF-8 bytes are counted.
        if (string.IsNullOrEmpty(line) ||
            line.Length > MaxPipeMessageBytes ||
            System.Text.Encoding.UTF8.GetByteCount(line) > MaxPipeMessageBytes)
        {
            return false;
        }

        // Trailing CR/LF are removed only after the size check, so they still count toward the
        // limit.
        var value = line.TrimEnd('\r', '\n');
        if (value == ActivateMessage)
            return true;

        if (!value.StartsWith(TicketPrefix, StringComparison.Ordinal))
            return false;

        // The ticket is not lowercased here; JoinTickets.IsValid alone decides whether it is
        // accepted.
        var ticket = value[TicketPrefix.Length..];
        if (!JoinTickets.IsValid(ticket))
            return false;

        request = new LaunchRequest.ByTicket(ticket);
        return true;
    }
}
