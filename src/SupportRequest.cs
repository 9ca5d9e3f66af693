namespace BraviNia.Shared;

/// <summary>
/// Shapes a support request before it is shown to the person being helped:
/// a one-line headline and the details under it.
///
/// The headline is the first line of the subject. When the subject runs over
/// more than one line, or its first line is longer than SubjectMax, the whole
/// subject is carried into the details ahead of what was typed there, so no
/// word is lost; a headline longer than SubjectMax is cut and ends in an
/// ellipsis.
/// </summary>
public static class SupportRequest
{
    /// <summary>Longest headline carried across.</summary>
    public const int SubjectMax = 80;

    /// <summary>
    /// The two parts of a support request as they are offered to the helper.
    /// </summary>
    /// <param name="subject">what the person typed first — the headline</param>
    /// <param name="details">what they typed after it</param>
    public static (string Subject, string Details) Words(string? subject, string? details)
    {
        var s = (subject ?? "").Replace("\r", "").Trim();
        var d = (details ?? "").Replace("\r", "").Trim();

        // First line only. A multi-line subject (someone pastes a stack trace into
        // the subject box — it happens) would otherwise show up as a taller-than-
        // one-line headline in the support dialog. The rest folds under details,
        // separated by a blank line so it reads as one document.
        var headline = s.Split('\n', StringSplitOptions.None)[0].Trim();
        // The second test is true when the subject had more than one line, because headline is
        // then shorter than the trimmed subject.
        var folded   = headline.Length > SubjectMax || headline.Length < s.Length;
        if (folded)                      // Prepend when something moved out or is cut below.
            d = d.Length == 0 ? s : s + "\n\n" + d;

        // 80 is enough headline room to wrap once in a narrow panel; the full
        // subject has already gone to Details, so the cut loses no words. The
        // ellipsis shows that the headline was shortened.
        if (headline.Length > SubjectMax)
            headline = headline[..(SubjectMax - 1)].TrimEnd() + "…";

        // Subject and details both lose every \r and are trimmed, so CRLF and LF input give the
        // same text.
        return (headline, d);
    }
}
