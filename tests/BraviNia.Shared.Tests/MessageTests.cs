/*
 * Checks the message layer. Every Msg subtype round-trips through JSON under its type tag.
 * SessionSeal seals and opens text and binary frames under a shared key. E2eHandshake gives both
 * ends the same key with or without a signing identity, and WsConnection carries clear and sealed
 * messages over a real loopback WebSocket.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class MessageTests
{
    /// <summary>
    /// The JsonDerivedType attributes on Msg list every registered subtype with its tag, and the
    /// first two tests read from this list.
    /// </summary>
    static readonly JsonDerivedTypeAttribute[] Derived =
        typeof(Msg).GetCustomAttributes<JsonDerivedTypeAttribute>().ToArray();

    [Fact]
    public void EveryMessageRoundTripsByItsTypeTag()
    {
        foreach (var d in Derived)
        {
            // Each subtype needs a public parameterless constructor, since a default instance of
            // each is built and serialised.
            var m = (Msg)Activator.CreateInstance(d.DerivedType)!;
            var json = Json.Serialize<Msg>(m);
            Assert.Contains($"\"type\":\"{d.TypeDiscriminator}\"", json);
            Assert.IsType(d.DerivedType, Json.Deserialize<Msg>(json));
        }
        var chat = (ChatMsg)Json.Deserialize<Msg>(Json.Serialize<Msg>(new ChatMsg { From = "Ann", Text = "hi", FromTech = true }))!;
        Assert.Equal(("Ann", "hi", true), (chat.From, chat.Text, chat.FromTech));
    }

    [Fact]
    public void EveryMsgSubclassHasOneTagAndClearTagsAreTagged()
    {
        var types = typeof(Msg).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Msg))).ToHashSet();
        // The Msg subclasses found in the assembly must equal the registered derived types, so an
        // unregistered subclass fails here. Tags must also be unique, and each tag SessionSeal
        // sends in the clear must be a real tag.
        Assert.Equal(types.OrderBy(t => t.Name), Derived.Select(d => d.DerivedType).OrderBy(t => t.Name));
        Assert.Equal(Derived.Length, Derived.Select(d => d.TypeDiscriminator).Distinct().Count());
        var tags = Derived.Select(d => (string)d.TypeDiscriminator!).ToHashSet();
        Assert.All(SessionSeal.ClearTags, t => Assert.Contains(t, tags));
        Assert.IsType<PingMsg>(SessionSeal.Probe("ping"));
    }

    /// <summary>
    /// Both seals share the session id and the key and differ only in the second argument to
    /// UseKey.
    /// </summary>
    static (SessionSeal a, SessionSeal b) Pair(string session = "s1")
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var a = new SessionSeal(session); a.UseKey(key, 1);
        var b = new SessionSeal(session); b.UseKey(key, 2);
        return (a, b);
    }

    [Fact]
    public void SealOpensMessagesAndBinaryAndRefusesReplayAndOtherSessions()
    {
        var (a, b) = Pair();
        // TagOfFrame reads the tag without opening the frame, while SetId only comes back through
        // OpenMessage. Opening the same frame again gives null as a replay.
        var frame = a.SealMessage(new FileSetOfferMsg { SetId = "secret" });
        Assert.Equal("file-set-offer", SessionSeal.TagOfFrame(frame));
        Assert.Equal("secret", Assert.IsType<FileSetOfferMsg>(b.OpenMessage(frame)).SetId);
        Assert.Null(b.OpenMessage(frame));

        // The first byte, 0x81, carries the 0x80 seal bit that BinKind.Of strips. OpenBinary
        // returns the original bytes, kind byte included.
        var bin = a.SealBinary(new byte[] { BinKind.Jpeg, 9, 8, 7 });
        Assert.Equal(0x81, bin[0]);
        Assert.Equal(new byte[] { BinKind.Jpeg, 9, 8, 7 }, b.OpenBinary(bin));

        var key = RandomNumberGenerator.GetBytes(32);
        var x = new SessionSeal("s1"); x.UseKey(key, 1);
        var y = new SessionSeal("s2"); y.UseKey(key, 2);
        // y refuses a frame sealed for another session. b's three refusals are the replay above,
        // the sealed ping and the sealed control binary. Both of the last two came from the right
        // peer with the right key, so they are refused for their kind.
        Assert.Null(y.OpenMessage(x.SealMessage(new MouseMsg())));
        Assert.Null(b.OpenMessage(a.SealMessage(new PingMsg())));
        Assert.Null(b.OpenBinary(a.SealBinary(new byte[] { BinKind.Control, 1 })));
        Assert.Equal(3, b.Refused);

        // Chat and script-audit messages do open when sealed. After both ends switch to a new key,
        // sealed traffic still opens.
        var chat = b.OpenMessage(a.SealMessage(new ChatMsg { Text = "private" }));
        Assert.Equal("private", Assert.IsType<ChatMsg>(chat).Text);
        Assert.NotNull(b.OpenMessage(a.SealMessage(new ScriptAuditMsg())));
        var rekey = RandomNumberGenerator.GetBytes(32);
        a.UseKey(rekey, 1); b.UseKey(rekey, 2);
        Assert.IsType<MouseMsg>(b.OpenMessage(a.SealMessage(new MouseMsg())));
    }

    [Fact]
    public void BinKindStripsTheSealBit()
    {
        // The free plan lets a file acknowledgement through but not a JPEG frame. File data counts
        // as content while the sealed kind does not.
        Assert.Equal(BinKind.Audio, BinKind.Of((byte)(BinKind.Audio | 0x80)));
        Assert.True(FreePlan.MaySendBinary(new byte[] { BinKind.FileAck }));
        Assert.False(FreePlan.MaySendBinary(new byte[] { BinKind.Jpeg }));
        Assert.True(SessionSeal.IsContentBinary(BinKind.File));
        Assert.False(SessionSeal.IsContentBinary(BinKind.Sealed));
    }

    [Fact]
    public void HandshakeGivesBothEndsTheSameKeySignedAndUnsigned()
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Runs once with a signing identity and once with null, and Signed must follow which. The
        // session id is bound into the answer, so Accept under another id gives null.
        foreach (var id in new[] { identity, null })
        {
            using var host = E2eHandshake.NewEphemeral();
            using var viewer = E2eHandshake.NewEphemeral();
            var key = RandomNumberGenerator.GetBytes(32);
            // The host answers with the 32-byte key to share for the viewer's ephemeral public
            // key, and Accept must recover exactly that key.
            var answer = E2eHandshake.Answer("s", host, key, E2eHandshake.PubOf(viewer), 7, id)!;
            var got = E2eHandshake.Accept("s", viewer, answer, out var why);
            Assert.True(got is not null, why);
            Assert.Equal(key, got!.Key);
            Assert.Equal(id is not null, got.Signed);
            Assert.Null(E2eHandshake.Accept("other", viewer, answer, out _));
        }
        var fp = E2eHandshake.Fingerprint(E2eHandshake.PubOf(identity));
        // The fingerprint must be eight groups of four hex digits separated by single spaces.
        Assert.Matches("^[0-9A-Fa-f]{4}( [0-9A-Fa-f]{4}){7}$", fp);
    }

    [Fact]
    public async Task WsConnectionDeliversClearAndSealedMessages()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        var (sa, sb) = Pair();
        // One end acts as the client and one as the server. TimeSpan.Zero turns off WebSocket
        // keep-alive pings.
        await using var a = new WsConnection(WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero));
        await using var b = new WsConnection(WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero));
        var got = new List<Msg>();
        var two = new TaskCompletionSource();
        b.OnMessage += m => { lock (got) { got.Add(m); if (got.Count == 2) two.TrySetResult(); } };
        // b has its seal before it runs, so it can open sealed frames. a sends the ping in the
        // clear and only then turns Sealing on, so exactly one sealed frame arrives, which matches
        // Opened equal to 1.
        b.Seal = sb;
        _ = a.RunAsync();
        _ = b.RunAsync();
        Assert.True(a.Send(new PingMsg()));
        a.Seal = sa; sa.Sealing = true;
        Assert.True(a.Send(new FileSetOfferMsg { SetId = "sealed" }));
        await two.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<PingMsg>(got[0]);
        Assert.Equal("sealed", Assert.IsType<FileSetOfferMsg>(got[1]).SetId);
        Assert.Equal(1, sb.Opened);
    }
}
