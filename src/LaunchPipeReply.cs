/*
 * Replies the launch pipe can return: accepted, busy, or invalid.
 */
namespace BraviNia.Shared;

/// <summary>起動パイプの応答。</summary>
public enum LaunchPipeReply
{
    Ok,
    Busy,
    Invalid
}
