using System.Reflection;

namespace BraviNia.Shared;

/// <summary>
/// This build's version, and the rules for comparing versions offered by the server.
/// </summary>
public static class AppVersion
{
    /// <summary>The version stamped on this build; "" when it has none.</summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// Whether a version is a released one: an unstamped build reads as "" or a default number
    /// (0.0.0.0 or 1.0.0.0) and is refused.
    /// </summary>
    public static bool IsStamped(string? v)
        => Version.TryParse(v, out var parsed)
            && Normal(parsed) != new Version(1, 0, 0, 0) && Normal(parsed) != new Version(0, 0, 0, 0);

    /// <summary>Numeric, part by part; a missing or unreadable part counts as 0.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = (a ?? "").Split('.');
        var y = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long p = i < x.Length && long.TryParse(x[i], out var u) ? u : 0;
            long q = i < y.Length && long.TryParse(y[i], out var w) ? w : 0;
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    /// <summary>How a version is shown: "version 1.2.3", or "unstamped build".</summary>
    public static string Label(string? v) => IsStamped(v) ? "version " + v : "unstamped build";

    private static Version Normal(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
