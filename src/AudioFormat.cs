/*
 * Byte code for 16-bit PCM audio, which has the value one.
 */
namespace BraviNia.Shared;

public static class AudioFormat
{
    public const byte Pcm16 = 1;
}
