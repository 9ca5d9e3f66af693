/*
 * Checks small shared helpers one example at a time: masking in diagnostic reports, ticket sort
 * keys, mention picking, ClipLedger batching, chime WAV headers, code links, removal reasons and
 * splitting a support request.
 */
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class HelperTests
{
    [Fact]
    public void DiagnosticReportMasksSecretsAndCodes()
    {
        var secret = SessionSecrets.Generate();
        // The message holds a six-digit code and a fresh secret, and the report must carry
        // neither; HostOnly keeps only host and port and gives null for text that is not a URL.
        var report = DiagnosticReport.Build(new DiagnosticInfo("App", "2.1", DateTimeOffset.UnixEpoch, "E1",
            "code 123456 secret " + secret + "\nnext", "", DiagnosticReport.HostOnly("https://broker.test:8443/x?k=1") ?? ""));
        Assert.DoesNotContain(secret, report);
        Assert.DoesNotContain("123456", report);
        Assert.Contains("오류 코드: E1", report);
        Assert.Contains("서버: broker.test:8443", report);
        // The sixth argument is empty, so that label must not appear.
        Assert.DoesNotContain("오류 종류", report);
        Assert.Null(DiagnosticReport.HostOnly("not a url"));
    }

    [Fact]
    public void TicketSortParsesTogglesAndFallsBack()
    {
        // Unknown keys fall back to "updated:desc". Toggling a new column starts it ascending, and
        // toggling the current ascending column flips it.
        Assert.Equal("updated:desc", TicketSort.Of("nonsense"));
        Assert.Equal(("number", true), TicketSort.Parse("newest"));
        Assert.Equal("subject:asc", TicketSort.Toggle("updated:desc", "subject"));
        Assert.Equal("subject:desc", TicketSort.Toggle("subject:asc", "subject"));
        Assert.Equal("▼", TicketSort.Arrow("priority", "priority"));
    }

    [Fact]
    public void MentionPickFindsTheQueryMatchesAndInsertsTheName()
    {
        // With the caret at 9 in "hello @an", the @ is at 6 and the query is "an". An @ right
        // after a letter, or a line break after the @, gives null.
        Assert.Equal((6, "an"), MentionPick.Typing("hello @an", 9));
        Assert.Null(MentionPick.Typing("mail@an", 7));
        Assert.Null(MentionPick.Typing("@\nan", 4));
        var picks = MentionPick.Matches("le", new[] { "Ann Lee", "Me" }, new[] { "Leo", "Ann Lee", "Me" }, "Me");
        // "Ann Lee" is in both lists and comes once, flagged true, ahead of "Leo", which is only
        // in the second; "Me" does not contain "le".
        Assert.Equal(new[] { new MentionPick.Choice("Ann Lee", true), new MentionPick.Choice("Leo", false) }, picks);
        // The span 3..6 ("@an") becomes "@Ann Lee", and the caret lands at 12, past the space that
        // follows.
        Assert.Equal(("hi @Ann Lee more", 12), MentionPick.Insert("hi @an more", 3, 6, "Ann Lee"));
    }

    [Fact]
    public void ClipLedgerAddsUpQuietSpellsAndReportsFailuresAlone()
    {
        var lines = new List<(bool, int, long, string?)>();
        using var ledger = new ClipLedger(TimeSpan.FromMinutes(5), (m, t, c, e) => lines.Add((m, t, c, e)));
        ledger.Note(true, 10);
        ledger.Note(true, 5);
        ledger.Note(false, 3, "denied");
        ledger.Note(false, 7);
        ledger.Flush();
        ledger.Flush();
        // Successes 10 and 5 add up to one (2, 15) line. The "denied" failure is reported ahead of
        // that total, the later failure after it, and the second Flush adds nothing.
        Assert.Equal(new (bool, int, long, string?)[] { (false, 1, 3, "denied"), (true, 2, 15, null), (false, 1, 7, null) }, lines);
    }

    [Fact]
    public void SoundsLinksRemovalsAndRequestsKeepTheirRules()
    {
        var ding = Chimes.Ding();
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(ding, 0, 4));
        // The RIFF size field counts the bytes after its first 8; read through BitConverter, which
        // follows the host's byte order.
        Assert.Equal(ding.Length - 8, BitConverter.ToInt32(ding, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(Chimes.Ring(), 8, 4));

        // The code goes in the fragment on the site's root, the page path is dropped, and a code
        // with a letter gives null.
        Assert.Equal("https://web.test/#c=123456", WebLinks.BuildCodeLink(new Uri("https://web.test/app/page"), "123456"));
        Assert.Null(WebLinks.BuildCodeLink(new Uri("https://web.test/"), "12345a"));

        Assert.Contains("Choose why", RemovalReasons.Problem("nope", ""));
        Assert.Contains("Say why", RemovalReasons.Problem(RemovalReasons.Other, " a "));

        // The first line is the subject; CRLF becomes \n and a blank line parts the title from the
        // description.
        var (subject, details) = SupportRequest.Words("Screen froze\r\nat login", "It happened twice");
        Assert.Equal("Screen froze", subject);
        Assert.Equal("Screen froze\nat login\n\nIt happened twice", details);
    }
}
