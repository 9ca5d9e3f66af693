/*
 * Feeds hand-built SMBIOS tables to MachineIdentity.FromTables and checks the brand, model, serial
 * and chassis it derives. It then checks that the spec collector, the fingerprint and
 * HostJob.Start fall back or refuse on a platform that is not Windows. HostJob's environment block
 * must be sorted, null-separated and checked for bad names and values.
 */
using System.Text;
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class MachineFactsTests
{
    // One SMBIOS structure: type, length, handle, the formatted bytes, then its string-set.
    static byte[] Structure(byte type, byte[] formatted, params string[] strings)
    {
        // The length byte counts the 4-byte header plus the formatted area; a reader uses it to
        // find where the string-set starts.
        var bytes = new List<byte> { type, (byte)(4 + formatted.Length), 0, 0 };
        bytes.AddRange(formatted);
        foreach (var s in strings) { bytes.AddRange(Encoding.ASCII.GetBytes(s)); bytes.Add(0); }
        // With no strings, two zero bytes are still needed to end the string-set, so one extra
        // zero goes in before the final one.
        if (strings.Length == 0) bytes.Add(0);
        bytes.Add(0);
        return bytes.ToArray();
    }

    static byte[] SystemInfo(byte sku, params string[] strings)
    {
        // Bytes 0 to 3 after the header hold the string numbers for manufacturer, product, version
        // and serial. Offset 0x19 holds the SKU's string number, where 0 means none.
        var f = new byte[0x1B - 4];
        (f[0], f[1], f[2], f[3]) = (1, 2, 3, 4);   // manufacturer, product, version, serial
        f[0x19 - 4] = sku;
        return Structure(1, f, strings);
    }

    [Fact]
    public void FirmwareTablesGiveBrandModelSerialAndChassis()
    {
        var enclosure = Structure(3, [0, 10]);          // type at offset 5: notebook
        // The upper-case manufacturer becomes its short brand form and the version string becomes
        // the model. The placeholder serial is dropped, and chassis type 10 gives Laptop.
        var lenovo = SystemInfo(0, "LENOVO", "20XW", "ThinkPad X1", "To be filled by O.E.M.")
            .Concat(enclosure).Concat(Structure(127, [])).ToArray();
        Assert.Equal(new MachineIdentity.Facts("Lenovo", "ThinkPad X1", "", "Laptop"), MachineIdentity.FromTables(lenovo));

        // With SKU string 5 set and a generic product name, the SKU becomes the model. The
        // manufacturer is mapped to a short brand, and with no enclosure structure the chassis
        // stays empty.
        var noName = SystemInfo(5, "Hewlett-Packard", "System Product Name", "Rev 1", "CZC1234", "SKU-77");
        Assert.Equal(new MachineIdentity.Facts("HP", "SKU-77", "CZC1234", ""), MachineIdentity.FromTables(noName));

        // A structure shorter than its header ends the walk with what was found before it.
        var broken = SystemInfo(0, "Dynabook Inc.", "X40", "Rev 1", "0000000").Concat(new byte[] { 3, 2, 0, 0 }).ToArray();
        // The trailing structure claims length 2, which is below the 4-byte header, so the walk
        // stops there. The serial made of zeros is also dropped.
        Assert.Equal(new MachineIdentity.Facts("Dynabook", "X40", "", ""), MachineIdentity.FromTables(broken));
        Assert.Equal(MachineIdentity.Facts.None, MachineIdentity.Read());   // no firmware table here
    }

    [Fact]
    public void SpecAndFingerprintFallBackOffWindows()
    {
        var spec = SystemSpecCollector.Collect();
        Assert.Equal(Environment.ProcessorCount, spec.Cores);
        Assert.False(string.IsNullOrWhiteSpace(spec.Os));
        Assert.Equal("", spec.Make);
        Assert.Equal("", MachineFingerprint.Get());
    }

    [Fact]
    public void HostJobBuildsAnEnvironmentBlockAndNeedsWindows()
    {
        var block = new string(HostJob.BuildEnvironmentBlock(new Dictionary<string, string> { ["path"] = "/x", ["BN_A"] = "1" }));
        Assert.EndsWith("\0\0", block);
        var entries = block.TrimEnd('\0').Split('\0');
        // Entries must be sorted by name ignoring case, the order Windows expects for a process
        // environment block, and the block ends with two NULs.
        Assert.Equal(entries.OrderBy(e => e.Split('=')[0], StringComparer.OrdinalIgnoreCase), entries);
        Assert.Contains("BN_A=1", entries);
        Assert.EndsWith("=/x", Assert.Single(entries, e => e.StartsWith("path=", StringComparison.OrdinalIgnoreCase)));
        // A name holding '=' or a value holding a NUL is rejected, since either would break the
        // name=value\0 layout.
        Assert.Throws<ArgumentException>(() => HostJob.BuildEnvironmentBlock(new Dictionary<string, string> { ["A=B"] = "1" }));
        Assert.Throws<ArgumentException>(() => HostJob.BuildEnvironmentBlock(new Dictionary<string, string> { ["A"] = "1\0" }));
        Assert.Throws<PlatformNotSupportedException>(() => HostJob.Start("/bin/true", "/tmp"));
    }
}
