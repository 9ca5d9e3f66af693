namespace BraviNia.Shared;

/// 고객 접속 시도의 결과. 성공했을 때만 응답이 있다.
public sealed record JoinResult(
    JoinOutcome Outcome,
    JoinResponse? Response
);
