/*
 * Codec name strings, plus a flag byte that marks key frames.
 */
namespace BraviNia.Shared;

public static class VideoCodec
{
    public const string JpegTiles = "jpeg-tiles";
    public const string H264 = "h264";
}

public static class VideoFlags
{
    public const byte KeyFrame = 1;
}
