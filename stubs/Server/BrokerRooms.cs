/*
 * STAND-IN, not the product's broker: the rooms routes of BrokerRoutes, with rooms kept in memory.
 * Agent routes need the agent key given at start; outside input is held to the library's Limits.
 */
using System.Text.RegularExpressions;
using BraviNia.Shared;

namespace BraviNia.StandIn;

public static class BrokerRooms
{
    sealed class Room(RoomInfo info)
    {
        public RoomInfo Info { get; } = info;
        public string State { get; set; } = RoomStates.Open;
        public JoinInfo? Join { get; set; }
        public string? Ticket { get; set; }
        public DateTimeOffset TicketUntil { get; set; }
        public TaskCompletionSource Changed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    const int MissesAllowed = 5;
    const int TicketSeconds = 120;

    public static void Map(WebApplication app, string? agentKey)
    {
        var rooms = new Dictionary<string, Room>();
        var misses = new Dictionary<string, int>();
        var json = BrokerClient.JsonOptions;

        var agent = app.MapGroup(BrokerRoutes.AgentRooms).AddEndpointFilter(async (context, next) =>
            agentKey is { Length: > 0 } && context.HttpContext.Request.Headers[BrokerRoutes.AgentKeyHeader] == agentKey
                ? await next(context)
                : Results.Unauthorized());

        IResult Open(OpenRoomRequest request, bool add)
        {
            if (request.AgentNo is < Limits.MinAgentNo or > Limits.MaxAgentNo
                || string.IsNullOrWhiteSpace(request.AgentName) || request.AgentName.Length > Limits.MaxAgentNameLength)
                return Results.Json(new ErrorResponse("bad agent"), json, statusCode: 400);
            lock (rooms)
            {
                var mine = rooms.Values.Where(r => r.Info.AgentNo == request.AgentNo).ToList();
                if (!add) foreach (var r in mine) Close(r);
                else if (mine.Count >= Limits.MaxOpenRoomsPerAgent)
                    return Results.Json(new ErrorResponse("too many rooms"), json, statusCode: 409);
                string code;
                do code = SessionCodeGenerator.Generate(Limits.CodeLength);
                while (rooms.Values.Any(r => r.Info.Code == code));
                var room = new Room(new RoomInfo(Guid.NewGuid().ToString("N"), request.AgentNo, request.AgentName, code, DateTimeOffset.UtcNow));
                rooms[room.Info.RoomId] = room;
                return Results.Json(room.Info, json);
            }
        }

        void Close(Room room)
        {
            rooms.Remove(room.Info.RoomId);
            room.State = RoomStates.Closed;
            room.Changed.TrySetResult();
        }

        // The open room a code names; with an agent number, only that agent's.
        Room? Find(string? code, int? agentNo) =>
            rooms.Values.FirstOrDefault(r => r.State == RoomStates.Open && r.Info.Code == code
                                             && (agentNo is null || r.Info.AgentNo == agentNo));

        agent.MapPost("", (OpenRoomRequest request) => Open(request, add: false));
        agent.MapPost("/multi/open", (OpenRoomRequest request) => Open(request, add: true));
        agent.MapDelete("/{roomId}", (string roomId) =>
        {
            lock (rooms)
            {
                if (!rooms.TryGetValue(roomId, out var room)) return Results.NotFound();
                Close(room);
                return Results.NoContent();
            }
        });
        agent.MapGet("/{roomId}/wait", async (string roomId, int? timeoutSeconds, CancellationToken ct) =>
        {
            Room? room;
            lock (rooms) room = rooms.GetValueOrDefault(roomId);
            if (room is null) return Results.NotFound();
            if (room.State == RoomStates.Open)
                try { await room.Changed.Task.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? 25, 0, 30)), ct); }
                catch (TimeoutException) { }
            return Results.Json(new RoomStatus(room.State, room.Join), json);
        });

        app.MapGet(BrokerRoutes.OpenAgents, () =>
        {
            lock (rooms)
                return Results.Json(rooms.Values.Where(r => r.State == RoomStates.Open)
                    .Select(r => new OpenAgent(r.Info.AgentNo, r.Info.AgentName)).Distinct().ToList(), json);
        });

        app.MapPost(BrokerRoutes.Prepare, (PrepareRequest request) =>
        {
            lock (rooms)
            {
                if (Find(request.Code, request.AgentNo) is not { } room) return Results.NotFound();
                room.Ticket = Guid.NewGuid().ToString("N");
                room.TicketUntil = DateTimeOffset.UtcNow.AddSeconds(TicketSeconds);
                return Results.Json(new PrepareResponse(room.Ticket, TicketSeconds, room.Info.AgentNo), json);
            }
        });

        app.MapPost(BrokerRoutes.Join, (JoinRequest request) =>
        {
            if (request.RustDeskId is null || !Regex.IsMatch(request.RustDeskId, Limits.RustDeskIdPattern)
                || string.IsNullOrWhiteSpace(request.HostName) || request.HostName.Length > Limits.MaxHostNameLength
                || request.Code is null)
                return Results.Json(new ErrorResponse("bad request"), json, statusCode: 400);
            lock (rooms)
            {
                if (misses.GetValueOrDefault(request.RustDeskId) >= MissesAllowed)
                {
                    return Results.Json(new ErrorResponse("too many attempts"), json, statusCode: 429);
                }
                var room = Find(request.Code, request.AgentNo);
                if (room is null || request.Ticket is { } t && (t != room.Ticket || room.TicketUntil < DateTimeOffset.UtcNow))
                {
                    misses[request.RustDeskId] = misses.GetValueOrDefault(request.RustDeskId) + 1;
                    return Results.NotFound();
                }
                misses.Remove(request.RustDeskId);
                room.State = RoomStates.Joined;
                room.Join = new JoinInfo(request.RustDeskId, request.HostName,
                    request.AgentNo is null ? JoinVia.Code : JoinVia.AgentNo, DateTimeOffset.UtcNow, request.SessionSecret);
                room.Changed.TrySetResult();
                return Results.Json(new JoinResponse(room.Info.AgentNo, room.Info.AgentName), json);
            }
        });
    }
}
