using System.Runtime.InteropServices;
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// Builds the system specifications that a host snapshot sends alongside its
/// hardware identity and inventory.
///
/// The registry's product name still reads "Windows 10" on Windows 11, so the
/// name is corrected to "Windows 11" when the build number is 22000 or above.
/// </summary>
public static class SystemSpecCollector
{
    /// <summary>
    /// Collects processor model, physical memory, operating system name, and
    /// total physical storage from live Windows APIs.
    /// </summary>
    public static SystemSpec Collect()
    {
        // Every field after this point is filled on a best-effort basis. If one source fails, only
        // that field stays unset or falls back, and collection carries on.
        var s = new SystemSpec { Cores = Environment.ProcessorCount };

        try { s.Cpu = ReadCpuName(); } catch { /* leave unset on P/Invoke failure */ }
        if (string.IsNullOrWhiteSpace(s.Cpu))
            s.Cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";

        try { s.Os = ReadOsName(); } catch { /* leave unset on P/Invoke failure */ }
        if (string.IsNullOrWhiteSpace(s.Os))
            s.Os = Environment.OSVersion.VersionString;

        try
        {
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref ms))
                s.RamMb = (int)(ms.ullTotalPhys / (1024UL * 1024UL));
        }
        catch { /* leave unset on P/Invoke failure */ }

        try
        {
            // Report the root of the Windows drive, not the current user's directory.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (!string.IsNullOrEmpty(root))
            {
                var d = new DriveInfo(root);
                if (d.IsReady)
                {
                    // Whole GiB are rounded down, so a 499.9 GiB disk reports as 499.
                    s.DiskTotalGb = (int)(d.TotalSize / (1024L * 1024L * 1024L));
                    s.DiskFreeGb  = (int)(d.AvailableFreeSpace / (1024L * 1024L * 1024L));
                }
            }
        }
        catch { /* leave unset on I/O failure */ }

        try
        {
            var id = MachineIdentity.Read();
            s.Make   = id.Make;
            s.Model  = id.Model;
            s.Serial = id.Serial;
            s.Chassis= id.Chassis;
        }
        catch { /* ignore — identity is best-effort enrichment */ }

        return s;
    }

    // --- Windows P/Invoke ---

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint   dwLength;
        public uint   dwMemoryLoad;
        public ulong  ullTotalPhys;
        public ulong  ullAvailPhys;
        public ulong  ullTotalPageFile;
        public ulong  ullAvailPageFile;
        public ulong  ullTotalVirtual;
        public ulong  ullAvailVirtual;
        public ulong  ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// HKEY_LOCAL_MACHINE is a predefined handle. The unchecked cast to int sign-extends it the
    /// same way the native headers do.
    /// </summary>
    static readonly IntPtr HKEY_LOCAL_MACHINE = new(unchecked((int)0x80000002));
    /// <summary>
    /// KEY_READ opens the key for reading only.
    /// </summary>
    const int KEY_READ = 0x20019;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyEx(IntPtr key, string subKey, int options, int sam, out IntPtr result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegQueryValueEx(IntPtr key, string name, int reserved, out int type, byte[] data, ref int dataLen);

    [DllImport("advapi32.dll")]
    static extern int RegCloseKey(IntPtr key);

    static string ReadCpuName() =>
        ReadRegString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");

    /// <summary>
    /// What to call the operating system: the registry's product name, turned
    /// into "Windows 11" when the build number says so, followed by the
    /// release and the build.
    /// </summary>
    static string ReadOsName()
    {
        if (!OperatingSystem.IsWindows()) return "";
        var product = ReadRegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        if (string.IsNullOrWhiteSpace(product)) return "";
        var release = ReadRegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        if (string.IsNullOrWhiteSpace(release))
            release = ReadRegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");

        int.TryParse(ReadRegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"), out var build);
        // The product name is changed only when both the build and the text agree, so a name that
        // is already correct stays as it is.
        if (build >= 22000 && product.Contains("Windows 10"))
            product = product.Replace("Windows 10", "Windows 11");

        var os = new List<string> { product.Trim() };
        if (!string.IsNullOrWhiteSpace(release)) os.Add(release.Trim());
        var name = string.Join(' ', os);
        // A build that is missing or unreadable parses to 0, and then no "(build)" suffix is
        // added.
        return build > 0 ? $"{name} ({build})" : name;
    }

    static string ReadRegString(string subKey, string name)
    {
        if (!OperatingSystem.IsWindows()) return "";
        if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, subKey, 0, KEY_READ, out var hKey) != 0) return "";
        try
        {
            // Values that do not fit in 512 bytes make the query fail, and this returns "" for
            // them.
            var buf = new byte[512];
            int len = buf.Length;
            if (RegQueryValueEx(hKey, name, 0, out _, buf, ref len) != 0) return "";
            // REG_SZ is UTF-16; len includes a trailing null.
            return Encoding.Unicode.GetString(buf, 0, Math.Max(0, len - 2)).Trim('\0', ' ');
        }
        finally { RegCloseKey(hKey); }
    }
}
