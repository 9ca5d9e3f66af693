/*
 * Data shapes for tickets, clients, notes and related records, made of settable properties with
 * defaults and a few read-only helpers. TicketSummary turns its integer Status, Priority and
 * Category into display names by indexing its static name arrays, with a fixed fallback when the
 * index is out of range. ClientInfo, ClientAddressInfo, CatalogItemInfo and TicketChoiceInfo
 * override ToString, so string interpolation or any other ToString call gets a one-line label.
 * TicketDetail gathers one ticket's summary, notes, choices and lists; its strings and lists start
 * empty, while a handful of nested records stay null until set.
 */
namespace BraviNia.Shared;

/// <summary>
/// A new summary has Status, Priority and Category all 0, so its names read "Open", "Low" and
/// "Bravinia".
/// </summary>
public sealed class TicketSummary
{
    public int Id { get; set; }

    public int Number { get; set; }

    public int Status { get; set; }

    public int Priority { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    public int Category { get; set; }

    public int ClientId { get; set; }

    public DateTime? AppointmentUtc { get; set; }

    public DateTime? DueOn { get; set; }

    public DateTime? DueDate { get; set; }

    public bool CustomerReplied { get; set; }

    public bool Overdue { get; set; }

    /// <summary>
    /// Status 3 gives "Resolved"; -1 or 5 falls outside 0 to 4 and gives "Open", the same text as a
    /// real 0, so the name cannot tell the two apart.
    /// </summary>
    public string StatusName => Status < 0 || Status >= StatusNames.Length ? "Open" : StatusNames[Status];

    /// <summary>
    /// The fallback "Normal" is index 1, not 0: an out-of-range 9 reads "Normal" although the unset
    /// default 0 reads "Low".
    /// </summary>
    public string PriorityName => Priority < 0 || Priority >= PriorityNames.Length ? "Normal" : PriorityNames[Priority];

    /// <summary>
    /// Out-of-range categories read "General", which is index 4 of CategoryNames.
    /// </summary>
    public string CategoryName => Category < 0 || Category >= CategoryNames.Length ? "General" : CategoryNames[Category];

    public string Subject { get; set; } = "";

    public string AssignedTo { get; set; } = "";

    public string ContactName { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string ClientName { get; set; } = "";

    public string StageLabel { get; set; } = "";

    public static readonly string[] StatusNames = { "Open", "In progress", "On hold", "Resolved", "Closed" };

    public static readonly string[] PriorityNames = { "Low", "Normal", "High", "Urgent" };

    /// <summary>
    /// Six names, matching the six colour pairs in CategoryColors and the six entries of
    /// CategoryOrder, so every index from 0 to 5 is valid in all three.
    /// </summary>
    public static readonly string[] CategoryNames =
        { "Bravinia", "Walk in", "Workshop", "Call out", "General", "Recurring task" };

    /// <summary>
    /// Each value is an index into CategoryNames and each of 0 to 5 appears once; walking it gives
    /// General, Bravinia, Walk in, Workshop, Call out, Recurring task.
    /// </summary>
    public static readonly int[] CategoryOrder = { 4, 0, 1, 2, 3, 5 };

    // Per category: a dark colour and a light one.
    public static readonly (string, string)[] CategoryColors =
    {
        ("#1D4ED8", "#60A5FA"),
        ("#15803D", "#4ADE80"),
        ("#C2410C", "#FB923C"),
        ("#7E22CE", "#C084FC"),
        ("#475569", "#94A3B8"),
        ("#0F766E", "#2DD4BF"),
    };
}

public sealed class ClientInfo
{
    public int Id { get; set; }

    /// <summary>
    /// Joins only the non-blank parts with " · ": Name "North Depot", blank ContactName and Phone
    /// "0123" give "North Depot · 0123"; all three blank give an empty string. Email and Address
    /// are never included.
    /// </summary>
    public string Display =>
        string.Join(" · ", new[] { Name, ContactName, Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public override string ToString()
    {
        return Display;
    }

    public string Name { get; set; } = "";

    public string ContactName { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Email { get; set; } = "";

    public string Address { get; set; } = "";

    public List<ContactInfo> Contacts { get; set; } = new();
}

public sealed class TicketNoteInfo
{
    public bool IsSystem { get; set; }

    public DateTime CreatedUtc { get; set; }

    public bool IsWorkDone { get; set; }

    public long Id { get; set; }

    public bool CanEmail { get; set; }

    public bool FromCustomer { get; set; }

    public bool EmailFailed { get; set; }

    public bool WentBack { get; set; }

    public bool MayEdit { get; set; }

    public bool EditWords { get; set; }

    public string Author { get; set; } = "";

    public string Body { get; set; } = "";

    public string StageLabel { get; set; } = "";

    public string FormTitle { get; set; } = "";

    public string MovedToLabel { get; set; } = "";

    public string WorkDoneText { get; set; } = "";

    public List<string> Emailed { get; set; } = new();

    public List<AttachmentInfo> Attachments { get; set; } = new();

    public string Undone { get; set; } = "";

    public string Edited { get; set; } = "";

    public List<string> Earlier { get; set; } = new();

    public string EditText { get; set; } = "";

    public string EditMinutes { get; set; } = "";

    public string EditAmount { get; set; } = "";
}

public sealed class ClientUpdateInfo
{
    public bool Ready { get; set; }

    public string WhyNot { get; set; } = "";

    public string Default { get; set; } = "";

    public List<ClientAddressInfo> Choices { get; set; } = new();

    public string From { get; set; } = "";
}

public sealed class ClientAddressInfo
{
    /// <summary>
    /// Returns Label rather than Address, so an empty Label renders as an empty string even when
    /// Address is set.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }

    public string Address { get; set; } = "";

    public string Label { get; set; } = "";
}

public sealed class CatalogItemInfo
{
    public int Id { get; set; }

    public override string ToString()
    {
        // Appends the part number only when it is non-empty, with two spaces each side of the dot:
        // Name "Toner" and part "TN-2" give "Toner  ·  TN-2".
        return LastPartNumber.Length <= 0 ? Name : Name + "  ·  " + LastPartNumber;
    }

    public string Name { get; set; } = "";

    public string LastPartNumber { get; set; } = "";
}

public sealed class FactInfo
{
    public string Label { get; set; } = "";

    public string Value { get; set; } = "";
}

public sealed class TicketChoiceInfo
{
    public int Id { get; set; }

    public int Number { get; set; }

    public bool Open { get; set; }

    public override string ToString()
    {
        // Number 42 with Subject "Printer" renders as "#42 — Printer"; an empty Subject still
        // leaves the "#42 — " prefix.
        return $"#{Number} — {Subject}";
    }

    public string Subject { get; set; } = "";

    public string StageLabel { get; set; } = "";

    public string With { get; set; } = "";
}

public sealed class TicketDetail
{
    public bool ReadOnly { get; set; }

    public bool ClientNoticesOn { get; set; }

    public bool NoClientNotices { get; set; }

    /// <summary>
    /// Reminders is the one list in this class that can be null, unlike the others, which start
    /// empty, so code reading it must tell null from an empty list.
    /// </summary>
    public List<ReminderInfo>? Reminders { get; set; }

    public bool DevicePasswordProtected { get; set; }

    public int AssetId { get; set; }

    public int SuggestedAssetId { get; set; }

    /// <summary>
    /// Recurring, Parent, ClientUpdate and Knowledge, like Reminders, have no default and stay null
    /// until set.
    /// </summary>
    public RecurringInfo? Recurring { get; set; }

    public bool IsClosed { get; set; }

    public TicketChoiceInfo? Parent { get; set; }

    public int ClientId { get; set; }

    public bool CanAddWorkDone { get; set; }

    public bool MayEditLines { get; set; }

    public bool ShowQuote { get; set; }

    public int PhotosIn { get; set; }

    public int PhotosOut { get; set; }

    public ClientUpdateInfo? ClientUpdate { get; set; }

    public bool CanClaim { get; set; }

    public bool CanAssignToAnyone { get; set; }

    public bool CanJoin { get; set; }

    public bool CanPassOn { get; set; }

    public KnowledgeInfo? Knowledge { get; set; }

    public TicketSummary Ticket { get; set; } = new();

    public string Description { get; set; } = "";

    public string DeviceId { get; set; } = "";

    public string Source { get; set; } = "";

    public string OpenedBy { get; set; } = "";

    public string SiteAddress { get; set; } = "";

    public string AssetMake { get; set; } = "";

    public string AssetModel { get; set; } = "";

    public string AssetSerial { get; set; } = "";

    public string Accessories { get; set; } = "";

    public string DevicePassword { get; set; } = "";

    public List<AssetInfo> ClientAssets { get; set; } = new();

    public List<TicketNoteInfo> Notes { get; set; } = new();

    public string Stage { get; set; } = "";

    public string StageLabel { get; set; } = "";

    public string PreviousStageLabel { get; set; } = "";

    public string WithWhom { get; set; } = "";

    public List<FactInfo> Facts { get; set; } = new();

    public List<TicketChoiceInfo> ParentChoices { get; set; } = new();

    public List<TicketChoiceInfo> BookedWith { get; set; } = new();

    public List<TicketChoiceInfo> Children { get; set; } = new();

    public List<long> Screenshots { get; set; } = new();

    public List<string> ScreenshotTokens { get; set; } = new();

    public List<StageActionInfo> Actions { get; set; } = new();

    public List<QuoteLineInfo> QuoteLines { get; set; } = new();

    public QuoteMachineInfo QuoteMachine { get; set; } = new();

    public List<string> MachineTypes { get; set; } = new();

    /// <summary>
    /// Both photo thresholds default to 3 while the counts PhotosIn and PhotosOut start at 0, so a
    /// new detail starts at 0 of 3 photos on each side.
    /// </summary>
    public int PhotosRequired { get; set; } = 3;

    public int PhotosOutRequired { get; set; } = 3;

    public List<TicketMachineInfo> Machines { get; set; } = new();

    public List<string> AskedBy { get; set; } = new();

    public List<string> RepliedBy { get; set; } = new();

    /// <summary>
    /// People and OnTicket are plain name lists of the same form MentionPick.Matches takes for its
    /// everybody and onTicket groups.
    /// </summary>
    public List<string> People { get; set; } = new();

    public List<string> OnTicket { get; set; } = new();
}

public sealed class KnowledgeInfo
{
    public int ClientId { get; set; }

    public int ClientNumber { get; set; }

    public int ClientCount { get; set; }

    public bool CanAdd { get; set; }

    public string ClientName { get; set; } = "";

    public List<KnowledgeRefInfo> FromTicket { get; set; } = new();
}

// Types the messages above carry; their members are not read in this library.
public sealed class ContactInfo
{
}

public sealed class AttachmentInfo
{
}

public sealed class AssetInfo
{
}

public sealed class StageActionInfo
{
}

public sealed class QuoteLineInfo
{
}

public sealed class QuoteMachineInfo
{
}

public sealed class TicketMachineInfo
{
}

/// <summary>
/// Element type of KnowledgeInfo.FromTicket.
/// </summary>
public sealed class KnowledgeRefInfo
{
}
