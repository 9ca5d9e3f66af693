/*
 * Tests the two ways host activity is followed: SupportEventLineParser turning newline-ended JSON
 * bytes into events, and HostActivityMonitor driven either by those events or by rows read from a
 * log file.
 */
using System.Text;
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class HostTests
{
    [Fact]
    public void ParserTurnsHelloSnapshotAndRegisteredLinesIntoEvents()
    {
        // The third line is split mid-word across two Feed calls. The "authorized" array mixes a
        // usable entry with a bare number and an entry lacking conn_id.
        var lines = "{\"v\":1,\"type\":\"hello\",\"role\":\"server\",\"pid\":7}\n"
            + "{\"v\":1,\"type\":\"snapshot\",\"registered\":true,\"pending\":[{\"conn_id\":\"p\",\"kind\":\"x\"}],"
            + "\"authorized\":[{\"conn_id\":5},3,{\"kind\":\"y\"}],\"resumable_until\":9,\"seq\":4}\n"
            + "{\"v\":1,\"type\":\"regist";
        var parser = new SupportEventLineParser();
        var events = parser.Feed(Encoding.UTF8.GetBytes(lines));
        events.AddRange(parser.Feed(Encoding.UTF8.GetBytes("ered\",\"seq\":5}\n{\"v\":2,\"type\":\"hello\",\"role\":\"a\"}\n")));
        // Three events: the "v":2 hello at the end is dropped.
        Assert.Equal(3, events.Count);
        Assert.Equal(new HelloEvent("server", 7), events[0]);
        var snap = Assert.IsType<SnapshotEvent>(events[1]);
        Assert.True(snap.Registered);
        Assert.Equal(new SnapshotConnection("p", "x"), Assert.Single(snap.Pending));
        // Only the entry with conn_id survives, and its number 5 is read as the string "5".
        Assert.Equal("5", Assert.Single(snap.Authorized).ConnId);
        Assert.Equal((4L, 9L), (snap.Seq, snap.ResumableUntilMs!.Value));
        Assert.Equal(new RegisteredEvent(5), events[2]);
        Assert.Null(SupportEventLineParser.ParseLine(Encoding.UTF8.GetBytes("{\"v\":1,\"type\":\"hello\"}")));
        // A lone surrogate escape spoils that line, but the parser carries on and the next line
        // still yields its event.
        var afterLone = parser.Feed(Encoding.UTF8.GetBytes("{\"v\":1,\"type\":\"\\ud800\"}\n{\"v\":1,\"type\":\"registered\"}\n"));
        Assert.IsType<RegisteredEvent>(Assert.Single(afterLone));
    }

    [Fact]
    public void MonitorFollowsEventsToSharingAndMayHaveEnded()
    {
        var monitor = new HostActivityMonitor(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log"));
        var seen = new List<HostActivity>();
        monitor.ActivityChanged += seen.Add;
        monitor.ApplyEvent(new HelloEvent("server", 1));
        monitor.ApplyEvent(new LoginPendingEvent("c1", "p", "n", "k"));
        monitor.ApplyEvent(new AuthorizedEvent("c1", "k", "approve"));
        monitor.ApplyEvent(new ClosedEvent("c1", "bye"));
        // Hello and the pending login change nothing; authorization moves to Sharing and the close
        // to MayHaveEnded.
        Assert.Equal(new[] { HostActivity.Sharing, HostActivity.MayHaveEnded }, seen);
        Assert.True(monitor.IsEventDriven);
    }

    /// <summary>
    /// The first row has milliseconds in its stamp and the others do not, so both forms are read.
    /// </summary>
    const string Sharing = "[2026-01-01 10:00:00.123 +00:00] INFO [src/server/connection.rs:10] peer info supported_encoding: h264\n";
    const string Closed = "[2026-01-01 10:00:05 +00:00] INFO [src/server/connection.rs:20] #3 Connection closed: bye\n";
    const string Registered = "[2026-01-01 10:00:00 +00:00] DEBUG [src/rendezvous_mediator.rs:5] Latency of x: 4\n";

    [Fact]
    public void MonitorReadsAppendedLogRowsAndStartsOverOnAReplacedLog()
    {
        var folder = TempDir.New();
        var log = Path.Combine(folder, EngineIdentity.CurrentLogFileName);
        var monitor = new HostActivityMonitor(log);
        Assert.Equal(HostActivity.Unconfirmed, monitor.ReadActivity());
        File.WriteAllText(log, Registered + Sharing[..40]);
        Assert.True(monitor.ReadRegistered());
        File.AppendAllText(log, Sharing[40..]);
        Assert.Equal(HostActivity.Sharing, monitor.ReadActivity());
        File.AppendAllText(log, Closed);
        Assert.Equal(HostActivity.MayHaveEnded, monitor.ReadActivity());

        // A rewritten, shorter log is read from its start: the new content shows Sharing and no
        // registration row.
        File.WriteAllText(log, Sharing);
        Assert.Equal(HostActivity.Sharing, monitor.ReadActivity());
        Assert.False(monitor.ReadRegistered());
        File.Delete(log);
        // After the log is deleted, the last activity read stays.
        Assert.Equal(HostActivity.Sharing, monitor.ReadActivity());
    }
}
