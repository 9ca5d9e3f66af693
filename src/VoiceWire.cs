/*
 * Fixed voice wire parameters and microphone state names; each frame is 20 ms at 16 kHz.
 */
namespace BraviNia.Shared;

public static class VoiceWire
{

    public const int Rate = 16000;

    public const int FrameMs = 20;
    /// <summary>
    /// 16000 × 20 / 1000 gives 320 samples per frame.
    /// </summary>
    public const int FrameSamples = Rate * FrameMs / 1000;
}

public static class VoiceMic
{
    public const string Off = "off";

    public const string Asking = "asking";

    public const string On = "on";

    public const string Declined = "declined";

    public const string Unavailable = "unavailable";

    public const string Unattended = "unattended";
}
