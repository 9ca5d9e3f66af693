namespace BraviNia.Shared;

/// <summary>
/// How the engineer picks the person they are asking for when they
/// write a note: type "@" and a few letters, pick from the list.
/// </summary>
public static class MentionPick
{
    /// <summary>
    /// How far back from the caret to look for the "@". A mention is
    /// a few words; a longer trail of text means the "@" stopped
    /// being a mention some time ago.
    /// </summary>
    public const int MaxQuery = 40;

    /// <summary>
    /// Is the caret inside a mention that is being typed, and if so
    /// where does it start and what has been typed of the name so
    /// far? Walks back from the caret to the nearest "@" with no
    /// line break in between; an "@" with a space straight after it
    /// is not a mention.
    ///
    /// The caret matters: the text may be edited in the middle, not
    /// only at the end.
    /// </summary>
    public static (int At, string Query)? Typing(string text, int caret)
    {
        // A caret of 0 has nothing before it to be a mention; a caret past the end is not a place
        // in the text.
        if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length)
        {
            return null;
        }
        // The walk stops once more than MaxQuery characters lie between the "@" and the caret, so
        // with MaxQuery 40 an "@" 41 characters back is no longer found.
        for (int i = caret - 1; i >= 0 && caret - i - 1 <= MaxQuery; i--)
        {
            char ch = text[i];
            // A mention never spans lines: a break before any "@" ends the search.
            if (ch == '\n' || ch == '\r')
            {
                return null;
            }
            if (ch != '@')
            {
                continue;
            }
            // "mail@example.com" is not a mention.
            if (i > 0 && char.IsLetterOrDigit(text[i - 1]))
            {
                return null;
            }
            // With "hi @Ann" and the caret at 7, the "@" is at 3 and the query is "Ann"; with the
            // caret straight after the "@" the query is empty.
            string query = text.Substring(i + 1, caret - i - 1);
            // Only a space straight after the "@" turns it down; a space later, as in "@Ann Le",
            // is kept so that full names can be typed.
            return query.StartsWith(' ') ? null : (i, query);
        }
        return null;
    }

    /// <summary>
    /// Who the list shows: people on this ticket first, then
    /// everybody else, leaving out the engineer themselves.
    ///
    /// The query matches the start of the name or the start of any
    /// word in it.
    /// </summary>
    public static List<Choice> Matches(
        string query, IEnumerable<string> onTicket, IEnumerable<string> everybody, string me)
    {
        // Two groups: people on this ticket, then everybody. A name
        // already listed is not listed again.
        var seen = new List<string>();
        // Ticket people are walked first, so a name in both lists is marked as on the ticket.
        var groups = new[] { onTicket, everybody };
        var picked = new List<Choice>();
        for (int i = 0; i < groups.Length; i++)
        {
            foreach (string name in groups[i])
            {
                // A name is marked seen before it is tested, so a name that fails the query is
                // still not tested again from the second list.
                if (string.IsNullOrWhiteSpace(name) || name == me || seen.Contains(name))
                {
                    continue;
                }
                seen.Add(name);
                if (Fits(name, query))
                {
                    // The order of each input list is kept; nothing is sorted here.
                    picked.Add(new Choice(name, i == 0));
                }
            }
        }
        return picked;
    }

    /// <summary>
    /// Is this a name the query names? An empty query names
    /// everybody; otherwise the query must start the name, or, when
    /// it holds no space, start any word in it.
    /// </summary>
    private static bool Fits(string name, string query)
    {
        if (query.Length == 0 || name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A query with a space only matches from the start of the name, so "n Le" does not match
        // "Ann Lee" through its words.
        if (query.Contains(' '))
        {
            return false;
        }
        // Words are split on single spaces only, so "Ann Lee" matches "le" but a hyphenated part
        // does not start a word.
        return name.Split(' ').Any(w => w.StartsWith(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Put the chosen name in the text: replace the "@" and what
    /// was typed with "@Name ", and say where the caret should be -
    /// after the space, where the note continues.
    /// </summary>
    public static (string Text, int Caret) Insert(string text, int at, int caret, string name)
    {
        // The caret must lie at or after the "@" and within the text, as Typing gives them.
        string after = text.Substring(caret);
        // No second space is added when the text after the caret already starts with one.
        string pick = "@" + name + (after.StartsWith(' ') ? "" : " ");
        // The caret lands after a space either way: "hi @An|" with "Ann" gives "hi @Ann |", caret
        // 8; when a space already follows, the caret skips over it.
        return (text.Substring(0, at) + pick + after, at + pick.Length + (after.StartsWith(' ') ? 1 : 0));
    }

    /// <param name="OnTicket">
    /// Already on this ticket.
    /// </param>
    public readonly record struct Choice(string Name, bool OnTicket);
}
