#nullable enable

namespace BraviNia.Shared;

/// <summary>Asks for a machine to be woken.</summary>
public sealed class WakeRequestMsg : Msg
{
    /// <summary>
    /// The machine to wake; another machine sends the packets, through WakeSendMsg.
    /// </summary>
    public string DeviceId { get; set; } = "";
}

/// <summary>Asks a machine to send wake packets to the given MAC addresses.</summary>
public sealed class WakeSendMsg : Msg
{
    /// <summary>
    /// Echoed back in WakeSentMsg to match the answer to this request.
    /// </summary>
    public string RequestId { get; set; } = "";
    public string ForMachine { get; set; } = "";
    /// <summary>
    /// Every address in the list is sent to; an empty list sends nothing.
    /// </summary>
    public List<string> Macs { get; set; } = new();
}

/// <summary>What the sending machine did: how many packets went, or why none did.</summary>
public sealed class WakeSentMsg : Msg
{
    /// <summary>
    /// When false, Packets is zero and Error says why.
    /// </summary>
    public bool Sent { get; set; }
    public int Packets { get; set; }
    public string RequestId { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>The outcome of a wake request, for the one who asked.</summary>
public sealed class WakeResultMsg : Msg
{
    public bool Sent { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Plain words for the one who asked, on success or failure.
    /// </summary>
    public string Message { get; set; } = "";
}
