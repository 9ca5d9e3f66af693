/*
 * Checks the rule-level helpers. These cover the relay's key exchange and encrypted envelopes
 * through MessagePack, and building the hub URL from relay settings. Also checked are plan and
 * session limits and launch requests read from a file name and passed over a named pipe. The rest
 * covers TOTP codes, Base32, secrets, tickets and session codes, and unattended passwords and
 * periods.
 */
using BraviNia.Shared;
using BraviNia.Shared.Protocol;
using MessagePack;

namespace BraviNia.Shared.Tests;

public class RulesTests
{
    [Fact]
    public void RelayKeyExchangeEncryptsEnvelopesAndSettingsBuildTheHubUrl()
    {
        using var a = new SessionCrypto();
        using var b = new SessionCrypto();
        // Each side derives its key from the other's public key. The encrypted envelope survives a
        // MessagePack round trip. Flipping one bit of the last payload byte must make decryption
        // throw, so tampering is detected.
        a.DeriveSharedKey(b.GetPublicKey());
        b.DeriveSharedKey(a.GetPublicKey());
        var inner = new Envelope { Type = MessageType.RequestJoin, SessionCode = "123456", Permissions = SessionPermissions.All, Payload = new byte[] { 1, 2 } };
        var sealedOne = MessagePackSerializer.Deserialize<Envelope>(MessagePackSerializer.Serialize(a.EncryptEnvelope(inner)));
        Assert.Equal(MessageType.EncryptedPayload, sealedOne.Type);
        var opened = b.DecryptEnvelope(sealedOne);
        Assert.Equal((MessageType.RequestJoin, "123456"), (opened.Type, opened.SessionCode));
        Assert.Equal(new byte[] { 1, 2 }, opened.Payload);
        sealedOne.Payload![^1] ^= 1;
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => b.DecryptEnvelope(sealedOne));

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"relayServerUrl\":\"http://localhost:5000/\",\"relayAccessKey\":\"k y\"}");
        // The URL joins the base, keeping its single slash, with relayhub, the role and the key,
        // whose space is escaped as %20. A file that is not JSON leaves the access key empty.
        Assert.Equal("http://localhost:5000/relayhub?role=host&key=k%20y", RelayEndpointSettings.LoadFromFile(file).BuildHubUrl("host"));
        File.WriteAllText(file, "not json");
        Assert.Equal("", RelayEndpointSettings.LoadFromFile(file).RelayAccessKey);
    }

    [Fact]
    public void PlansLimitMachinesMessagesAndSessions()
    {
        // The free plan name matches regardless of case and allows one machine. For another plan,
        // 0 falls back to MaxMachines and 500 is capped at MostMachines.
        Assert.Equal(1, FreePlan.MachinesFor("FREE", 10));
        Assert.Equal(FreePlan.MaxMachines, FreePlan.MachinesFor("basic", 0));
        Assert.Equal(FreePlan.MostMachines, FreePlan.MachinesFor("basic", 500));
        Assert.True(FreePlan.MaySend(new FileSetOfferMsg()));
        Assert.False(FreePlan.MaySend(new ChatMsg()));
        // One session gives no refusal. With a second, blank entry, the refusal names the existing
        // one in parentheses.
        Assert.Null(SessionLimit.Refusal(new[] { "a" }));
        Assert.Contains("(a)", SessionLimit.Refusal(new[] { "a", " " }));
    }

    [Fact]
    public async Task LaunchRequestsParseAndCrossThePipe()
    {
        var ticket = JoinTickets.Generate();
        // The ticket is read from a file name that carries the download-copy suffix " (2)". A name
        // whose part after _t is not a valid ticket yields Activate instead, and ToString never
        // shows the ticket.
        var req = LaunchRequestParser.FromProcessPath(@"C:\Users\x\Downloads\CalneRen_t" + ticket + " (2).exe");
        Assert.Equal(new LaunchRequest.ByTicket(ticket), req);
        Assert.IsType<LaunchRequest.Activate>(LaunchRequestParser.FromProcessPath("/tmp/CalneRen_tnothex.exe"));
        Assert.DoesNotContain(ticket, req.ToString());
        // A request round-trips through the pipe message format, and text that is not a valid
        // message is refused.
        Assert.True(LaunchRequestParser.TryParsePipeMessage(LaunchRequestParser.ToPipeMessage(req), out var back));
        Assert.Equal(req, back);
        Assert.False(LaunchRequestParser.TryParsePipeMessage("ticket xyz", out _));

        var name = "bn-test-" + Guid.NewGuid().ToString("N")[..8];
        LaunchRequest? heard = null;
        // The server hands the parsed request to the handler, and the handler's true comes back to
        // the client as Ok. The server is disposed before heard is checked.
        await using (new LaunchPipeServer(name, r => { heard = r; return Task.FromResult(true); }))
        {
            var reply = await LaunchPipeClient.SendAsync(name, req, TimeSpan.FromSeconds(10));
            Assert.Equal(LaunchPipeReply.Ok, reply);
        }
        Assert.Equal(req, heard);
    }

    [Fact]
    public void CodesAndSecretsFollowTheirRules()
    {
        var secret = Totp.NewSecret();
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var step = Totp.StepAt(now);
        // A code for the next step is accepted now and Match returns that step, ignoring a space
        // typed inside the code. A code two steps ahead is refused.
        var code = Totp.Code(secret, step + 1);
        Assert.Equal(step + 1, Totp.Match(secret, code[..3] + " " + code[3..], now));
        Assert.Null(Totp.Match(secret, Totp.Code(secret, step + 2), now));
        // RFC 6238's SHA-1 vector: 59 seconds after the epoch gives 94287082, whose last six digits are the code.
        Assert.Equal("287082", Totp.Code(Base32.Encode("12345678901234567890"u8.ToArray()), 1));
        Assert.Equal("hello"u8.ToArray(), Base32.Decode(Base32.Encode("hello"u8.ToArray())));

        Assert.True(SessionSecrets.IsValid(SessionSecrets.Generate()));
        Assert.False(JoinTickets.IsValid(JoinTickets.Generate().ToUpperInvariant() + "0"));
        var six = SessionCodeGenerator.Generate();
        // The code has six digits and no leading zero; asking for three digits is out of range.
        Assert.Matches("^[1-9][0-9]{5}$", six);
        Assert.Throws<ArgumentOutOfRangeException>(() => SessionCodeGenerator.Generate(3));
        // Each digit becomes its Korean number word, in two groups of three joined by a middle
        // dot. Any non-digit gives an empty string.
        Assert.Equal("일이삼 · 사오육", CodeReading.ToKorean("123456"));
        Assert.Equal("", CodeReading.ToKorean("12345a"));
    }

    [Fact]
    public void UnattendedPasswordsAndPeriodsAreChecked()
    {
        Assert.Contains("at least 8", UnattendedPasswords.Problem("short"));
        Assert.Equal("", UnattendedPasswords.Problem("long enough"));
        // 240 is accepted as it is, while 17 is replaced by UntilSwitchedOff.
        Assert.Equal(240, UnattendedPeriods.Accept(240));
        Assert.Equal(UnattendedPeriods.UntilSwitchedOff, UnattendedPeriods.Accept(17));
        var now = new DateTime(2026, 6, 22, 9, 0, 0, DateTimeKind.Local);
        // An end 33 hours after 09:00 falls on the next day at 18:00, so it is described as
        // tomorrow.
        Assert.Equal("until tomorrow at 18:00", UnattendedPeriods.Describe(new DateTimeOffset(now.AddDays(1).AddHours(9)), now));
    }
}
