/*
 * Covers the machine-side services. The update applier swaps a staged release into the install
 * folder and rolls back when no health marker appears. The received-files folder and its event
 * summary are checked next, then Wake-on-LAN packet building and sending. Last come config parsing
 * and the attended-session settings file, which is rewritten for a session and then restored.
 */
using System.Net;
using System.Net.Sockets;
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class MachineTests
{
    [Fact]
    public void ApplierPutsAReleaseInAndRollsBackWhenTheAgentNeverSaysItIsSound()
    {
        var install = TempDir.New();
        var staged = TempDir.New();
        File.WriteAllText(Path.Combine(install, "BraviNia.Agent.exe"), "old");
        File.WriteAllText(Path.Combine(staged, "BraviNia.Agent.exe"), "new");
        File.WriteAllText(Path.Combine(staged, "BraviNia.Host.exe"), "new host");

        // StartAgent writes the health marker for the version being installed, and Run waits up to
        // WaitHealthy for it. After success there is no swap record and no .old backup, and
        // TakeResult returns the result once, then null.
        var applier = new UpdateApplier
        {
            WaitHealthy = TimeSpan.FromSeconds(5),
            StopAgent = () => true,
            StartAgent = () => { File.WriteAllText(UpdateApplier.HealthyMarker(install, "2.0.0"), ""); return true; },
        };
        Assert.Equal("installed", applier.Run(install, staged, "2.0.0").Step);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "BraviNia.Agent.exe")));
        Assert.Null(UpdateSwap.Load(install));
        Assert.Empty(Directory.GetFiles(install, "*.old"));
        Assert.Equal("installed", UpdateApplier.TakeResult(install)!.Step);
        Assert.Null(UpdateApplier.TakeResult(install));

        // This StartAgent writes no marker, so after 300 ms Run restores the previous files. Both
        // the agent and the host from the first run are left as they were.
        File.WriteAllText(Path.Combine(staged, "BraviNia.Agent.exe"), "newer");
        var failing = new UpdateApplier { WaitHealthy = TimeSpan.FromMilliseconds(300), StopAgent = () => true, StartAgent = () => true };
        var result = failing.Run(install, staged, "3.0.0");
        Assert.Equal("rolled-back", result.Step);
        Assert.Contains("did not connect", result.Detail);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "BraviNia.Agent.exe")));
        Assert.Equal("new host", File.ReadAllText(Path.Combine(install, "BraviNia.Host.exe")));
    }

    [Fact]
    public void ReceivedFilesFolderResolvesOnlyItsOwnSubfolderAndSummaryCounts()
    {
        var downloads = TempDir.New();
        var own = Path.Combine(downloads, ReceivedFilesFolder.FolderName);
        // TryResolve accepts only the FolderName folder directly under downloads, and only once it
        // exists. A trailing separator is dropped from the result, and the downloads folder itself
        // or a null downloads path is refused.
        Assert.False(ReceivedFilesFolder.TryResolve(own, downloads, out _));
        Directory.CreateDirectory(own);
        Assert.True(ReceivedFilesFolder.TryResolve(own + Path.DirectorySeparatorChar, downloads, out var folder));
        Assert.Equal(own, folder);
        Assert.False(ReceivedFilesFolder.TryResolve(downloads, downloads, out _));
        Assert.False(ReceivedFilesFolder.TryResolve(own, null, out _));

        var summary = new ReceivedFilesSummary();
        // The received name loses its right-to-left override and its newline, and an empty failed
        // name gets the fixed Korean fallback. An event unrelated to files returns false and
        // changes nothing.
        Assert.True(summary.Apply(new FileReceivedEvent("c", "a\u202Eb.txt\n", own)));
        Assert.True(summary.Apply(new FileFailedEvent("c", "", "disk")));
        Assert.False(summary.Apply(new RegisteredEvent()));
        Assert.Equal((1, "ab.txt", "이름 없는 파일"), (summary.ReceivedCount, summary.LastReceivedName, summary.LastFailedName));
        // Counted from the open at 1000, a gap of 1500 is refused and a gap of 2000 is allowed.
        Assert.True(summary.ShouldAutoOpen(1000));
        Assert.False(summary.ShouldAutoOpen(2500));
        Assert.True(summary.ShouldAutoOpen(3000));
    }

    [Fact]
    public void WakeOnLanBuildsTheMagicPacketAndSendsItToALocalAddress()
    {
        // A magic packet is six 0xFF bytes followed by the MAC sixteen times: 6 + 16 × 6 = 102
        // bytes, so the last six bytes are the MAC.
        var packet = WakeOnLan.MagicPacket("aa-bb-cc-dd-ee-ff");
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, packet[96..]);
        // The broadcast address is rejected, and every MAC that Cards reports is already in
        // normalised form.
        Assert.Null(WakeOnLan.NormaliseMac("ff:ff:ff:ff:ff:ff"));
        Assert.All(WakeOnLan.Cards(), c => Assert.Equal(c.Mac, WakeOnLan.NormaliseMac(c.Mac)));

        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var local = (IPEndPoint)listener.Client.LocalEndPoint!;
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // With no local network, Send throws. Otherwise the delegate redirects each packet to the
        // loopback listener, and the first datagram received must equal the packet built above.
        if (WakeOnLan.LocalNetworks().Count == 0)
        {
            Assert.Throws<InvalidOperationException>(() => WakeOnLan.Send(new[] { "aabbccddeeff" }, (_, _, p) => socket.SendTo(p, local)));
            return;
        }
        var sent = WakeOnLan.Send(new[] { "aabbccddeeff", "AA:BB:CC:DD:EE:FF" }, (_, _, p) => socket.SendTo(p, local));
        Assert.True(sent > 0);
        IPEndPoint? from = null;
        Assert.Equal(packet, listener.Receive(ref from));
    }

    [Fact]
    public void ConfigParsesClampsAndAcquireRestoresTheEngineSettings()
    {
        var dir = TempDir.New();
        // The text has a comment and a trailing comma, and Load must accept both. viewerFps 500 is
        // clamped to 120, a blank agentKey becomes null and the broker URL is trimmed.
        File.WriteAllText(Path.Combine(dir, AppConfig.FileName), "{ // hand edited\n \"viewerFps\": 500, \"agentKey\": \"  \", \"brokerUrl\": \" http://localhost:9 \", }");
        var config = AppConfig.Load(dir);
        Assert.Equal((120, (string?)null, "http://localhost:9"), (config.ViewerFps, config.AgentKey, config.BrokerUrl));
        // A value of the wrong type is neither clamped nor defaulted; it makes Parse throw.
        Assert.Throws<System.Text.Json.JsonException>(() => AppConfig.Parse("{\"viewerFps\": \"x\"}"));

        var toml = Path.Combine(dir, "CalneRen.toml");
        var original = "[options]\naccess-mode = \"full\"\n";
        File.WriteAllText(toml, original);
        // While the session is held, the file starts with a marker comment, uses the click approve
        // mode and has no access-mode line. Disposing writes the original text back exactly.
        using (var session = AttendedSettings.Acquire(toml))
        {
            var text = File.ReadAllText(toml);
            Assert.StartsWith("# BraviNia attended session ", text);
            Assert.Contains("approve-mode = \"click\"", text);
            Assert.DoesNotContain("access-mode", text);
        }
        Assert.Equal(original, File.ReadAllText(toml));
    }
}
