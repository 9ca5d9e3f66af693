namespace BraviNia.Shared;

/// <summary>
/// The length choices a date-limited unattended password can be given, and the
/// line a card shows about when one ends.
/// </summary>
public static class UnattendedPeriods
{
    /// <summary>
    /// The one value that does not lapse: a password kept until it is switched
    /// off by hand.
    /// </summary>
    public const int UntilSwitchedOff = 0;

    /// <summary>
    /// The lengths the card offers, in minutes, shortest first.
    /// </summary>
    public static readonly IReadOnlyList<(int Minutes, string Label)> Choices =
    [
        (60,   "1 hour"),
        (120,  "2 hours"),
        (240,  "4 hours"),
        (480,  "8 hours"),
        (1440, "1 day"),
        (10080, "1 week"),
        (UntilSwitchedOff, "Until I switch it off"),
    ];

    /// <summary>
    /// A submitted length if it is one of the choices; anything else is read
    /// as <see cref="UntilSwitchedOff"/>.
    /// </summary>
    public static int Accept(int minutes) =>
        Choices.Any(c => c.Minutes == minutes) ? minutes : UntilSwitchedOff;

    /// <summary>
    /// How the card words the end of a date-limited password once it is in force:
    /// <c>until 18:00</c>, <c>until tomorrow at 18:00</c>, or
    /// <c>until Mon 22 Jun at 18:00</c> farther out. An absolute time rather
    /// than a countdown, so it reads true on any clock.
    /// </summary>
    public static string Describe(DateTimeOffset until, DateTime nowLocal)
    {
        var t = until.ToLocalTime().DateTime;
        // Comparing dates uses the local calendar day of both times, so just after midnight the
        // old day's times count as "tomorrow" only if they really fall on the next date.
        if (t.Date == nowLocal.Date)              return $"until {t:HH:mm}";
        if (t.Date == nowLocal.Date.AddDays(1))   return $"until tomorrow at {t:HH:mm}";
        // Any other date, including a past one or one more than a day ahead, gets the weekday and
        // the date written out.
        return $"until {t:ddd d MMM} at {t:HH:mm}";
    }
}
