namespace BraviNia.Shared;

/// 상담원이 대화방을 열 때 중개 서버에 보내는 요청 본문.
public sealed record OpenRoomRequest(
    int AgentNo,
    string AgentName
);
