/*
 * Collects what a support session reports about incoming files: a received count, the latest
 * received name and directory, and the latest failed name. Names are cleaned before they are
 * stored. Apply feeds events in, and Clear resets all state, including the auto-open gate.
 * ShouldAutoOpen lets one open through per quiet window. CleanName and ShortenMiddle are static
 * helpers that prepare names for display.
 */
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// 수신 파일 활동 요약의 상태 모델. 파일명·경로는 인증되지 않은 원격 입력이므로
/// 표시 전에 정리합니다.
/// </summary>
internal sealed class ReceivedFilesSummary
{
    /// <summary>표시 문자열 상한.</summary>
    internal const int MaxDisplayChars = 36;
    /// <summary>자동 열기 묶음 유휴 경계(ms).</summary>
    internal const long AutoOpenQuietMs = 2000;

    internal int ReceivedCount { get; private set; }
    internal string? LastReceivedName { get; private set; }
    internal string? LastReceivedDir { get; private set; }
    internal string? LastFailedName { get; private set; }
    /// <summary>
    /// Stays true until a receive or a failure has been applied.
    /// </summary>
    internal bool IsEmpty => ReceivedCount == 0 && LastFailedName is null;

    /// <summary>자동 열기 게이트 — 마지막 게이트 통과 시각으로부터
    /// <see cref="AutoOpenQuietMs"/> 이상 비어 있으면 새 묶음(true), 아니면 연장(false).</summary>
    private long? _lastAutoOpenMs;

    internal bool ShouldAutoOpen(long nowMs)
    {
        // Example: if the last pass was at 1000, a call at 2500 returns false and leaves the
        // stored time at 1000. A call at 3000 passes and stores 3000. A time earlier than the
        // stored one also passes, as does the first call.
        if (_lastAutoOpenMs is { } last && nowMs >= last && nowMs - last < AutoOpenQuietMs)
            return false;
        _lastAutoOpenMs = nowMs;
        return true;
    }

    /// <summary>수신·실패 이벤트만 반영합니다(그 외 이벤트는 무시 — false). `LastReceived*`는
    /// 완료된 수신(`FileReceivedEvent`)만 기록합니다.</summary>
    internal bool Apply(SupportEvent supportEvent)
    {
        switch (supportEvent)
        {
            case FileReceivedEvent received:
                ReceivedCount++;
                LastReceivedName = CleanName(received.Name);
                // Only the name is cleaned; the directory is stored exactly as received.
                LastReceivedDir = received.Dir;
                return true;
            case FileFailedEvent failed:
                // A failure leaves ReceivedCount and the received fields unchanged.
                LastFailedName = CleanName(failed.Name);
                return true;
            default:
                return false;
        }
    }

    internal void Clear()
    {
        ReceivedCount = 0;
        LastReceivedName = null;
        LastReceivedDir = null;
        LastFailedName = null;
        // Resetting the gate makes the next ShouldAutoOpen return true.
        _lastAutoOpenMs = null;
    }

    /// <summary>표시용 정리: 널/빈 이름 대체, 제어·방향 서식 문자 제거, 길이 상한.</summary>
    internal static string CleanName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return "이름 없는 파일";
        var builder = new StringBuilder(Math.Min(name!.Length, 260));
        foreach (char c in name)
        {
            // The 260 cap counts kept characters only, so characters that are skipped do not use
            // it up.
            if (builder.Length >= 260)
                break;
            if (char.IsControl(c) || IsDirectionalFormatting(c))
                continue;
            builder.Append(c);
        }
        var cleaned = builder.ToString().Trim();
        // Input made only of control, directional or blank characters also gets the placeholder.
        return cleaned.Length == 0 ? "이름 없는 파일" : cleaned;
    }

    /// <summary>표시용 중간 생략(앞·뒤를 보존). 절삭은 서로게이트 쌍을 보존합니다.</summary>
    internal static string ShortenMiddle(string name, int maxChars = MaxDisplayChars)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (maxChars < 5 || name.Length <= maxChars)
            return name;
        // With the default of 36, tail = 12 and head = 23, giving 23 + "…" + 12 = 36 characters.
        // With 5, tail = 4 and head = 0, which gives "…" plus the last 4 characters.
        int tail = Math.Min(Math.Max(maxChars / 3, 4), 14);
        int head = maxChars - tail - 1;
        // Cutting before a high surrogate, or starting after a low one, keeps pairs whole; the
        // result may be one character shorter.
        if (head > 0 && char.IsHighSurrogate(name[head - 1]))
            head--;
        int tailStart = name.Length - tail;
        if (char.IsLowSurrogate(name[tailStart]))
            tailStart++;
        return name[..head] + "…" + name[tailStart..];
    }

    /// <summary>
    /// Covers the LRM, RLM and ALM marks, the embedding and override controls U+202A–U+202E, and
    /// the isolate controls U+2066–U+2069.
    /// </summary>
    private static bool IsDirectionalFormatting(char c) =>
        c is '\u200E' or '\u200F' or '\u061C' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069';
}
