namespace BraviNia.Shared;

/// <summary>
/// Which name heads a client's group of devices: the contact first,
/// then the client's name, then who asked.
/// </summary>
public static class OwnerNames
{
    /// <summary>
    /// Clean cuts names to this many characters.
    /// </summary>
    public const int MaxLength = 100;

    /// <summary>
    /// Who a group of devices belongs to: the contact, then the
    /// client's name, then who asked for the work, then the user
    /// name; a dash when there is none of them.
    /// </summary>
    public static string For(string? contactName, string? clientName, string? requestedBy, string? userName)
    {
        if (!string.IsNullOrWhiteSpace(contactName))
        {
            // Only the first name present is used, trimmed; a name of only white space counts as
            // absent.
            return contactName.Trim();
        }
        if (!string.IsNullOrWhiteSpace(clientName))
        {
            return clientName.Trim();
        }
        if (!string.IsNullOrWhiteSpace(requestedBy))
        {
            return requestedBy.Trim();
        }
        if (!string.IsNullOrWhiteSpace(userName))
        {
            return userName.Trim();
        }
        // An em dash, not an empty string, so the heading is never blank.
        return "—";
    }

    /// <summary>
    /// True when the name over a group of devices is who the work
    /// was requested by: neither a contact nor a client name is
    /// known, but who asked is.
    /// </summary>
    public static bool IsRequested(string? contactName, string? clientName, string? requestedBy)
    {
        // Matches the case where For falls to the third name; when only the user name is known,
        // this is false.
        return string.IsNullOrWhiteSpace(contactName)
            && string.IsNullOrWhiteSpace(clientName)
            && !string.IsNullOrWhiteSpace(requestedBy);
    }

    /// <summary>
    /// What the engineer typed, made the name it will be: every run
    /// of white space becomes one space, and the name is cut to
    /// <see cref="MaxLength"/>.
    /// </summary>
    public static string Clean(string? typed)
    {
        // Splitting on null splits on all white space, so tabs and line breaks become single
        // spaces, and ends are dropped.
        string spaced = string.Join(' ', (typed ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cut can leave a trailing space, which is trimmed, so the result may be shorter than
        // MaxLength.
        return spaced.Length <= MaxLength ? spaced : spaced[..MaxLength].TrimEnd();
    }

    /// <summary>
    /// How like a name another one is, 0 to 2: 2 when the words are
    /// the same and in the same order, 1 when every word of the
    /// shorter appears among the longer's, 0 otherwise.
    /// </summary>
    public static int Likeness(string given, string candidate)
    {
        string[] a = Words(given), b = Words(candidate);
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }
        // "Lee, Ann" and "lee ann" score 2, because case and commas do not count; "Ann Lee"
        // against "Lee Ann" does not.
        if (a.SequenceEqual(b))
        {
            return 2;
        }
        // At equal length a is taken as the longer; the test is the same either way.
        var longer = a.Length > b.Length ? a : b;
        var shorter = a.Length > b.Length ? b : a;
        // Repeated words are not counted, so "Ann Ann" against "Ann Lee" scores 1.
        return shorter.All(w => longer.Contains(w)) ? 1 : 0;
    }

    private static string[] Words(string? s)
    {
        // Lower case, split on spaces, tabs, commas, full stops and
        // hyphens, so that a double-barrelled or "Last,First" name
        // still shares words with its shorter form.
        return (s ?? "").ToLowerInvariant()
            .Split([' ', '\t', ',', '.', '-'], StringSplitOptions.RemoveEmptyEntries);
    }
}
