/*
 * Tests the update runner, numeric version comparison, the outside-help message text and the
 * by-hand update script. Each test builds its own inputs and checks results with asserts, and no
 * state is shared between tests.
 */
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class UpdateTests
{
    [Fact]
    public void OfferOfAnOlderOrUnstampedVersionIsIgnored()
    {
        var reports = new List<UpdateReportMsg>();
        // The runner's current version is "2.5.0", and reports.Add collects every report so the
        // test can assert that none were sent.
        var runner = new UpdateRunner(Path.GetTempPath(), "https://localhost", "2.5.0", reports.Add, _ => { });
        runner.Offer(new UpdateRelease { Version = "2.4.9", Path = "/u/a.zip" });
        runner.Offer(new UpdateRelease { Version = "2.5.0", Path = "/u/a.zip" });
        runner.Offer(new UpdateRelease { Version = "1.0.0.0", Path = "/u/a.zip" });
        // An empty version is unstamped, so it is refused.
        runner.Offer(new UpdateRelease { Version = "", Path = "/u/a.zip" });
        Assert.Null(runner.Running);
        Assert.Empty(reports);
    }

    [Fact]
    public void VersionsCompareNumericallyAndUnstampedBuildsAreRefused()
    {
        Assert.True(AppVersion.Compare("1.10.0", "1.9.9") > 0);
        Assert.Equal(0, AppVersion.Compare("1.2", "1.2.0.0"));
        Assert.True(AppVersion.Compare("1.2.0.1", "1.2") > 0);
        Assert.False(AppVersion.IsStamped(""));
        Assert.False(AppVersion.IsStamped("1.0.0.0"));
        Assert.False(AppVersion.IsStamped("0.0.0.0"));
        Assert.False(AppVersion.IsStamped("beta"));
        Assert.True(AppVersion.IsStamped("2.5.1"));
    }

    [Fact]
    public void OutsideHelpTextCarriesTheGroupedCodeAndLifetime()
    {
        // " ab1-2c3 " is trimmed and upper-cased, keeping the hyphen in the Code line and dropping
        // it in the link (AB12C3).
        var text = OutsideHelpMessage.Text("https://help.example", " ab1-2c3 ", "Kim", "Lee", "Acme");
        Assert.Contains("Code: AB1-2C3", text);
        Assert.Contains($"within {(int)OutsiderAccess.Lifetime.TotalMinutes} minutes", text);
        Assert.Contains("https://help.example/guest/web#AB12C3", text);
        Assert.Contains("Lee from Acme is asking", text);
    }

    [Fact]
    public void ScriptByHandChecksTheSamePublisherAsTheAgent()
    {
        var script = UpdateByHand.Script("https://support.example.test/");
        // Single quotes are doubled to escape them inside a PowerShell single-quoted string.
        Assert.Contains($"$publisher = '{UpdateTrust.Publisher.Replace("'", "''")}'", script);
        // The trailing slash of the server address is dropped.
        Assert.Contains("$server = 'https://support.example.test'", script);
    }
}
