/*
 * Runs integration tests against an in-process server that the StandIn fixture starts once for the
 * test class through IClassFixture, on a free loopback port. The tests cover a device link's
 * hello, pushed messages, wake answers and reconnects, and its refusal of an unencrypted public
 * address. They also cover Free-plan setup rules, uninstall reporting, broker rooms and join
 * outcomes, and update download, checks and reports. The fixture's helpers poll the server's
 * console endpoints until a condition holds, since links act asynchronously.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using BraviNia.Shared;
using BraviNia.StandIn;
using Microsoft.AspNetCore.Builder;

namespace BraviNia.Shared.Tests;

/// <summary>The stand-in server of stubs/, started once on a free local port.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// The key the server is started with. A BrokerClient holding it may open and add rooms, while
    /// any other key gets 401.
    /// </summary>
    public const string AgentKey = "agent-key-1";
    /// <summary>
    /// The server serves release files from this folder, and Release writes builds into it by
    /// version.
    /// </summary>
    public string Files { get; } = TempDir.New();
    public string Http { get; private set; } = "";
    /// <summary>
    /// Replacing the first four characters of the http base with ws gives the matching WebSocket
    /// base.
    /// </summary>
    public string Ws => "ws" + Http[4..];
    public HttpClient Console { get; } = new();
    WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The arguments also make acme the Free job and set
        // the customer latest and minimum versions that the broker reports.
        _app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--agent-key", AgentKey, "--files", Files,
                                    "--free", "acme", "--customer-latest", "2.1.0", "--customer-minimum", "2.0.0"]);
        await _app.StartAsync();
        // Read after StartAsync, since only then does Urls hold the bound port.
        Http = _app.Urls.First();
        Console.BaseAddress = new Uri(Http);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    public async Task<List<StandInDevice>> Devices() => (await Console.GetFromJsonAsync<List<StandInDevice>>("/devices", Json.Options))!;

    /// <summary>
    /// Posts the serialised message to the device's push endpoint; a failure status throws.
    /// </summary>
    public async Task Push(string deviceId, Msg m) =>
        (await Console.PostAsync($"/devices/{deviceId}/push", new StringContent(Json.Serialize(m)))).EnsureSuccessStatusCode();

    /// <summary>
    /// Polls the device's heard list until enough accepts it, then returns the last list read.
    /// </summary>
    public async Task<List<Msg>> HeardUntil(string deviceId, Func<List<Msg>, bool> enough)
    {
        List<Msg> heard = new();
        await Until(async () => enough(heard = Json.Deserialize<List<Msg>>(await Console.GetStringAsync($"/devices/{deviceId}/heard"))!));
        return heard;
    }

    public Task UntilOnline(string deviceId) => Until(async () => (await Devices()).Any(d => d.DeviceId == deviceId && d.Online));

    /// <summary>
    /// Checks done, then waits 50 ms, for up to 15 seconds. The assertion in the loop fails the
    /// test once time runs out.
    /// </summary>
    public static async Task Until(Func<Task<bool>> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(15); !await done(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < until, "the stand-in never got there");
    }

    /// <summary>
    /// Each call makes a random device id, so tests sharing the fixture never meet each other's
    /// devices.
    /// </summary>
    public static DeviceIdentity NewDevice() => new() { DeviceId = Guid.NewGuid().ToString("N"), DeviceKey = "key" };
}

public class ServerTests(StandIn server) : IClassFixture<StandIn>
{
    static readonly TimeSpan Within = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task DeviceLinkSaysHelloRaisesPushedMessagesAnswersAWakeAndComesBack()
    {
        var id = StandIn.NewDevice();
        // OfferWake is called before RunAsync, and the WakeSendMsg pushed below is answered with a
        // WakeSentMsg. Connection changes are recorded so the reconnect can be checked at the end.
        var link = new DeviceLink(server.Ws, id, DeviceRole.Client, "basic-co");
        link.OfferWake();
        var states = new List<bool>();
        link.OnConnectedChanged += up => { lock (states) states.Add(up); };
        var chat = new TaskCompletionSource<ChatMsg>();
        link.OnChat += chat.SetResult;
        using var stop = new CancellationTokenSource();
        var running = link.RunAsync(stop.Token);

        await server.UntilOnline(id.DeviceId);
        await server.Push(id.DeviceId, new ChatMsg { From = "Tech", Text = "hello there", FromTech = true });
        Assert.Equal("hello there", (await chat.Task.WaitAsync(Within)).Text);

        // These two sends go out before the wake request is pushed, so waiting for the wake reply
        // is taken as enough to have heard them as well.
        link.RequestCall("Ann", "Printer", "It jams");
        link.SendChat("Ann", "thanks");
        await server.Push(id.DeviceId, new WakeSendMsg { RequestId = "w1", Macs = ["02-00-00-00-00-01"] });
        var heard = await server.HeardUntil(id.DeviceId, h => h.OfType<WakeSentMsg>().Any());
        Assert.Equal("Printer", heard.OfType<RequestCallMsg>().Single().Issue);
        Assert.False(heard.OfType<ChatMsg>().Single().FromTech);
        var wake = heard.OfType<WakeSentMsg>().Single();
        Assert.Equal("w1", wake.RequestId);
        // Sending depends on the machine's networks, so either a sent flag or an error text is
        // accepted.
        Assert.True(wake.Sent || wake.Error.Length > 0);

        (await server.Console.DeleteAsync($"/devices/{id.DeviceId}/link")).EnsureSuccessStatusCode();
        await StandIn.Until(() => { lock (states) return Task.FromResult(states.SequenceEqual([true, false, true])); });
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task DeviceLinkRefusesAPublicAddressWithoutEncryption()
    {
        // For a non-local ws address, the refusal arrives through OnServerError and the link never
        // reports a connection.
        var link = new DeviceLink("ws://remote.example.com", StandIn.NewDevice(), DeviceRole.Client);
        var error = new TaskCompletionSource<string>();
        link.OnServerError += error.SetResult;
        var up = false;
        link.OnConnectedChanged += c => up |= c;
        using var stop = new CancellationTokenSource();
        var running = link.RunAsync(stop.Token);
        Assert.StartsWith("Refusing to connect to remote.example.com", await error.Task.WaitAsync(Within));
        stop.Cancel();
        await running;
        Assert.False(up);
    }

    [Fact]
    public async Task FreeSetupSetsThePasswordAndHoldsTheJobsRules()
    {
        var dir = TempDir.New();
        var id = StandIn.NewDevice();
        // Waiting starts before device.json exists, so WaitForIdentityAsync must notice the file
        // once it is written.
        var waiting = FreeSetup.WaitForIdentityAsync(Within, dir);
        File.WriteAllText(Path.Combine(dir, "device.json"), Json.Serialize(id));
        Assert.Equal(id.DeviceId, (await waiting)!.DeviceId);

        // The Free job may add its first machine. After the password is set, the device is
        // unattended with a password, and the confirm callback received false.
        Assert.Null(await FreeSetup.MayAddAsync(server.Http, "acme"));
        var confirm = (bool?)null;
        Assert.Null(await FreeSetup.SetPasswordAsync(server.Ws, "acme", id, "long enough", Within, "hw-1", c => confirm = c));
        Assert.False(confirm);
        var device = (await server.Devices()).Single(d => d.DeviceId == id.DeviceId);
        Assert.True(device.Unattended && device.HasPassword);

        // The Free job holds one machine and is unattended only.
        Assert.Equal(FreePlan.TooManyFor(FreePlan.Name, 1), await FreeSetup.MayAddAsync(server.Http, "acme"));
        Assert.Equal(FreePlan.NoAttended, await FreeSetup.SetAttendedOnlyAsync(server.Ws, "acme", id, Within, "hw-1"));

        var other = StandIn.NewDevice();
        // Another job may choose attended only. A short password is refused with
        // UnattendedPasswords' own text, and an unreachable server gives a message starting with
        // the reach failure.
        Assert.Null(await FreeSetup.SetAttendedOnlyAsync(server.Ws, "basic-co", other, Within, "hw-2"));
        Assert.False((await server.Devices()).Single(d => d.DeviceId == other.DeviceId).Unattended);
        Assert.Equal(UnattendedPasswords.Problem("short"), await FreeSetup.SetPasswordAsync(server.Ws, "basic-co", other, "short", Within));
        Assert.StartsWith("Could not reach the server", await FreeSetup.SetAttendedOnlyAsync("ws://127.0.0.1:1", "basic-co", other, Within));
        // When no identity file appears, the wait gives up with null after its timeout.
        Assert.Null(await FreeSetup.WaitForIdentityAsync(TimeSpan.FromMilliseconds(600), TempDir.New()));
    }

    [Fact]
    public async Task UninstallTellsTheServerWhichDropsTheDevice()
    {
        var install = TempDir.New();
        // Without the client executable there is no uninstaller. With it, Command accepts a
        // trailing slash and passes the wait value as --wait.
        Assert.Null(ClientUninstall.Command(install).Uninstaller);
        File.WriteAllText(Path.Combine(install, "BraviNia.Client.exe"), "");
        Assert.Equal("--remove --wait 42", ClientUninstall.Command(install + "/", 42).Args);

        var id = StandIn.NewDevice();
        Assert.Null(await FreeSetup.SetPasswordAsync(server.Ws, "basic-co", id, "long enough", Within));
        Assert.Contains(await server.Devices(), d => d.DeviceId == id.DeviceId);
        // An empty string means the server accepted the removal, after which the device is gone
        // from its list.
        Assert.Equal("", await ClientUninstall.TellServerAsync(server.Http, "basic-co", id, Within));
        Assert.DoesNotContain(await server.Devices(), d => d.DeviceId == id.DeviceId);

        // A bare host gets the wss scheme and loses its trailing slash.
        Assert.Equal("wss://example.org", ClientUninstall.WsBase("example.org/"));
        Assert.StartsWith("could not reach the server", await ClientUninstall.TellServerAsync("http://127.0.0.1:1", "basic-co", id, Within));
    }

    [Fact]
    public async Task BrokerOpensWaitsJoinsAndClosesARoom()
    {
        using var agent = new BrokerClient(server.Http, StandIn.AgentKey);
        using var guest = new BrokerClient(server.Http);
        // Opening a room makes agent 7 visible to guests. WaitRoomAsync starts before the join, so
        // it sees the change to Joined.
        var room = await agent.OpenRoomAsync(7, "Mina");
        Assert.Contains(await guest.GetOpenAgentsAsync(), a => a.AgentNo == 7);
        var waiting = agent.WaitRoomAsync(room.RoomId, 10);
        var joined = await guest.JoinAsync(new JoinRequest(room.Code, null, "abc123", null, "PC-1"));
        // A join by room code returns the agent's number and name, and the waiter records
        // JoinVia.Code.
        Assert.Equal(new JoinResult(JoinOutcome.Joined, new JoinResponse(7, "Mina")), joined);
        var status = await waiting;
        Assert.Equal(RoomStates.Joined, status.State);
        Assert.Equal(JoinVia.Code, status.Join!.JoinedVia);
        Assert.Equal("2.1.0", (await guest.GetVersionAsync())!.Customer.Latest);

        await agent.CloseRoomAsync(room.RoomId);
        await agent.CloseRoomAsync(room.RoomId);   // a room already gone counts as closed
        Assert.Equal(RoomStates.Closed, (await agent.WaitRoomAsync(room.RoomId, 1)).State);
    }

    [Fact]
    public async Task BrokerErrorsMapToOutcomes()
    {
        using var guest = new BrokerClient(server.Http);
        using var agent = new BrokerClient(server.Http, StandIn.AgentKey);
        using var wrongKey = new BrokerClient(server.Http, "not-the-key");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => wrongKey.AddRoomAsync(8, "Jo"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // A third argument starting with '-' and a non-null fourth argument each make the request
        // Invalid.
        Assert.Equal(JoinOutcome.Invalid, (await guest.JoinAsync(new JoinRequest("123456", null, "-bad", null, "PC"))).Outcome);
        Assert.Equal(JoinOutcome.Invalid, (await guest.JoinAsync(new JoinRequest("123456", null, "abc123", "pw", "PC"))).Outcome);

        var room = await agent.AddRoomAsync(8, "Jo");
        // Five joins naming agent 9 on agent 8's room are NotFound, and the sixth is
        // TooManyAttempts even with the right agent. A different third argument still joins, so
        // the limit is kept per that value.
        for (var i = 0; i < 5; i++)
            Assert.Equal(JoinOutcome.NotFound, (await guest.JoinAsync(new JoinRequest(room.Code, 9, "miss01", null, "PC"))).Outcome);
        Assert.Equal(JoinOutcome.TooManyAttempts, (await guest.JoinAsync(new JoinRequest(room.Code, 8, "miss01", null, "PC"))).Outcome);
        Assert.Equal(JoinOutcome.Joined, (await guest.JoinAsync(new JoinRequest(room.Code, 8, "other1", null, "PC"))).Outcome);
    }

    static (UpdateRelease Release, byte[] Bytes) Release(StandIn server, string version)
    {
        // Random bytes give each release its own hash. The offer carries the file's path under the
        // files folder, its size and its lower-case hex SHA-256.
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        var folder = Directory.CreateDirectory(Path.Combine(server.Files, version)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "BraviNia.Client.exe"), bytes);
        return (new UpdateRelease
        {
            Version = version, Path = $"/files/{version}/BraviNia.Client.exe", Size = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        }, bytes);
    }

    [Fact]
    public async Task UpdateOfferedOverTheLinkIsDownloadedCheckedAndReported()
    {
        var install = TempDir.New();
        var (release, bytes) = Release(server, "2.0.0");
        var id = StandIn.NewDevice();
        var link = new DeviceLink(server.Ws, id, DeviceRole.Client, "basic-co");
        // A zero jitter and an empty retry list make the runner act at once and never retry. Its
        // reports go out over the link.
        var runner = new UpdateRunner(install, server.Http, "1.0.0", link.Send, _ => { }) { Jitter = TimeSpan.Zero, RetryDelays = [] };
        link.OnUpdateOffer += runner.Offer;
        using var stop = new CancellationTokenSource();
        var running = link.RunAsync(stop.Token);
        await server.UntilOnline(id.DeviceId);

        await server.Push(id.DeviceId, new UpdateOfferMsg { Release = release });
        var steps = (await server.HeardUntil(id.DeviceId, h => h.OfType<UpdateReportMsg>().Count() >= 2)).OfType<UpdateReportMsg>().ToList();
        // Off Windows, the download succeeds and is stored under Folder by version, but the
        // signature check refuses it. The runner therefore reports downloading, then refused, and
        // marks the version as given up.
        Assert.Equal(["downloading", "refused"], steps.Select(s => s.Step));
        Assert.Contains("Windows", steps[1].Detail);   // the signature check runs on Windows only
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(runner.Folder, "2.0.0", "BraviNia.Client.exe")));
        Assert.True(runner.GaveUp("2.0.0"));
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task UpdateDownloadFailsOnAWrongHashSizeOrServer()
    {
        var install = TempDir.New();
        var reports = new List<UpdateReportMsg>();
        var runner = new UpdateRunner(install, server.Http, "1.0.0", reports.Add, _ => { }) { Jitter = TimeSpan.Zero, RetryDelays = [] };
        // Offers a release, waits for the run to end, checks that the last report is failed and
        // returns its detail.
        async Task<string> Fails(UpdateRelease r)
        {
            runner.Offer(r);
            await runner.Running!;
            Assert.Equal("failed", reports[^1].Step);
            return reports[^1].Detail;
        }
        var (release, served) = Release(server, "3.0.0");
        // A wrong hash, a wrong size, a path naming another host and a missing file each fail with
        // their own detail. The size message gives the real size first.
        Assert.Equal("the download's hash is not the offer's", await Fails(new UpdateRelease { Version = "3.0.0", Path = release.Path, Size = release.Size, Sha256 = new string('0', 64) }));
        Assert.Equal($"the download was {release.Size} bytes, not 5", await Fails(new UpdateRelease { Version = "3.0.1", Path = release.Path, Size = 5, Sha256 = release.Sha256 }));
        Assert.Equal("the offer named another server", await Fails(new UpdateRelease { Version = "3.0.2", Path = "//elsewhere/x.exe" }));
        Assert.Equal("the download was refused (404)", await Fails(new UpdateRelease { Version = "3.0.3", Path = "/files/none.exe" }));

        // A file of zeros with the right size already sits at the target path. The runner does not
        // reuse it: it downloads again, overwrites the file with the served bytes, and only then
        // stops at the signature check.
        var stale = Path.Combine(runner.Folder, "3.0.4", "BraviNia.Client.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(stale)!);
        File.WriteAllBytes(stale, new byte[release.Size]);
        runner.Offer(new UpdateRelease { Version = "3.0.4", Path = release.Path, Size = release.Size, Sha256 = release.Sha256 });
        await runner.Running!;
        Assert.Equal("refused", reports[^1].Step);   // past the download, at the signature check
        Assert.Equal(served, File.ReadAllBytes(stale));
    }
}
