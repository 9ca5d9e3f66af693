/*
 * Fixed broker paths and the agent key header name, plus helpers that put a room id into the agent
 * room paths.
 */
namespace BraviNia.Shared;

public static class BrokerRoutes
{
    public const string AgentKeyHeader = "X-Agent-Key";
    public const string AgentRooms = "/api/agent/rooms";
    /// <summary>
    /// Resolves to /api/agent/rooms/multi/open.
    /// </summary>
    public const string AddRoom = AgentRooms + "/multi/open";
    public const string OpenAgents = "/api/rooms/open";
    public const string Prepare = "/api/rooms/prepare";
    public const string Join = "/api/rooms/join";
    public const string Health = "/healthz";
    public const string Version = "/api/version";

    public static string AgentRoom(string roomId) => AgentRooms + "/" + roomId;
    /// <summary>
    /// The room id is joined in as given, without escaping; room abc with 30 seconds gives
    /// /api/agent/rooms/abc/wait?timeoutSeconds=30.
    /// </summary>
    public static string AgentRoomWait(string roomId, int timeoutSeconds) => $"{AgentRooms}/{roomId}/wait?timeoutSeconds={timeoutSeconds}";
}
