/*
 * Checks the identity helpers. The device identity is created once and then read back. Machine
 * pins classify a peer's key against a stored record. Download file names, a given person's
 * details and owner names are validated and put into a standard form.
 */
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class IdentityTests
{
    [Fact]
    public void DeviceIdentityIsCreatedOnceAndKept()
    {
        var first = DeviceIdentity.LoadOrCreate();
        Assert.Equal(32, first.DeviceId.Length);
        Assert.Equal(first.DeviceId, DeviceIdentity.LoadOrCreate().DeviceId);
    }

    [Fact]
    public void PinsTellFirstTimeMatchesChangedAndUnsigned()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var pins = new MachinePins(path);
        // Before anything is remembered, a real key gives FirstTime and an empty key gives
        // NoIdentity, which is kept apart from a null key (Unsigned, later).
        Assert.Equal(MachinePins.Verdict.FirstTime, pins.Check("d1", "PC", "Ann", "key1").Verdict);
        Assert.Equal(MachinePins.Verdict.NoIdentity, pins.Check("d1", "PC", "Ann", "").Verdict);
        pins.Remember("d1", "PC", "Ann", "key1");
        // A new MachinePins on the same path sees the saved pin, and the match ignores the case of
        // machine and user names. A different device id and key under the same names reads as
        // Changed.
        var again = new MachinePins(path);
        Assert.Equal(MachinePins.Verdict.Matches, again.Check("d1", "pc", "ann", "key1").Verdict);
        Assert.Equal(MachinePins.Verdict.Changed, again.Check("d2", "PC", "Ann", "key2").Verdict);
        Assert.Equal(MachinePins.Verdict.Unsigned, again.Check("d1", "PC", "Ann", null).Verdict);
    }

    [Fact]
    public void DownloadNamesGivePeopleAndOwnersTheirForms()
    {
        Assert.True(DownloadIdentity.IsSlug("acme-it"));
        Assert.False(DownloadIdentity.IsSlug("-acme"));
        Assert.Equal("acme", DownloadIdentity.SlugFromFileName("/tmp/" + DownloadIdentity.FileNameFor("acme")));
        Assert.Equal("acme", DownloadIdentity.SlugFromConsoleFileName("/tmp/acme-console (2).exe"));
        Assert.True(DownloadIdentity.IsGuestFileName("BraviNia-Guest (3).exe"));

        Assert.Equal("Type your surname.", GivenPerson.Problem("Ann", " ", "a@b.c"));
        Assert.Contains("does not look right", GivenPerson.Problem("Ann", "Lee", "nope"));
        // Remaking a person with the same names, an email differing only in case and spaces, and
        // the previous person keeps the id. A changed first name gives a new id.
        var ann = GivenPerson.Make("Ann", "Lee", " ANN@x.org ", null);
        Assert.Equal(ann.Id, GivenPerson.Make("Ann", "Lee", "ann@x.org", ann).Id);
        Assert.NotEqual(ann.Id, GivenPerson.Make("Anne", "Lee", "ann@x.org", ann).Id);
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        ann.Save(folder);
        Assert.Equal(ann.Name, GivenPerson.Load(folder)!.Name);

        // Here the first argument that is not blank wins, trimmed. When every argument is blank,
        // the result is an em dash.
        Assert.Equal("Acme", OwnerNames.For(" ", " Acme ", "Bob", "user"));
        Assert.Equal("—", OwnerNames.For(null, "", " ", null));
        Assert.True(OwnerNames.IsRequested("", null, "Bob"));
    }
}
