namespace BraviNia.Shared;

/// <summary>
/// The visit code a technician sends a guest: one form for codes however they were typed, and how
/// long a code lasts.
/// </summary>
public static class OutsiderAccess
{
    /// <summary>How long a code works, once.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>Letters and digits only, upper case: spaces, dashes and dots typed in it go.</summary>
    public static string Clean(string? code)
        => string.Concat((code ?? "").Where(char.IsAsciiLetterOrDigit)).ToUpperInvariant();

    /// <summary>The code in groups of three joined by dashes, for reading it out: "ABC-123".</summary>
    public static string Format(string code)
        => string.Join("-", code.Chunk(3).Select(g => new string(g)));
}
