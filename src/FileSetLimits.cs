using System.Collections.Concurrent;

namespace BraviNia.Shared;

/// <summary>The limits on a send of more than one thing. One place for all of
/// them.</summary>
public static class FileSetLimits
{
    /// <summary>
    /// The receiver refuses an offer above either count or size limit, so the sender's plan stops
    /// at the same entry count.
    /// </summary>
    public const int MaxEntries = 20000;
    public const long MaxBytes = 5L * 1024 * 1024 * 1024;     // 5 GB
    /// <summary>.NET's copy buffer, and exactly the right size for one chunk.</summary>
    public const int ChunkSize = 64 * 1024;
    /// <summary>Small enough that a tree is worth fetching without asking first.</summary>
    public const long AutoFetchBytes = 50L * 1024 * 1024;

    // One copy, here, which both ends call.
    public static string Human(long b)
    {
        // Units are powers of 1024 with up to two decimals: 1,610,612,736 bytes shows as "1.5 GB".
        if (b >= 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024 * 1024):0.##} GB";
        if (b >= 1024 * 1024)         return $"{b / (1024.0 * 1024):0.##} MB";
        if (b >= 1024)                return $"{b / 1024.0:0.##} KB";
        return $"{b} B";
    }
}
