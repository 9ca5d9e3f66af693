/*
 * STAND-IN, not the product's server: the device channel and the machines it has registered, in
 * memory. Unattended state and passwords follow what the device asks, under the library's own
 * rules (UnattendedPasswords, FreePlan).
 */
using System.Net.WebSockets;
using BraviNia.Shared;

namespace BraviNia.StandIn;

public sealed class StandInDevice
{
    public string DeviceId { get; set; } = "";
    public string Tenant { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public bool Unattended { get; set; }
    public bool HasPassword { get; set; }
    public bool Online { get; set; }
    internal WsConnection? Link;
    internal WebSocket? Socket;
    internal readonly List<Msg> Heard = new();
}

public sealed class DeviceRegistry(string[] freeJobs)
{
    readonly Dictionary<string, StandInDevice> _devices = new();

    public bool IsFree(string tenant) => freeJobs.Contains(tenant, StringComparer.OrdinalIgnoreCase);

    public StandInDevice? Find(string id) { lock (_devices) return _devices.GetValueOrDefault(id); }

    public List<StandInDevice> All() { lock (_devices) return _devices.Values.ToList(); }

    /// <summary>Null when the machine may be added to the job, otherwise why not.</summary>
    public string? MayAdd(string slug, string hardwareId)
    {
        var plan = IsFree(slug) ? FreePlan.Name : FreePlan.BasicName;
        var allowed = FreePlan.MachinesFor(plan, 0);
        var machines = All().Where(d => string.Equals(d.Tenant, slug, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hardwareId.Length > 0 && machines.Any(d => d.HardwareId == hardwareId)) return null;   // this machine again
        return machines.Count < allowed ? null : FreePlan.TooManyFor(plan, allowed);
    }

    internal StandInDevice? Handle(WsConnection link, WebSocket socket, StandInDevice? device, Msg m)
    {
        if (m is HelloMsg hello)
        {
            if (hello.DeviceId.Length == 0) { link.Send(new ErrorMsg { Message = "The hello carries no device id." }); return device; }
            lock (_devices)
            {
                if (!_devices.TryGetValue(hello.DeviceId, out device))
                    _devices[hello.DeviceId] = device = new StandInDevice { DeviceId = hello.DeviceId };
                (device.Tenant, device.HardwareId, device.MachineName) = (hello.TenantKey ?? "", hello.HardwareId, hello.MachineName);
                (device.Link, device.Socket, device.Online) = (link, socket, true);
            }
            link.Send(State(device));
            return device;
        }
        if (device is null) { link.Send(new ErrorMsg { Message = "Say hello first." }); return null; }
        switch (m)
        {
            case PingMsg: break;
            case SetUnattendedMsg { On: false } when IsFree(device.Tenant):
                link.Send(new ErrorMsg { Message = FreePlan.NoAttended });
                break;
            case SetUnattendedMsg set:
                device.Unattended = set.On;
                link.Send(State(device));
                break;
            case SetUnattendedPasswordMsg pw:
                // "" clears the password; anything else is held to the shared rule.
                var problem = pw.Password.Length == 0 ? "" : UnattendedPasswords.Problem(pw.Password);
                if (problem.Length == 0) device.HasPassword = pw.Password.Length > 0;
                var answer = State(device);
                (answer.RequestId, answer.PasswordProblem) = (pw.RequestId, problem);
                link.Send(answer);
                break;
            case ClientUninstallingMsg:
                lock (_devices) _devices.Remove(device.DeviceId);
                break;
            default:
                lock (device.Heard) device.Heard.Add(m);
                break;
        }
        return device;
    }

    static UnattendedStateMsg State(StandInDevice d) => new() { On = d.Unattended, HasPassword = d.HasPassword };
}

public static class DeviceRoutes
{
    public static void Map(WebApplication app, DeviceRegistry registry)
    {
        app.Map("/ws/device", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var link = new WsConnection(socket);
            StandInDevice? device = null;
            var gate = new object();
            link.OnMessage += m => { lock (gate) device = registry.Handle(link, socket, device, m); };
            try { await link.RunAsync(context.RequestAborted); } catch { }
            lock (gate) if (device?.Link == link) (device.Link, device.Online) = (null, false);
        });

        app.MapGet("/download/{slug}/may-add", (string slug, string? hw) =>
            registry.MayAdd(slug, hw ?? "") is { } why ? Results.Json(new { ok = false, message = why }) : Results.Json(new { ok = true }));

        app.MapGet("/devices", () => Results.Json(registry.All(), Json.Options));
        app.MapGet("/devices/{id}/heard", (string id) =>
        {
            if (registry.Find(id) is not { } d) return Results.NotFound();
            lock (d.Heard) return Results.Text(Json.Serialize(d.Heard), "application/json");
        });
        // The body is one message in the library's wire format, sent on to the device as it is.
        app.MapPost("/devices/{id}/push", async (string id, HttpRequest request) =>
        {
            if (registry.Find(id)?.Link is not { IsOpen: true } link) return Results.NotFound();
            var m = Json.Deserialize<Msg>(await new StreamReader(request.Body).ReadToEndAsync());
            if (m is null) return Results.BadRequest();
            link.Send(m);
            return Results.NoContent();
        });
        // Drops the device's link, as a server restart would; the device is expected to come back.
        app.MapDelete("/devices/{id}/link", async (string id) =>
        {
            if (registry.Find(id)?.Socket is not { } socket) return Results.NotFound();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "dropped", default); } catch { }
            return Results.NoContent();
        });
    }
}
