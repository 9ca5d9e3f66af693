/*
 * Three Msg subclasses: one empty, one holding a long and a bool, one two strings.
 */
namespace BraviNia.Shared;

public sealed class KeyFrameRequestMsg : Msg
{
}

public sealed class PictureAckMsg : Msg
{
    public long Frames { get; set; }

    public bool Scales { get; set; }
}

public sealed class ScriptAuditMsg : Msg
{
    public string Language { get; set; } = "";

    public string FirstLine { get; set; } = "";
}
