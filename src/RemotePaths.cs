namespace BraviNia.Shared;

/// <summary>Folders a sender names on the receiving machine.</summary>
public static class RemotePaths
{
    /// <summary>
    /// Whether a folder is named only as a placeholder, such as "&lt;Desktop&gt;" or "%DOWNLOADS%", for the
    /// receiver to resolve; an older client cannot. False for "" and for real paths.
    /// </summary>
    public static bool IsSentinel(string? dir)
    {
        var d = (dir ?? "").Trim();
        return d.Length > 2 && ((d[0] == '<' && d[^1] == '>') || (d[0] == '%' && d[^1] == '%'));
    }
}
