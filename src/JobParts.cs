namespace BraviNia.Shared;

/// <summary>
/// Pure decisions about a job's parts, kept out of the form so they can be tested on their own.
///
/// A job closes only when every ticket that is part of it is closed. Deciding that up front names
/// what is still holding the job open, which the operator can act on.
/// </summary>
public static class JobParts
{
    /// <summary>
    /// Why closing this job must wait, or null when it may be closed.
    /// </summary>
    /// <param name="stillOpen">Each ticket of the job that is still open: its number and title.</param>
    public static string? Refusal(IEnumerable<(int Number, string Title)> stillOpen)
        => Refusal(stillOpen.Select(o => (o.Number, o.Title, "")));

    /// <summary>
    /// Why closing this job must wait, or null when it may be closed.
    /// </summary>
    /// <param name="stillOpen">
    /// Each ticket of the job that is still open: its number, its title, and who it is with (empty
    /// when nobody).
    /// </param>
    public static string? Refusal(
        IEnumerable<(int Number, string Title, string Holder)> stillOpen)
    {
        // Sorted by number so the message lists tickets in a stable order whatever order they came
        // in.
        var blockers = stillOpen.OrderBy(o => o.Number).ToList();
        if (blockers.Count == 0) return null;

        if (blockers.Count == 1)
        {
            var b = blockers[0];
            // Example: one ticket #7 "Printer" held by Sam reads "... #7 Printer is part of it and
            // still open. It is with Sam, and has to be closed first."
            var why = b.Holder.Length > 0 ? "It is with " + b.Holder + ", and has to be closed first."
                    : "Close it first.";
            return $"This job cannot be closed yet: #{b.Number} {b.Title} is part of it and still open. " + why;
        }

        // Example: two tickets give "2 tickets ... still open — #3 A; #7 B (with Sam). Close them
        // first."
        return $"This job cannot be closed yet: {blockers.Count} tickets that are part of it are still open — "
             + String.Join("; ", blockers.Select(o =>
                   $"#{o.Number} {o.Title}{(o.Holder.Length > 0 ? " (with " + o.Holder + ")" : "")}"))
             + ". Close them first.";
    }
}
