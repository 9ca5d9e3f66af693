namespace BraviNia.Shared;

/// <summary>What a person may say when they remove a computer. Chosen rather
/// than typed, so a reason is evidence and not the same sentence every time.
/// "Other" alone needs a note, because the note is what names it; a word already
/// on the list names itself.</summary>
public static class RemovalReasons
{
    public const string Other = "Other";

    /// <summary>What a removal's record may say.</summary>
    public static readonly string[] All =
        { "Upgraded", "Replaced", "Private device", "No longer a customer", Other };

    /// <summary>"" when the reason and note are acceptable; otherwise what is
    /// wrong with them, in the user's words.</summary>
    public static string Problem(string? reason, string? note)
    {
        // The reason must match a listed word exactly, case included; null counts as nothing
        // chosen.
        if (!All.Contains(reason ?? "")) return "Choose why the machine is being removed.";
        // "Other" needs at least three characters of note after trimming; the 500-character cap
        // counts untrimmed characters and applies to every reason.
        if (reason == Other && (note ?? "").Trim().Length < 3)
            return "Say why in the note — it is kept with the removal.";
        if ((note ?? "").Length > 500) return "The note is too long (500 characters at most).";
        return "";
    }
}
