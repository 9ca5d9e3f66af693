/*
 * Starts a program directly inside a new Windows job object that is set to end its processes when
 * the job handle closes, then lets callers query, minimize or end what runs in that job. Start
 * creates and configures the job. StartInJob passes the job to CreateProcessW through a
 * process-thread attribute list, so the child is a job member from its first instruction. The
 * HostJob instance holds the job handle. Its query and window methods match processes by name or
 * ID against the job with IsProcessInJob. Dispose closes the handle, which lets the kill-on-close
 * limit end any processes still in the job.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BraviNia.Shared;

internal sealed class HostJob : IDisposable
{
    /// <summary>
    /// Handle returned by CreateJobObjectW; closing it through Dispose is what the kill-on-close
    /// limit reacts to.
    /// </summary>
    private readonly SafeFileHandle _job;
    private const uint KillOnJobClose = 0x2000;
    private const int JobObjectBasicAccountingInformation = 1;
    private const int JobObjectExtendedLimitInformation = 9;
    private const nuint ProcThreadAttributeJobList = 0x0002000D;
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    private const int ShowMinNoActive = 7;

    private HostJob(SafeFileHandle job) => _job = job;

    /// <summary>
    /// Plain launch with no arguments, a visible window and the inherited environment.
    /// </summary>
    public static HostJob Start(string exe, string workingDirectory) =>
        Start(exe, workingDirectory, "", false);
    internal static HostJob Start(
        string exe,
        string workingDirectory,
        string arguments,
        bool createNoWindow,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // The job-list process attribute used by StartInJob needs Windows 10, so older systems are
        // refused before any handle is created.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10)) throw new PlatformNotSupportedException();
        var job = CreateJobObjectW(0, 0);
        try
        {
            if (job.IsInvalid) throw new Win32Exception();
            // Kill-on-close is the only limit set; without it, disposing this object would leave
            // the helper running.
            var limits = new ExtendedLimitInformation { LimitFlags = KillOnJobClose };
            if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits,
                    Marshal.SizeOf<ExtendedLimitInformation>()))
                throw new Win32Exception();
            StartInJob(job, Path.GetFullPath(exe), workingDirectory, arguments, createNoWindow, environment);
            return new HostJob(job);
        }
        catch
        {
            // Closing the job on any failure keeps the handle from leaking, and kill-on-close also
            // ends any process already placed in it.
            job.Dispose();
            throw;
        }
    }
    private static void StartInJob(
        SafeFileHandle job,
        string exe,
        string directory,
        string arguments,
        bool createNoWindow,
        IReadOnlyDictionary<string, string>? environment)
    {
        nuint size = 0;
        // This first call only asks for the list size and is expected to fail, so success is
        // judged by size rather than by the return value.
        InitializeProcThreadAttributeList(0, 1, 0, ref size);
        if (size == 0) throw new Win32Exception();
        // One allocation holds the attribute list followed by a pointer-sized slot for the job
        // handle. UpdateProcThreadAttribute keeps a pointer to that value, so it must stay valid
        // until CreateProcessW runs. The finally block frees both together.
        var attributes = Marshal.AllocHGlobal(checked(nint.Size + (nint)size));
        nint environmentBlock = 0;
        // Records whether DeleteProcThreadAttributeList is owed in finally.
        bool initialized = false;
        try
        {
            initialized = InitializeProcThreadAttributeList(attributes, 1, 0, ref size);
            if (!initialized) throw new Win32Exception();
            var handle = attributes + (nint)size;
            // The raw handle value goes into the slot; the job list holds exactly one handle, so
            // its size is nint.Size.
            Marshal.WriteIntPtr(handle, job.DangerousGetHandle());
            if (!UpdateProcThreadAttribute(attributes, 0, ProcThreadAttributeJobList, handle, (nuint)nint.Size, 0, 0))
                throw new Win32Exception();
            var startup = new StartupInfoEx { Size = Marshal.SizeOf<StartupInfoEx>(), Attributes = attributes };
            // The executable path is quoted so a path with spaces parses as one token, and
            // arguments are appended as given. CreateProcessW gets a StringBuilder because it may
            // write into the command-line buffer.
            var commandLine = new StringBuilder().Append('"').Append(exe).Append('"');
            if (arguments.Length != 0) commandLine.Append(' ').Append(arguments);
            var flags = ExtendedStartupInfoPresent | (createNoWindow ? CreateNoWindow : 0);
            // With no overrides the environment pointer stays zero, so the child inherits this
            // process's environment.
            if (environment is { Count: > 0 })
            {
                var block = BuildEnvironmentBlock(environment);
                // The block is UTF-16 at two bytes per char, hence the doubled byte count and the
                // Unicode-environment flag below.
                environmentBlock = Marshal.AllocHGlobal(checked(block.Length * 2));
                Marshal.Copy(block, 0, environmentBlock, block.Length);
                flags |= CreateUnicodeEnvironment;
            }
            if (!CreateProcessW(
                    exe,
                    commandLine,
                    0,
                    0,
                    false,
                    flags,
                    environmentBlock,
                    directory,
                    ref startup,
                    out var process))
                throw new Win32Exception();
            // The child is tracked through the job, not through these handles, so both are closed
            // at once.
            CloseHandle(process.Thread);
            CloseHandle(process.Process);
        }
        finally
        {
            if (environmentBlock != 0) Marshal.FreeHGlobal(environmentBlock);
            if (initialized) DeleteProcThreadAttributeList(attributes);
            Marshal.FreeHGlobal(attributes);
            // Keeps the SafeFileHandle reachable while its raw value sits in the attribute list,
            // so it cannot be finalized and closed during the call.
            GC.KeepAlive(job);
        }
    }

    /// <summary>
    /// Merges the current environment with the overrides into a Windows environment block. Each
    /// name=value entry ends in a null char, entries are sorted case-insensitively, and one more
    /// null closes the block. For example, a sole variable A=1 gives A=1\0\0, and an empty set
    /// gives two nulls. Names are compared ignoring case, so an override replaces an inherited
    /// value whose name differs only in case.
    /// </summary>
    internal static char[] BuildEnvironmentBlock(IReadOnlyDictionary<string, string> overrides)
    {
        var values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Non-string or empty-named entries are skipped rather than failing the launch.
            if (entry.Key is string name && !string.IsNullOrEmpty(name) && entry.Value is string value)
                values[name] = value;
        }
        foreach (var (name, value) in overrides)
        {
            // An '=' or null char in a name, or a null char in a value, would break the block's
            // entry boundaries, so such overrides throw.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(['=', '\0']) >= 0)
                throw new ArgumentException("환경 변수 이름이 올바르지 않습니다.", nameof(overrides));
            if (value.Contains('\0'))
                throw new ArgumentException("환경 변수 값에 널 문자를 넣을 수 없습니다.", nameof(overrides));
            values[name] = value;
        }
        var text = new StringBuilder();
        foreach (var (name, value) in values) text.Append(name).Append('=').Append(value).Append('\0');
        if (text.Length == 0) text.Append('\0');
        text.Append('\0');
        var block = new char[text.Length];
        text.CopyTo(0, block, 0, text.Length);
        return block;
    }

    /// <summary>
    /// Reads the job's active-process count from basic accounting information; throws
    /// Win32Exception if the query fails.
    /// </summary>
    public bool HasActiveProcesses
    {
        get
        {
            if (!QueryInformationJobObject(
                    _job, JobObjectBasicAccountingInformation, out var info,
                    Marshal.SizeOf<BasicAccountingInformation>(), 0))
                throw new Win32Exception();
            return info.ActiveProcesses != 0;
        }
    }
    /// <summary>
    /// Finds processes by name as Process.GetProcessesByName does, then checks each one for job
    /// membership. A process whose handle cannot be opened is skipped, but a failed membership
    /// check throws. Every Process object is disposed in finally, including after an early return.
    /// </summary>
    public bool HasProcess(string processName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        var processes = Process.GetProcessesByName(processName);
        try
        {
            foreach (var process in processes)
            {
                SafeProcessHandle handle;
                try { handle = process.SafeHandle; }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { continue; }
                if (!IsProcessInJob(handle, _job, out var member)) throw new Win32Exception();
                if (member && !process.HasExited) return true;
            }
            return false;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }
    /// <summary>
    /// Unlike HasProcess, a non-positive or missing ID and any lookup or membership failure all
    /// just yield false.
    /// </summary>
    public bool ContainsProcess(int processId)
    {
        if (processId <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            return IsProcessInJob(process.SafeHandle, _job, out var member) && member && !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Minimizes, without activating them, the visible and not-yet-minimized top-level windows of
    /// this job's processes with the given name, and returns how many it asked to minimize. Process
    /// IDs are gathered first, and the Process objects are disposed before windows are enumerated.
    /// Windows are collected during EnumWindows and minimized only afterward. ShowWindowAsync does
    /// not wait on the window, so the count reflects requests, not confirmed results.
    /// </summary>
    public int MinimizeWindows(string processName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        var owned = new HashSet<uint>();
        var processes = Process.GetProcessesByName(processName);
        try
        {
            foreach (var process in processes)
            {
                SafeProcessHandle handle;
                try { handle = process.SafeHandle; }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { continue; }
                if (IsProcessInJob(handle, _job, out var member) && member) owned.Add((uint)process.Id);
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        if (owned.Count == 0) return 0;
        var targets = new List<nint>();
        EnumWindows((window, _) =>
        {
            if (IsWindowVisible(window) && !IsIconic(window) &&
                GetWindowThreadProcessId(window, out var processId) != 0 && owned.Contains(processId))
                targets.Add(window);
            // Returning true keeps EnumWindows going over every top-level window.
            return true;
        }, 0);
        foreach (var window in targets) ShowWindowAsync(window, ShowMinNoActive);
        return targets.Count;
    }
    /// <summary>
    /// Returns at once when nothing is running. Otherwise it ends every process in the job with
    /// exit code 1. Termination completes asynchronously, so it then polls every 25 ms for up to
    /// two seconds until the active count reaches zero, and throws TimeoutException if processes
    /// remain.
    /// </summary>
    public void Terminate()
    {
        if (!HasActiveProcesses) return;
        if (!TerminateJobObject(_job, 1)) throw new Win32Exception();
        var timer = Stopwatch.StartNew();
        while (HasActiveProcesses)
        {
            if (timer.Elapsed >= TimeSpan.FromSeconds(2)) throw new TimeoutException("수신 프로세스 종료를 확인하지 못했습니다.");
            Thread.Sleep(25);
        }
    }
    public void Dispose() => _job.Dispose();

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint window, int command);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateJobObjectW(nint attributes, nint name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int type, ref ExtendedLimitInformation limits, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(SafeFileHandle job, int type, out BasicAccountingInformation info, int size, nint returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsProcessInJob(SafeProcessHandle process, SafeFileHandle job, out bool member);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(SafeFileHandle job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nuint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(
        nint list, int flags, nuint attribute, nint value, nuint size, nint previous, nint returned);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern bool CreateProcessW(
        string application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, nint environment, string directory, ref StartupInfoEx startup,
        out ProcessInformation process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Field order and widths must match the native extended limit structure, since
    /// SetInformationJobObject reads it using its marshaled size.
    /// </summary>
    private struct ExtendedLimitInformation
    {
        public long ProcessTimeLimit, JobTimeLimit;
        public uint LimitFlags;
        public nuint MinWorkingSet, MaxWorkingSet;
        public uint ActiveProcessLimit;
        public nuint Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong Reads, Writes, Other, ReadBytes, WriteBytes, OtherBytes;
        public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }
    private struct BasicAccountingInformation
    {
        public long TotalUserTime, TotalKernelTime, PeriodUserTime, PeriodKernelTime;
        public uint PageFaults, TotalProcesses, ActiveProcesses, TerminatedProcesses;
    }
    private struct ProcessInformation { public nint Process, Thread; public uint ProcessId, ThreadId; }
    /// <summary>
    /// Size is set to this struct's marshaled size so that CreateProcessW reads the extended
    /// fields, including Attributes.
    /// </summary>
    private struct StartupInfoEx
    {
        public int Size;
        public nint Reserved, Desktop, Title;
        public uint X, Y, Width, Height, XChars, YChars, FillAttribute, Flags;
        public ushort ShowWindow, ReservedSize;
        public nint ReservedData, StandardInput, StandardOutput, StandardError, Attributes;
    }
}
