#nullable enable
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

/// <summary>
/// A live watch of one machine's health. <c>On=false</c> stops it; so does
/// the socket dropping. Carries only counters and names already on the screen,
/// and no command.
/// </summary>
public sealed class WatchMachineMsg : Msg
{
    /// <summary>
    /// False stops the watch; the same DeviceId then needs a new message with On set to start it
    /// again.
    /// </summary>
    public bool On { get; set; }
    public string DeviceId { get; set; } = "";
}

/// <summary>
/// Sent once when a watch begins, to say whether the run switch matters for this
/// machine. Sent once, not with every sample: it will not change while the watch is
/// running.
/// </summary>
public sealed class WatchRunMsg : Msg
{
    /// <summary>
    /// True when the run switch matters for this machine; the console can keep it for the whole
    /// watch, since it is sent once.
    /// </summary>
    public bool On { get; set; }
}

/// <summary>
/// One read of the machine's health, sent back while a watch is running.
/// </summary>
public sealed class WatchSampleMsg : Msg
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Starts as an empty sample rather than null, so a message read without one still has a Sample
    /// to look at.
    /// </summary>
    public MachineSample Sample { get; set; } = new();
}

/// <summary>Tells the console a watch has stopped, and why.</summary>
public sealed class WatchEndedMsg : Msg
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Free text for the console to show; empty when no reason was given.
    /// </summary>
    public string Reason { get; set; } = "";
}

/// <summary>
/// One machine's own reading of its own health. Every field is something the OS
/// already reports: there is no collection of contents, no network capture, and no
/// per-process detail beyond a name and a few numbers.
/// </summary>
public sealed class MachineSample
{
    /// <summary>
    /// When the machine took this reading, by the machine's own clock.
    /// </summary>
    public DateTimeOffset Ts { get; set; }
    /// <summary>
    /// Whole-machine CPU, unlike ProcessSample.CpuPercent, which is a share of one CPU.
    /// </summary>
    public double CpuPercent { get; set; }
    public int LogicalProcessors { get; set; }
    /// <summary>
    /// Used and total are both in megabytes, so their ratio gives the share in use: 4096 of 16384
    /// is 25%.
    /// </summary>
    public long MemoryUsedMb { get; set; }
    public long MemoryTotalMb { get; set; }
    /// <summary>
    /// Rates per second, not running totals, so each sample stands on its own.
    /// </summary>
    public long DiskReadBytesPerSec { get; set; }
    public long DiskWriteBytesPerSec { get; set; }
    public long NetReceiveBytesPerSec { get; set; }
    public long NetSendBytesPerSec { get; set; }
    public long UptimeSeconds { get; set; }
    public int ProcessCount { get; set; }
    public int ThreadCount { get; set; }
    /// <summary>
    /// Null when the machine sent no process list, which is different from an empty list.
    /// </summary>
    public List<ProcessSample>? Processes { get; set; }

    /// <summary>
    /// Networks this machine is attached to, each named and categorised by the
    /// machine's own record of them.
    /// </summary>
    public List<NetworkProfile>? Networks { get; set; }

    /// <summary>How busy the disk is: busy time over available time, 0-100. A disk can
    /// be saturated and still move data at a modest rate because each request is small.
    /// <c>-1</c> when the OS gives no counter for it, so an old agent's sample still
    /// reads as what it was.</summary>
    public double DiskActivePercent { get; set; } = -1;
}

/// <summary>
/// One network the machine is attached to right now: its name and the way the OS
/// has classified it.
///
/// <see cref="Category"/> is one of <c>Private</c>, <c>Public</c>,
/// <c>DomainAuthenticated</c>, or <c>Unknown</c>. <see cref="Adapter"/> is
/// the adapter's friendly name (<c>Ethernet 2</c>, <c>Wi-Fi</c>), and
/// <see cref="Address"/> is the IPv4 address on it.
/// </summary>
public sealed class NetworkProfile
{
    /// <summary>
    /// Category is a plain string rather than an enum, so a value outside the four listed still
    /// deserializes.
    /// </summary>
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Adapter { get; set; } = "";
    public string Address { get; set; } = "";
}

/// <summary>
/// One busy process: pid, the CPU it uses (a share of one CPU — can pass 100 on a
/// multi-core machine), the memory it holds, its name and its user.
/// </summary>
public sealed class ProcessSample
{
    /// <summary>
    /// Pid can be reused by the OS, so it is only meaningful together with Name within one sample.
    /// </summary>
    public int Pid { get; set; }
    public double CpuPercent { get; set; }
    /// <summary>
    /// Kilobytes here, while MachineSample memory is in megabytes.
    /// </summary>
    public long MemoryKb { get; set; }
    public string Name { get; set; } = "";
    public string User { get; set; } = "";
}
