/*
 * Builds a plain-text error report joined with CRLF from a DiagnosticInfo plus the running OS
 * version and architecture, passing the message and error type through Redact. Redact masks long
 * hex runs, key=value style secrets, 44-character base64 values and lone six-digit numbers.
 * HostOnly cuts a URL down to host and port, and DescribeError turns an exception into its type
 * name with HTTP error details.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BraviNia.Shared;

public sealed record DiagnosticInfo(
    string App,
    string AppVersion,
    DateTimeOffset Time,
    string Code,
    string Message,
    string ErrorType,
    string BrokerHost);

public static partial class DiagnosticReport
{
    private const RegexOptions RedactOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Sixty-four or more hex characters covers a whole session secret; IgnoreCase also catches
    /// uppercase hex.
    /// </summary>
    [GeneratedRegex("[0-9a-f]{64,}", RedactOptions)]
    private static partial Regex HexSecretRegex();
    /// <summary>
    /// The name is kept through $1, and everything after the = or : up to the next whitespace is
    /// replaced.
    /// </summary>
    [GeneratedRegex("(key|token|secret|password|암호|키)\\s*[=:]\\s*\\S+", RedactOptions)]
    private static partial Regex NamedSecretRegex();
    /// <summary>
    /// The lookarounds keep six digits inside longer numbers from matching: 123456 matches, 1234567
    /// does not.
    /// </summary>
    [GeneratedRegex("(?<!\\d)\\d{6}(?!\\d)", RedactOptions)]
    private static partial Regex SixDigitCodeRegex();
    /// <summary>
    /// A 32-byte value in base64 is 44 characters, 43 plus one = pad; the lookarounds keep it from
    /// matching inside a longer base64 run.
    /// </summary>
    [GeneratedRegex("(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{43}=(?![A-Za-z0-9+/=])", RedactOptions)]
    private static partial Regex PublicKeyRegex();
    [GeneratedRegex("[\\r\\n]+")]
    private static partial Regex NewLineRegex();

    public static string Build(DiagnosticInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        List<string> lines =
        [
            "[PasDesk 오류 정보]",
            "프로그램: " + info.App + " " + info.AppVersion,
            "Windows: " + Environment.OSVersion.Version + " (" + RuntimeInformation.OSArchitecture + ")",
            "시각: " + info.Time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
        ];

        // Code and broker host are written without redaction; the code, error type and host lines
        // are left out when blank, but the message line is always present.
        if (!string.IsNullOrWhiteSpace(info.Code))
        {
            lines.Add("오류 코드: " + info.Code);
        }

        // Newlines become spaces first so the message stays on one report line.
        lines.Add("안내 문구: " + Redact(ReplaceNewLines(info.Message)));

        if (!string.IsNullOrWhiteSpace(info.ErrorType))
        {
            lines.Add("오류 종류: " + Redact(ReplaceNewLines(info.ErrorType)));
        }

        if (!string.IsNullOrWhiteSpace(info.BrokerHost))
        {
            lines.Add("서버: " + info.BrokerHost);
        }

        return string.Join("\r\n", lines);
    }

    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Hex runs are masked first, because six digits set between hex letters would otherwise
        // match the six-digit pattern and only part of the secret would be hidden.
        string redacted = HexSecretRegex().Replace(text, "<가림>");
        redacted = NamedSecretRegex().Replace(redacted, "$1=<가림>");
        redacted = PublicKeyRegex().Replace(redacted, "<가림>");
        redacted = SixDigitCodeRegex().Replace(redacted, "<번호 가림>");
        return redacted;
    }

    public static string? HostOnly(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        if (string.IsNullOrEmpty(uri.Host) || uri.Port < 0)
        {
            return null;
        }

        // Only host and port remain; path, query and any user info are dropped.
        return uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
    }

    public static string? DescribeError(Exception? ex)
    {
        if (ex is null)
        {
            return null;
        }

        string name = ex.GetType().Name;
        if (ex is HttpRequestException httpRequestException)
        {
            // When a status code is present, for example 404, the result is the type name followed
            // by the HttpRequestError value and 404 in parentheses.
            name = httpRequestException.StatusCode is HttpStatusCode statusCode
                ? $"{name} ({httpRequestException.HttpRequestError}, {((int)statusCode).ToString(CultureInfo.InvariantCulture)})"
                : $"{name} ({httpRequestException.HttpRequestError})";
        }

        // Only the direct inner exception is checked; an HttpClient timeout arrives as
        // TaskCanceledException wrapping TimeoutException, giving TaskCanceledException (Timeout).
        if (ex.InnerException is TimeoutException)
        {
            name += " (Timeout)";
        }

        return name;
    }

    /// <summary>
    /// Each run of CR and LF characters collapses into one space, so a CRLF pair becomes a single
    /// space.
    /// </summary>
    private static string ReplaceNewLines(string text) =>
        string.IsNullOrEmpty(text) ? string.Empty : NewLineRegex().Replace(text, " ");
}
