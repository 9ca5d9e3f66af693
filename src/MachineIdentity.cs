using System.Runtime.InteropServices;
using System.Text;

namespace BraviNia.Shared;

/// <summary>Stable machine identity from SMBIOS/DMI — {make, model, serial}.
///   SMBIOS is the hardware table every motherboard carries; unlike hostnames or
///   freeform "owner" strings, the same physical machine reports the same
///   values across full installs, updates AND the OS's cleanup-style "reset".</summary>
public static class MachineIdentity
{
    /// <summary>
    /// Empty strings mean a value was absent or was filtered out as filler; None is the result when
    /// no table could be read.
    /// </summary>
    public sealed record Facts(string Make, string Model, string Serial, string Chassis)
    {
        public static readonly Facts None = new("", "", "", "");
    }

    private static Facts? _cached;

    public static Facts Read()
    {
        if (_cached != null) return _cached;
        // A failure is cached as None too, so the firmware tables are read at most once per
        // process, even after an exception.
        try { return _cached = OperatingSystem.IsWindows() ? FromTables(RawTables()) : Facts.None; }
        catch { return _cached = Facts.None; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, nint buffer, uint size);

    /// <summary>The raw RSMB SMBIOS table, without the RawSMBIOSData header.</summary>
    private static byte[] RawTables()
    {
        const uint RSMB = 0x52534D42; // 'RSMB', big-endian, the SMBIOS provider signature
        // Calling with a null buffer and zero size returns the size needed. A size of zero, or one
        // above 4 MiB, is treated as no table.
        uint size = GetSystemFirmwareTable(RSMB, 0, nint.Zero, 0);
        if (size is 0 or > 4 * 1024 * 1024) return [];
        nint p = Marshal.AllocHGlobal(checked((int)size));
        try
        {
            uint n = GetSystemFirmwareTable(RSMB, 0, p, size);
            // The second call can report a different size than the first; any result larger than
            // the buffer is discarded rather than copied.
            if (n == 0 || n > size) return [];
            byte[] all = new byte[n];
            Marshal.Copy(p, all, 0, (int)n);
            // RawSMBIOSData header: Used20CallingMethod, MajorVersion,
            // MinorVersion, DmiRevision, Length — the table bytes follow.
            if (all.Length < 8) return [];
            // The Length field at offset 4 is clamped to the bytes actually returned, so a header
            // claiming more than arrived cannot read past the array.
            int len = Math.Clamp(BitConverter.ToInt32(all, 4), 0, all.Length - 8);
            return all.AsSpan(8, len).ToArray();
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    public static Facts FromTables(byte[] t)
    {
        string make = "", sys = "", version = "", serial = "", board = "", chassis = "";
        int i = 0;
        while (i + 4 <= t.Length)
        {
            byte type = t[i];
            int len = t[i + 1];
            // A formatted area shorter than the 4-byte header, or running past the end, ends the
            // walk and keeps whatever was found so far.
            if (len < 4 || i + len > t.Length) break;             // malformed — stop
            var strings = StringsAfter(t, i + len, out int next);
            // String reference byte at offset `off` → the string, or "".
            string S(int off) => off < len && t[i + off] is > 0 and var n && n <= strings.Count ? strings[n - 1] : "";
            if (type == 1)                                        // System Information
            {
                make = S(0x04);                                   // manufacturer
                sys = S(0x05);                                    // product name
                version = S(0x06);                                // version
                serial = S(0x07);                                 // serial number
                if (len > 0x19) board = S(0x19);                  // SKU number
            }
            else if (type == 3 && len > 5 && chassis.Length == 0) // System Enclosure
                chassis = ChassisName(t[i + 5] & 0x7F);
            // Type 127 still had its strings skipped, but nothing after it is read.
            if (type == 127) break;                               // end-of-table
            i = next;
        }
        (make, sys, version, board) = (Tidy(make), Tidy(sys), Tidy(version), Tidy(board));
        var brand = Brand(make);
        // Lenovo carries the model in the version field; others in the product name.
        var model = brand == "Lenovo" && version.Length > 0 ? version
                  : sys.Length > 0 ? sys : board;                 // others: name; else SKU
        return new(brand, model, Tidy(serial), chassis);
    }

    /// <summary>Formatted strings following a structure's formatted area: a
    ///   double-NUL-terminated string-set ("\0\0" alone = no strings).
    ///   <paramref name="next"/> is the position right after the structure's string-set.</summary>
    private static List<string> StringsAfter(byte[] t, int start, out int next)
    {
        var list = new List<string>();
        int p = start;
        // An empty string-set is exactly two NULs; checking it first keeps the loop from reading
        // an empty first string.
        if (p + 1 < t.Length && t[p] == 0 && t[p + 1] == 0) { next = p + 2; return list; }
        while (p < t.Length)
        {
            int end = Array.IndexOf(t, (byte)0, p);
            // An unterminated string at the end of the buffer is dropped and the walk ends at the
            // buffer's end.
            if (end < 0) { next = t.Length; return list; }
            list.Add(Encoding.ASCII.GetString(t, p, end - p));
            p = end + 1;
            // A NUL right after a string's terminator is the second NUL of the pair that closes
            // the set.
            if (p < t.Length && t[p] == 0) { next = p + 1; return list; }   // the double NUL
        }
        next = t.Length;
        return list;
    }

    // Filler values OEMs ship in fields customers were expected to fill —
    // matched case-insensitively after trimming.
    private static readonly string[] Placeholders =
        ["to be filled by o.e.m.", "to be filled by oem", "default string",
         "system product name", "system manufacturer", "system version",
         "system serial number", "not applicable", "not specified", "none", "oem", "o.e.m.",
         "invalid", "chassis serial number", "base board serial number",
         "0", "123456789", "1234567890", "xxxxxxxx"];

    /// <summary>Drop control bytes and filler values; a serial that is
    ///   effectively empty is no serial.</summary>
    private static string Tidy(string s)
    {
        var t = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (t.Length == 0 || Placeholders.Contains(t.ToLowerInvariant())) return "";
        // All-one-character serials ("0000…", "FFFF…") are unfilled hardware, not ids.
        if (t.All(c => c == t[0] && (c is '0' or 'F' or 'X' || c == ' '))) return "";
        // Values are cut to 80 characters so an oversized field cannot grow the identity without
        // bound.
        return t.Length <= 80 ? t : t[..80];
    }

    /// <summary>Normalize the many spellings of one vendor to one brand name —
    ///   stable identity must not depend on how a BIOS spells itself.</summary>
    public static string Brand(string make)
    {
        var m = make.ToLowerInvariant();
        if (m.Length == 0) return "";
        if (m.StartsWith("dell")) return "Dell";
        if (m.StartsWith("hp") || m.StartsWith("hewlett")) return "HP";
        if (m.StartsWith("lenovo")) return "Lenovo";
        if (m.StartsWith("asus")) return "ASUS";
        if (m.StartsWith("acer")) return "Acer";
        if (m.StartsWith("micro-star") || m == "msi") return "MSI";
        if (m.StartsWith("gigabyte")) return "Gigabyte";
        if (m.StartsWith("samsung")) return "Samsung";
        // Both prefixes reach this branch, so the inner test picks which brand name is returned.
        if (m.StartsWith("toshiba") || m.StartsWith("dynabook")) return m.StartsWith("dynabook") ? "Dynabook" : "Toshiba";
        if (m.StartsWith("apple")) return "Apple";
        if (m == "microsoft corporation") return "Microsoft";
        if (m.StartsWith("intel")) return "Intel";
        if (m.StartsWith("mecer")) return "Mecer";
        // An unrecognized manufacturer is returned as given, keeping its original casing.
        return make;
    }

    /// <summary>SMBIOS Chassis Types → a human "desktop" / "laptop".</summary>
    public static string ChassisName(int type) => type switch
    {
        3 or 4 or 5 or 6 or 7 or 15 or 16 or 24 or 35 or 36 => "Desktop",        // desktop, tower, space-saving, mini
        8 or 9 or 10 or 14 or 30 or 31 or 32 => "Laptop",                         // portable / convertible / tablet
        17 or 23 or 25 or 28 => "Server",
        13 => "All-in-one",
        _ => "",
    };
}
