/*
 * STAND-IN, not the product's server: a small local server that answers what the library's callers
 * use, so they can be tried and tested here. It keeps everything in memory and serves
 *   /ws/device                     devices (DeviceRoutes.cs)
 *   /devices...                    its console: list devices, push a message, hear what they sent, drop a link
 *   /download/{slug}/may-add?hw=   whether a machine may be added to a job
 *   /api/..., /healthz             the rooms broker (BrokerRooms.cs)
 *   /files/...                     release files from the folder given with --files
 * Settings (command line or environment): --urls, --agent-key, --files, --free (comma-separated
 * slugs of Free jobs), --customer-latest/--customer-minimum/--agent-latest/--agent-minimum.
 */
using BraviNia.Shared;
using Microsoft.Extensions.FileProviders;

namespace BraviNia.StandIn;

public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var config = app.Configuration;
        app.UseWebSockets();

        var free = (config["free"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        DeviceRoutes.Map(app, new DeviceRegistry(free));
        BrokerRooms.Map(app, config["agent-key"]);

        app.MapGet(BrokerRoutes.Version, () =>
            config["customer-latest"] is { } latest
                ? Results.Json(new VersionResponse(
                    new VersionRule(latest, config["customer-minimum"] ?? latest),
                    new VersionRule(config["agent-latest"] ?? latest, config["agent-minimum"] ?? config["agent-latest"] ?? latest)),
                    BrokerClient.JsonOptions)
                : Results.NotFound());   // as a server from before the version route
        app.MapGet(BrokerRoutes.Health, () => "ok");

        if (config["files"] is { Length: > 0 } files)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)),
                RequestPath = "/files",
                ServeUnknownFileTypes = true,
            });
        return app;
    }
}
