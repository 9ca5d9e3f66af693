namespace BraviNia.Shared;

/// <summary>
/// The way a box of tickets is laid out — which column leads, which way it
/// goes, and which column a click on a header names — kept apart from the
/// screens that use it.
/// </summary>
public static class TicketSort
{
    /// <summary>
    /// The columns the list offers, in the order the header row reads.
    /// </summary>
    public static readonly (string Key, string Label)[] Columns =
    [
        (Number,   "#"),
        (Type,     "Type"),
        (Subject,  "Subject"),
        (Client,   "Client"),
        (Assigned, "Assigned to"),
        (Status,   "Status"),
        (Priority, "Priority"),
        (Updated,  "Last updated"),
        (Due,      "Due")
    ];

    /// <summary>Whether a column sorts descending when it is first clicked:
    /// number, priority and last-updated do, the rest ascend.</summary>
    public static bool FirstDescending(string column) =>
        column is Number or Updated or Priority;

    /// <summary>
    /// These key strings are what Of returns and what callers store. Renaming one makes saved sort
    /// keys fall back to updated:desc.
    /// </summary>
    public const string Number = "number", Type = "type", Subject = "subject",
                        Client = "client", Assigned = "assigned", Status = "status",
                        Priority = "priority", Updated = "updated", Due = "due";

    /// <summary>
    /// These whole-box orders must not share a name with any column key, because Of checks them
    /// first.
    /// </summary>
    public const string Newest = "newest", Oldest = "oldest", Appointment = "appointment";

    /// <summary>
    /// The whole-box orders offered as choices, with their labels.
    /// </summary>
    public static readonly (string Key, string Label)[] Choices =
    [
        (Updated,      "Last updated"),
        (Newest,       "Newest first"),
        (Oldest,       "Oldest first"),
        (Appointment, "Appointment, soonest first"),
    ];

    /// <summary>
    /// The arrangement a key names as <c>"column:asc"</c> or
    /// <c>"column:desc"</c>, or one of the whole-box orders as it is. A bare
    /// column name takes that column's <see cref="FirstDescending"/>; an
    /// unrecognised key is read as <c>updated:desc</c>.
    /// </summary>
    public static string Of(string? key)
    {
        var k = (key ?? "").Trim().ToLowerInvariant();
        // Whole-box orders are returned before the split, so they never get an ":asc" or ":desc"
        // suffix.
        if (k is Newest or Oldest or Appointment) return k;
        var parts = k.Split(':');
        var col = parts[0];
        if (!Columns.Any(c => c.Key == col)) return Updated + ":desc";
        // Any suffix other than "desc", for example "col:foo", is read as ascending.
        var desc = parts.Length > 1 ? parts[1] == "desc" : FirstDescending(col);
        return $"{col}:{(desc ? "desc" : "asc")}";
    }

    /// <summary>
    /// The column it leads with and whether it runs descending there, so every
    /// consumer reads the one rule above rather than re-deriving it.
    /// </summary>
    public static (string Column, bool Desc) Parse(string? key)
    {
        var o = Of(key);
        return o switch
        {
            Newest       => (Number, true),
            Oldest       => (Number, false),
            Appointment => (Due, false),
            _            => (o.Split(':')[0], o.EndsWith(":desc")),
        };
    }

    /// <summary>
    /// What a column header's link leads to: a first click on another column
    /// takes that column's first direction, a repeat click flips it.
    /// </summary>
    public static string Toggle(string? current, string column)
    {
        var (col, desc) = Parse(current);
        // The result goes back through Of, so an unknown column yields updated:desc and not an
        // invalid key.
        return Of(column + (col == column
            ? (desc ? ":asc" : ":desc")
            : (FirstDescending(column) ? ":desc" : ":asc")));
    }

    /// <summary>Which way a header's own arrow points: ▲ asc, ▼ desc, "" for a
    /// column the order isn't on.</summary>
    public static string Arrow(string? current, string column)
    {
        var (col, desc) = Parse(current);
        return col != column ? "" : desc ? "▼" : "▲";
    }

    /// <summary>
    /// The caption of the date column under this sort: "Opened" for newest or
    /// oldest first, "Appointment" for the appointment order, otherwise
    /// "Updated".
    /// </summary>
    public static string DateHeading(string key) =>
        Of(key) switch
        {
            Newest or Oldest => "Opened",
            Appointment     => "Appointment",
            _                => "Updated",
        };
}
