/*
 * Defines the immutable records exchanged when a host prepares with a code, joins a room and has
 * that join logged. Four of them supply their own PrintMembers, which record ToString calls, so
 * text output masks codes, passwords, tickets and session secrets as "***" while other fields stay
 * readable. JsonIgnore on the optional secrets keeps null values out of serialized JSON.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

// ===== 방 1개 =====
public sealed record RoomInfo(
    string RoomId,
    int AgentNo,
    string AgentName,
    string Code,
    DateTimeOffset OpenedAt);

// 현재 접속 대기 중인 대원 1명
public sealed record OpenAgent(int AgentNo, string AgentName);

// 호스트 준비 요청·응답
public sealed record PrepareRequest(string Code, int? AgentNo)
{
    /// <summary>
    /// ToString wraps this text in "PrepareRequest { ... }"; returning true signals that members
    /// were written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Code = ").Append(Code is null ? "null" : "***");
        // Invariant culture keeps the number's text independent of machine locale; for example, 7
        // prints "AgentNo = 7" and null prints "null".
        builder.Append(", AgentNo = ").Append(AgentNo?.ToString(CultureInfo.InvariantCulture) ?? "null");
        return true;
    }
}

public sealed record PrepareResponse(string Ticket, int ExpiresInSeconds, int AgentNo)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // The ticket is masked unconditionally, even if null, unlike the null-aware masks in the
        // other records.
        builder.Append("Ticket = ***, ExpiresInSeconds = ").Append(ExpiresInSeconds);
        builder.Append(", AgentNo = ").Append(AgentNo);
        return true;
    }
}

// 참가 요청
public sealed record JoinRequest(
    string? Code,
    int? AgentNo,
    string RustDeskId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Password,
    string HostName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SessionSecret = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Ticket = null)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Code = ").Append(Code is null ? "null" : "***");
        builder.Append(", AgentNo = ").Append(AgentNo?.ToString(CultureInfo.InvariantCulture) ?? "null");
        // The remote-desktop id and host name are left unmasked.
        builder.Append(", RustDeskId = ").Append(RustDeskId);
        builder.Append(", Password = ").Append(Password is null ? "null" : "***");
        builder.Append(", HostName = ").Append(HostName);
        builder.Append(", SessionSecret = ").Append(SessionSecret is null ? "null" : "***");
        // Only the ticket's presence is shown, as 있음 (present) or 없음 (none).
        builder.Append(", Ticket = ").Append(Ticket is null ? "없음" : "있음");
        return true;
    }
}

// 참가 응답
public sealed record JoinResponse(int AgentNo, string AgentName);

// ===== 방 1건 붙은 이력 =====
public sealed record JoinInfo(
    string RustDeskId,
    string HostName,
    string JoinedVia,
    DateTimeOffset JoinedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SessionSecret = null)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("RustDeskId = ").Append(RustDeskId);
        builder.Append(", HostName = ").Append(HostName);
        builder.Append(", JoinedVia = ").Append(JoinedVia);
        // The "O" round-trip format writes full precision and the offset, the same on every
        // locale.
        builder.Append(", JoinedAt = ").Append(JoinedAt.ToString("O", CultureInfo.InvariantCulture));
        builder.Append(", SessionSecret = ").Append(SessionSecret is null ? "null" : "***");
        return true;
    }
}
