using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// The one fact that identifies "this computer" to the server even across a full reinstall: a hash
/// of the firmware UUID and the OS installation GUID.
/// </summary>
public static class MachineFingerprint
{
    private static string? _cached;

    /// <summary>
    /// The stable id ("" when none could be obtained). Case-normalised so a value that differs only
    /// in hex casing is still the same machine, and hashed so the identity is a fixed opaque string
    /// and neither raw value is sent.
    /// </summary>
    public static string Get()
    {
        // Cached for the process lifetime, including an empty result, so PowerShell runs at most
        // once on success.
        if (_cached != null) return _cached;
        var parts = new List<string>();
        var (uuid, machineGuid) = ReadIdentifiers();
        // The UUID is upper-cased here, but the whole string is lower-cased again before hashing,
        // so casing never changes the hash.
        if (IsUsable(uuid)) parts.Add("smbios:" + uuid!.Trim().ToUpperInvariant());
        if (!String.IsNullOrWhiteSpace(machineGuid)) parts.Add("machineguid:" + machineGuid!.Trim());
        // "" rather than a hash of nothing.
        if (parts.Count == 0) return _cached = "";

        // Prefixes keep a value from one source from matching the same value from the other; with
        // only one readable value the hash still comes from that one.
        var material = String.Join("|", parts).ToLowerInvariant();
        // Example: SHA-256 gives 64 hex characters, of which the first 32 are kept.
        return _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..32];
    }

    /// <summary>
    /// Whether a firmware UUID is a real one: not blank, not all zeros or all F's, and not a known
    /// placeholder.
    /// </summary>
    private static bool IsUsable(string? uuid)
    {
        if (String.IsNullOrWhiteSpace(uuid)) return false;
        var u = uuid!.Trim().Trim('{', '}').ToUpperInvariant();
        // Shorter than 32 characters cannot hold a full UUID.
        if (u.Length < 32) return false;
        var digits = u.Replace("-", "");
        if (digits.All(c => c == '0') || digits.All(c => c == 'F')) return false;
        return u != "03000200-0400-0500-0006-000700080009" // the generic SMBIOS placeholder
            && u != "00000000-0000-0000-0000-000000000000"
            && u != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
    }

    // The firmware UUID and the OS installation GUID, read in one PowerShell call. Windows only; an
    // unreadable or unsupported platform just contributes nothing.
    private static (string? uuid, string? machineGuid) ReadIdentifiers()
    {
        if (!OperatingSystem.IsWindows()) return (null, null);
        var stdout = RunQuiet("powershell",
            "-NoProfile -NonInteractive -Command \"$u=''; try { $u=(Get-CimInstance Win32_ComputerSystemProduct).UUID } catch {}; $g=''; try { $g=(Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Cryptography').MachineGuid } catch {}; Write-Output $u; Write-Output $g\"");
        if (stdout == null) return (null, null);
        // Line one is the UUID and line two the GUID; a missing line gives null.
        var lines = stdout.Split('\n').Select(l => l.Trim()).ToArray();
        return (lines.ElementAtOrDefault(0), lines.ElementAtOrDefault(1));
    }

    // Run a command and capture its output without spawning a visible window. Returns null when the
    // process cannot be started or does not finish in time; a process that runs too long is killed.
    private static string? RunQuiet(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (p == null) return null;
            // Output is read while waiting so a full pipe cannot block the child, and a child that
            // never closes it cannot block the wait; standard error is redirected but never read.
            var stdout = p.StandardOutput.ReadToEndAsync();
            // Eight seconds; the kill takes the whole process tree.
            if (!p.WaitForExit(8000))
            {
                try { p.Kill(true); } catch { }
                return null;
            }
            // Only the end is trimmed, so a blank first line (no UUID) keeps its place.
            return stdout.Result.TrimEnd();
        }
        catch { return null; }
    }
}
