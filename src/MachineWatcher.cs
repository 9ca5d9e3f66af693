/*
 * Samples a Windows host's CPU, memory, disk, network and process figures on a one-second timer
 * and hands each MachineSample to a caller-supplied callback. Set(true) seeds baselines through
 * Prime and Baseline, then each timer Tick calls Read under a shared lock. Read turns the
 * differences from the stored previous counters into percentages and rates, then stores the new
 * counters for the next call. Disk figures come from a PDH query owned by the nested Pdh class,
 * processes from one NtQuerySystemInformation snapshot, owners from process tokens, and network
 * profiles from the network list COM interfaces, cached between refreshes. Set(false) tears down
 * the timer and query and clears the per-process caches.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace BraviNia.Shared;

/// <summary>Samples host performance once a second while someone watches Monitoring.</summary>
public sealed class MachineWatcher : IDisposable
{
    /// <summary>One process as the system's process list gives it.</summary>
    /// <param name="Pid">Windows process identifier.</param>
    /// <param name="Name">Image name as reported by the kernel.</param>
    /// <param name="Created">Process creation time in Windows file-time ticks.</param>
    /// <param name="Times">Kernel plus user CPU time in 100-nanosecond units.</param>
    /// <param name="PrivateBytes">Private bytes exposed by the operating system.</param>
    /// <param name="Threads">Number of execution threads owned by the process.</param>
    private readonly record struct Proc(int Pid, string Name, long Created, long Times, long PrivateBytes, int Threads);

    /// <summary>
    /// Fills a caller-allocated buffer for the process-information class below; a buffer that is
    /// too small returns STATUS_INFO_LENGTH_MISMATCH with the needed size, which ReadProcesses uses
    /// to grow.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int returnLength);

    /// <summary>
    /// Returns cumulative idle, kernel and user times for all processors; kernel time includes idle
    /// time, which is why Read subtracts idle from the kernel-plus-user total to get busy time.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint h);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int cls, nint info, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertSidToStringSid(nint sid, out nint str);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupAccountSid(string? system, nint sid, StringBuilder name, ref int nameLen,
        StringBuilder domain, ref int domainLen, out int use);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhOpenQuery(string? source, nint user, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhAddEnglishCounter(nint query, string path, nint user, out nint counter);
    [DllImport("pdh.dll")] private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll")] private static extern int PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);
    /// <summary>
    /// Called twice by BusiestDiskActive: once with a zero buffer to learn the size, then with a
    /// buffer of that size.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref int bufferSize, out int itemCount, nint items);
    [DllImport("pdh.dll")] private static extern int PdhCloseQuery(nint query);

    /// <summary>Time between host samples while monitoring is open.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private const int SystemProcessInformation = 5;
    private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x8;
    private const int TokenUser = 1;
    private const uint PDH_FMT_DOUBLE = 0x200;
    private const uint PDH_FMT_NOCAP100 = 0x8000;
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

    /// <summary>
    /// COM interop maps methods by position, so every interface below lists its methods in the
    /// native vtable order, including ones this class never calls such as SetName; removing or
    /// reordering one would make calls land on the wrong method.
    /// </summary>
    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkListManager
    {
        IEnumNetworks GetNetworks(int flags);
    }

    [ComImport, Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IEnumNetworks
    {
        [return: MarshalAs(UnmanagedType.Interface)] object NewEnum();
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so the loops can stop on any nonzero result instead
        /// of catching an exception.
        /// </summary>
        [PreserveSig] int Next(int celt, out INetwork item, out int fetched);
    }

    [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetwork
    {
        [return: MarshalAs(UnmanagedType.BStr)] string GetName();
        void SetName([MarshalAs(UnmanagedType.BStr)] string name);
        [return: MarshalAs(UnmanagedType.BStr)] string GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
        Guid GetNetworkId();
        int GetDomainType();
        IEnumNetworkConnections GetNetworkConnections();
        void GetTimeCreatedAndConnected(out uint createdLow, out uint createdHigh, out uint connectedLow, out uint connectedHigh);
        short IsConnectedToInternet();
        short IsConnected();
        int GetConnectivity();
        int GetCategory();
    }

    [ComImport, Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IEnumNetworkConnections
    {
        [return: MarshalAs(UnmanagedType.Interface)] object NewEnum();
        [PreserveSig] int Next(int celt, out INetworkConnection item, out int fetched);
    }

    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkConnection
    {
        INetwork GetNetwork();
        short IsConnectedToInternet();
        short IsConnected();
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
    }

    /// <summary>
    /// Receives each sample on the timer thread, outside the lock; exceptions it throws are
    /// swallowed by Tick.
    /// </summary>
    private readonly Action<MachineSample> _send;
    private System.Threading.Timer? _timer;
    private readonly object _lock = new();
    /// <summary>
    /// Counts ticks since the last start; odd counts include the process list, so processes are
    /// read every other second, starting with the first tick.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Set while Read runs inside Tick, so an overlapping timer callback returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Per-process CPU time from the previous process read, keyed by PID plus creation time so a
    /// reused PID never inherits an old baseline.
    /// </summary>
    private readonly Dictionary<(int Pid, long Created), long> _prevProcTimes = new();
    /// <summary>
    /// Filled lazily and pruned with the same stale keys as _prevProcTimes; _sidNames, by contrast,
    /// is kept across stops.
    /// </summary>
    private readonly Dictionary<(int Pid, long Created), string> _owners = new();
    private readonly Dictionary<string, string> _sidNames = new();
    /// <summary>
    /// Previous raw counters that Read subtracts from; Baseline seeds them and every Read
    /// overwrites them.
    /// </summary>
    private long _prevIdle, _prevKernel, _prevUser, _prevStamp, _prevProcStamp;
    private long _prevNetIn, _prevNetOut, _prevNetStamp;
    private Pdh? _pdh;
    /// <summary>
    /// Cached network profiles, and the TickCount64 value when they were read.
    /// </summary>
    private List<NetworkProfile>? _networks;
    private long _networksAt;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must hold the struct size before GlobalMemoryStatusEx is called, as Read does.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length, MaximumLength;
        public nint Buffer;
    }

    /// <summary>
    /// Read with PtrToStructure at each entry, so field order and sizes must follow the native
    /// record exactly even though ReadProcesses uses only a few fields; pointer-sized fields use
    /// nint and nuint so the layout holds in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_PROCESS_INFORMATION
    {
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public UNICODE_STRING ImageName;
        public int BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize, VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage;
        public nuint PrivatePageCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE
    {
        /// <summary>
        /// Sequential layout pads after the 4-byte status, so the double sits at offset 8 as in the
        /// native value.
        /// </summary>
        public uint CStatus;
        public double doubleValue;
    }

    /// <summary>
    /// Owns one PDH query with three counters: per-disk idle time for all instances, plus total
    /// read and write rates. Read uses it only after Collect succeeds.
    /// </summary>
    private sealed class Pdh : IDisposable
    {
        private nint _query;
        public nint Idle, Read, Write;

        public static Pdh Open()
        {
            var p = new Pdh();
            // A failed open throws, so Prime leaves _pdh null and samples carry no disk figures.
            if (PdhOpenQuery(null, 0, out p._query) != 0)
            {
                throw new InvalidOperationException("PdhOpenQuery");
            }

            // English counter names keep this identical on every Windows language.
            PdhAddEnglishCounter(p._query, @"\PhysicalDisk(*)\% Idle Time", 0, out p.Idle);
            PdhAddEnglishCounter(p._query, @"\PhysicalDisk(_Total)\Disk Read Bytes/sec", 0, out p.Read);
            PdhAddEnglishCounter(p._query, @"\PhysicalDisk(_Total)\Disk Write Bytes/sec", 0, out p.Write);
            // Rate counters need two collections before they produce a value; this first one lets
            // the next Collect yield real numbers.
            PdhCollectQueryData(p._query);
            return p;
        }

        /// <summary>
        /// Returns false once disposed or when collection fails, and Read then skips all disk
        /// fields.
        /// </summary>
        public bool Collect() => _query != 0 && PdhCollectQueryData(_query) == 0;

        /// <summary>Bytes per second for a non-instance counter.</summary>
        public double Value(nint counter)
        {
            if (counter == 0)
            {
                return 0;
            }

            // Errors and counter statuses above 1 give 0, and negative values are floored at 0.
            return PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE, out _, out var v) != 0 || v.CStatus > 1
                ? 0
                : Math.Max(0, v.doubleValue);
        }

        /// <summary>Percentage active of the busiest non-_Total disk, or -1 if unsupported here.</summary>
        public double BusiestDiskActive()
        {
            if (Idle == 0)
            {
                return -1;
            }

            var size = 0;
            // The first call passes a zero buffer only to learn the needed size; any result other
            // than PDH_MORE_DATA means there is nothing to read, which gives -1.
            if (PdhGetFormattedCounterArray(Idle, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out var n, 0) != PDH_MORE_DATA || size <= 0)
            {
                return -1;
            }

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (PdhGetFormattedCounterArray(Idle, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out n, buffer) != 0)
                {
                    return -1;
                }

                // PDH_FMT_COUNTERVALUE_ITEM_W: name pointer, then the counter value aligned to 8:
                // its 4-byte status, and the value 8 bytes after that.
                var status0 = (nint.Size + 7) & ~7;
                var value = status0 + 8;
                // With 8-byte or 4-byte pointers alike the status sits at 8, the value at 16, and
                // each item takes 24 bytes.
                var stride = value + 8;
                var busiest = -1d;
                for (var i = 0; i < n; i++)
                {
                    var item = buffer + (i * stride);
                    var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                    var status = (uint)Marshal.ReadInt32(item, status0);
                    // _Total is skipped so the result is the busiest single disk rather than an
                    // average across disks; statuses above 1 are skipped as invalid.
                    if (name == "_Total" || status > 1)
                    {
                        continue;
                    }

                    var idle = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, value));
                    // NOCAP100 lets idle exceed 100, so the clamp maps idle 103.5 to 0% active and
                    // idle 27.0 to 73% active; busiest starts at -1, which stays the result when
                    // no disk instance qualifies.
                    busiest = Math.Max(busiest, Math.Clamp(100 - idle, 0, 100));
                }

                return busiest;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void Dispose()
        {
            // Repeated Dispose is harmless: the handle is zeroed after closing, and Collect then
            // returns false.
            if (_query != 0)
            {
                PdhCloseQuery(_query);
                _query = 0;
            }
        }
    }

    /// <summary>Creates a monitor that reports samples through the supplied callback.</summary>
    public MachineWatcher(Action<MachineSample> send) => _send = send;

    /// <summary>True while the background sampling timer is enabled.</summary>
    public bool Running { get { lock (_lock) return _timer != null; } }

    /// <summary>
    /// Starts or stops 1-second sampling; a new process window seeds its CPU baseline
    /// so the first sent sample already carries real percentages.
    /// </summary>
    public void Set(bool on)
    {
        lock (_lock)
        {
            // A call that asks for the current state does nothing, so Dispose after a stop is
            // harmless.
            if (on == (_timer != null))
            {
                return;
            }

            if (!on)
            {
                // _sidNames and the CPU, network and disk baseline fields are kept; the next start
                // reseeds the baselines through Prime.
                _timer!.Dispose();
                _timer = null;
                _pdh?.Dispose();
                _pdh = null;
                _prevProcTimes.Clear();
                _owners.Clear();
                return;
            }

            // Resetting the count makes the first tick odd, so the first sample after a start
            // includes processes, measured against the baseline Prime just took.
            _tick = 0;
            Prime();
            // The first callback fires one Interval after the start, which gives the baseline a
            // full second to accrue.
            _timer = new System.Threading.Timer(_ => Tick(), null, Interval, Interval);
        }
    }

    public void Dispose() => Set(false);

    /// <summary>Primes the CPU delta so the first monitor sample is a real 1-second reading.</summary>
    public void Prime()
    {
        lock (_lock)
        {
            if (_pdh == null)
            {
                // Any failure to open PDH leaves disk sampling off until a later Prime succeeds.
                try { _pdh = Pdh.Open(); } catch { _pdh = null; }
            }

            Baseline();
        }
    }

    private void Baseline()
    {
        // Seeds every previous-value field that Read subtracts from, so the first Read measures
        // the time since this call rather than since boot.
        GetSystemTimes(out _prevIdle, out _prevKernel, out _prevUser);
        _prevStamp = _prevProcStamp = _prevNetStamp = Environment.TickCount64;
        (_prevNetIn, _prevNetOut) = NetBytes();
        _pdh?.Collect();
        // Only CPU-time baselines are stored here; owners are resolved later, when Read first sees
        // each process.
        foreach (var p in ReadProcesses())
        {
            _prevProcTimes[(p.Pid, p.Created)] = p.Times;
        }
    }

    private void Tick()
    {
        MachineSample? sample = null;
        // A tick that comes while a sample is still being read is skipped here, not queued on the lock.
        if (Volatile.Read(ref _busy)) return;
        lock (_lock)
        {
            // Skip this beat instead of queueing behind a slow sample.
            if (_timer == null || _busy)
            {
                return;
            }

            _busy = true;
            try
            {
                // Read runs inside the lock, so two callers never update the previous-value fields
                // at once; an exception drops this sample, but the finally still clears _busy.
                sample = Read(++_tick % 2 == 1);
            }
            catch
            {
                sample = null;
            }
            finally
            {
                _busy = false;
            }
        }

        // The callback runs after the lock is released, so a slow receiver does not hold up Set or
        // Prime; its exceptions are swallowed so the timer keeps firing.
        if (sample != null)
        {
            try
            {
                _send(sample);
            }
            catch
            {
            }
        }
    }

    /// <summary>Takes one sample of the host; the process list only when asked for.</summary>
    public MachineSample Read(bool withProcesses)
    {
        // TickCount64 is milliseconds since boot, which is why it also serves as the uptime.
        var now = Environment.TickCount64;
        var m = new MachineSample
        {
            Ts = DateTimeOffset.UtcNow,
            LogicalProcessors = Environment.ProcessorCount,
            UptimeSeconds = now / 1000
        };

        GetSystemTimes(out var idle, out var kernel, out var user);
        var idled = idle - _prevIdle;
        var elapsed = kernel - _prevKernel + (user - _prevUser);
        // Example: deltas of kernel 6,000,000, user 2,000,000 and idle 4,000,000 give elapsed
        // 8,000,000 and busy 4,000,000, so 50%. A zero or negative elapsed delta gives 0.
        m.CpuPercent = elapsed > 0 ? Math.Clamp(100.0 * (elapsed - idled) / elapsed, 0, 100) : 0;
        (_prevKernel, _prevIdle, _prevUser, _prevStamp) = (kernel, idle, user, now);

        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref mem))
        {
            // Example: 17,179,869,184 total bytes gives 16,384 MB, and used is total minus
            // available. If the call fails, both fields keep their defaults.
            m.MemoryTotalMb = (long)(mem.ullTotalPhys / (1024 * 1024));
            m.MemoryUsedMb = (long)((mem.ullTotalPhys - mem.ullAvailPhys) / (1024 * 1024));
        }

        if (_pdh != null && _pdh.Collect())
        {
            // A -1 from BusiestDiskActive passes through unchanged, meaning no per-disk data.
            m.DiskActivePercent = _pdh.BusiestDiskActive();
            m.DiskReadBytesPerSec = (long)_pdh.Value(_pdh.Read);
            m.DiskWriteBytesPerSec = (long)_pdh.Value(_pdh.Write);
        }

        var (bytesIn, bytesOut) = NetBytes();
        // Elapsed time is floored at 1 ms so there is never a division by zero; e.g. 1,250,000
        // more bytes received over 1,000 ms gives 1,250,000 bytes per second. A negative
        // difference, as when an adapter drops out of the sum, is reported as 0.
        var secs = Math.Max(0.001, (now - _prevNetStamp) / 1000.0);
        m.NetReceiveBytesPerSec = Math.Max(0, (long)((bytesIn - _prevNetIn) / secs));
        m.NetSendBytesPerSec = Math.Max(0, (long)((bytesOut - _prevNetOut) / secs));
        (_prevNetIn, _prevNetOut, _prevNetStamp) = (bytesIn, bytesOut, now);

        // Network profiles are refreshed at most every five seconds.
        if (_networks == null || now - _networksAt >= 5000)
        {
            // ReadNetworks catches its own exceptions, so a failed read replaces the cache with an
            // empty or partial list until the next refresh.
            _networks = ReadNetworks();
            _networksAt = now;
        }

        m.Networks = _networks;

        // The snapshot is taken on every call because the counts are always reported; the
        // per-process list and its CPU math run only when withProcesses is set.
        var procs = ReadProcesses();
        // PID 0 is the idle entry and is not counted as a process, but its threads still go into
        // the thread total.
        m.ProcessCount = procs.Count(p => p.Pid != 0);
        m.ThreadCount = procs.Sum(p => p.Threads);

        if (withProcesses)
        {
            // Converts the milliseconds since the last process read to 100-nanosecond units and
            // scales them by processor count, so 100% means every processor busy; e.g. 1,000 ms on
            // 8 processors gives 80,000,000, and a process that used 20,000,000 units shows 25%.
            var interval = Math.Max(1, (now - _prevProcStamp) * 10_000.0) * Environment.ProcessorCount;
            var seen = new HashSet<(int, long)>();
            var list = new List<ProcessSample>(procs.Count);
            foreach (var p in procs)
            {
                if (p.Pid == 0)
                {
                    continue; // synthetic idle process
                }

                var key = (p.Pid, p.Created);
                // Keys seen in this snapshot are collected so that baselines of exited processes
                // can be pruned below.
                seen.Add(key);
                var cpu = _prevProcTimes.TryGetValue(key, out var b)
                    ? Math.Clamp(100.0 * (p.Times - b) / interval, 0, 100)
                    : 0.0; // new process: no baseline yet
                _prevProcTimes[key] = p.Times;

                // Each process instance is looked up once; an empty result is cached too, so a
                // process whose token cannot be read is not retried.
                if (!_owners.TryGetValue(key, out var owner))
                {
                    _owners[key] = owner = OwnerOf(p.Pid);
                }

                list.Add(new ProcessSample
                {
                    Pid = p.Pid,
                    Name = p.Name,
                    CpuPercent = Math.Round(cpu, 1),
                    // Private bytes only: shared working set double-counts across processes.
                    MemoryKb = p.PrivateBytes / 1024,
                    User = owner
                });
            }

            // ToList copies the stale keys first, because the dictionary cannot be modified while
            // its keys are being enumerated.
            foreach (var stale in _prevProcTimes.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                _prevProcTimes.Remove(stale);
                _owners.Remove(stale);
            }

            // Only process reads move this stamp, so between process reads the interval spans
            // about two ticks.
            _prevProcStamp = now;
            m.Processes = list;
        }

        return m;
    }

    private static List<Proc> ReadProcesses()
    {
        var list = new List<Proc>(300);
        // Starts at 512 KiB; on a mismatch the buffer grows to the larger of double its size or
        // the reported need plus 64 KiB, since processes can start between calls. After six failed
        // attempts, or on any other error status, an empty list is returned.
        var size = 1 << 19; // grows on STATUS_INFO_LENGTH_MISMATCH
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQuerySystemInformation(SystemProcessInformation, buf, size, out var needed);
                if (status == STATUS_INFO_LENGTH_MISMATCH)
                {
                    size = Math.Max(size * 2, needed + 65536);
                    continue;
                }

                if (status != 0)
                {
                    return list;
                }

                long offset = 0;
                while (true)
                {
                    // Entries form a chain inside the buffer: each NextEntryOffset is relative to
                    // the current entry, and 0 marks the last one.
                    var e = Marshal.PtrToStructure<SYSTEM_PROCESS_INFORMATION>(buf + (nint)offset);
                    var pid = (int)e.UniqueProcessId;
                    // ImageName.Length counts bytes, so it is halved to get UTF-16 characters;
                    // entries without a name buffer are labelled by PID.
                    var name = e.ImageName.Buffer != 0 && e.ImageName.Length > 0
                        ? Marshal.PtrToStringUni(e.ImageName.Buffer, e.ImageName.Length / 2) ?? ""
                        : pid == 0 ? "System Idle Process" : "System";
                    list.Add(new Proc(pid, name,
                        e.CreateTime, e.UserTime + e.KernelTime,
                        e.WorkingSetPrivateSize > 0 ? e.WorkingSetPrivateSize : (long)e.PrivatePageCount,
                        (int)e.NumberOfThreads));
                    if (e.NextEntryOffset == 0)
                    {
                        break;
                    }

                    offset += e.NextEntryOffset;
                }

                return list;
            }
            finally
            {
                // The buffer is freed on every path, including the retry continue, before the next
                // allocation.
                Marshal.FreeHGlobal(buf);
            }
        }

        return list;
    }

    private string OwnerOf(int pid)
    {
        // PID 4 is answered directly, without opening the process.
        if (pid == 4)
        {
            return "SYSTEM";
        }

        // Every failure on the way to a SID yields an empty owner; each handle and buffer is
        // released in its own finally.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == 0)
        {
            return "";
        }

        try
        {
            if (!OpenProcessToken(h, TOKEN_QUERY, out var token))
            {
                return "";
            }

            try
            {
                // This call has no buffer and only reports the required size, which the second
                // call then fills.
                GetTokenInformation(token, TokenUser, 0, 0, out var size);
                if (size <= 0)
                {
                    return "";
                }

                var info = Marshal.AllocHGlobal(size);
                try
                {
                    if (!GetTokenInformation(token, TokenUser, info, size, out _))
                    {
                        return "";
                    }

                    // The SID pointer points into info, so it is used before info is freed in the
                    // finally below.
                    var sidPtr = Marshal.ReadIntPtr(info); // TOKEN_USER.User.Sid
                    if (!ConvertSidToStringSid(sidPtr, out var sidStr))
                    {
                        return "";
                    }

                    string sid;
                    try
                    {
                        // The string SID is the key for _sidNames, so one account lookup serves
                        // every process of the same user.
                        sid = Marshal.PtrToStringUni(sidStr) ?? "";
                    }
                    finally
                    {
                        LocalFree(sidStr);
                    }

                    if (_sidNames.TryGetValue(sid, out var cached))
                    {
                        return cached;
                    }

                    var name = new StringBuilder(256);
                    var domain = new StringBuilder(256);
                    var nameLen = name.Capacity;
                    var domainLen = domain.Capacity;
                    // Only the account name is returned, without the domain.
                    var resolved = LookupAccountSid(null, sidPtr, name, ref nameLen, domain, ref domainLen, out _)
                        ? name.ToString()
                        : ""; // unresolvable SID: empty, and cached too
                    _sidNames[sid] = resolved;
                    return resolved;
                }
                finally
                {
                    Marshal.FreeHGlobal(info);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>Sum of bytes received/sent over operational adapters other than loopback and tunnels.</summary>
    private static (long Received, long Sent) NetBytes()
    {
        long rx = 0, tx = 0;
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not Up, and loopback and tunnel adapters, are left out. An
                // adapter whose statistics throw adds nothing, and a failure while listing
                // adapters returns the totals gathered so far.
                if (n.OperationalStatus != OperationalStatus.Up
                    || n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                try
                {
                    var s = n.GetIPStatistics();
                    rx += s.BytesReceived;
                    tx += s.BytesSent;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return (rx, tx);
    }

    /// <summary>Why the last read of the network profiles failed, or null if it succeeded.</summary>
    public static string? NetworkError { get; private set; }

    /// <summary>
    /// Connected networks with their Windows profile.
    /// INetworkListManager is the same COM interface Network and Sharing Center uses,
    /// so the category matches what the user sees in Windows settings.
    /// </summary>
    private static List<NetworkProfile> ReadNetworks()
    {
        var networks = new List<NetworkProfile>();
        object? manager = null;
        try
        {
            // The class is looked up at run time, so a system without it returns an empty list
            // without setting an error.
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (type == null)
            {
                return networks;
            }

            manager = Activator.CreateInstance(type);
            if (manager == null)
            {
                return networks;
            }

            // Adapter names keyed by GUID: connections refer to adapters by identifier only.
            var adapters = new Dictionary<Guid, NetworkInterface>();
            // Interfaces whose Id does not parse as a GUID are left out, and a failure while
            // listing them leaves the map empty, so connections then match nothing.
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (Guid.TryParse(n.Id, out var id))
                    {
                        adapters[id] = n;
                    }
                }
            }
            catch
            {
            }

            var all = ((INetworkListManager)manager).GetNetworks(1); // NLM_ENUM_NETWORK_CONNECTED
            try
            {
                // Networks are fetched one at a time; enumeration stops at the first nonzero
                // HRESULT or an empty fetch.
                while (all.Next(1, out var net, out var fetched) == 0 && fetched == 1 && net != null)
                {
                    try
                    {
                        var category = net.GetCategory();
                        var names = new List<string>();
                        var addresses = new List<string>();
                        var conns = net.GetNetworkConnections();
                        try
                        {
                            while (conns.Next(1, out var conn, out var f) == 0 && f == 1 && conn != null)
                            {
                                try
                                {
                                    // A connection whose adapter is not in the map is skipped, and
                                    // the finally still releases it.
                                    if (!adapters.TryGetValue(conn.GetAdapterId(), out var adapter))
                                    {
                                        continue;
                                    }

                                    // A network reached through several connections lists each
                                    // adapter name and each address only once.
                                    if (!names.Contains(adapter.Name))
                                    {
                                        names.Add(adapter.Name);
                                    }

                                    foreach (var a in AddressesOf(adapter))
                                    {
                                        if (!addresses.Contains(a))
                                        {
                                            addresses.Add(a);
                                        }
                                    }
                                }
                                finally
                                {
                                    ReleaseCom(conn);
                                }
                            }
                        }
                        finally
                        {
                            ReleaseCom(conns);
                        }

                        // GetName is called while net is still held, since net is released in the
                        // finally.
                        networks.Add(new NetworkProfile
                        {
                            Name = net.GetName(),
                            Category = category switch { 1 => "Private", 2 => "Domain", _ => "Public" },
                            Adapter = string.Join(", ", names),
                            Address = string.Join(", ", addresses)
                        });
                    }
                    finally
                    {
                        ReleaseCom(net);
                    }
                }
            }
            finally
            {
                ReleaseCom(all);
            }

            // A successful pass clears the previous error; on an exception, the networks gathered
            // before it are still returned.
            NetworkError = null;
        }
        catch (Exception ex)
        {
            NetworkError = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            // The manager is released whether or not enumeration succeeded.
            ReleaseCom(manager);
        }

        return networks;
    }

    /// <summary>
    /// Releases a runtime-callable wrapper right away instead of waiting for finalization; null,
    /// non-COM objects and release errors are ignored.
    /// </summary>
    internal static void ReleaseCom(object? o)
    {
        try
        {
            if (o != null && Marshal.IsComObject(o))
            {
                Marshal.ReleaseComObject(o);
            }
        }
        catch
        {
        }
    }

    private static IEnumerable<string> AddressesOf(NetworkInterface a)
    {
        IList<IPAddress> all;
        try
        {
            all = a.GetIPProperties().UnicastAddresses.Select(u => u.Address).ToList();
        }
        catch
        {
            yield break;
        }

        // IPv4 addresses are preferred; IPv6 addresses, minus link-local ones, are used only when
        // an adapter has no IPv4 address. An adapter whose properties throw yields no addresses.
        var v4 = all.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToList();
        var addresses = v4.Count > 0 ? v4 : all.Where(x => x.AddressFamily == AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal).ToList();
        foreach (var x in addresses)
        {
            yield return x.ToString();
        }
    }
}
