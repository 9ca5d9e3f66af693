using System.Text.Json.Serialization;

namespace BraviNia.Shared;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(OutsiderConnectMsg), "outsider-connect")]
[JsonDerivedType(typeof(OutsiderVisitMsg), "outsider-visit")]
[JsonDerivedType(typeof(OutsiderInviteRequestMsg), "outsider-invite-request")]
[JsonDerivedType(typeof(OutsiderInviteMsg), "outsider-invite")]
[JsonDerivedType(typeof(OutsiderInviteCancelMsg), "outsider-invite-cancel")]
[JsonDerivedType(typeof(OutsiderJoinAskMsg), "outsider-join-ask")]
[JsonDerivedType(typeof(OutsiderJoinAnswerMsg), "outsider-join-answer")]
[JsonDerivedType(typeof(OutsiderRemoveMsg), "outsider-remove")]
[JsonDerivedType(typeof(OutsiderJoinedMsg), "outsider-joined")]
[JsonDerivedType(typeof(GuestConnectMsg), "guest-connect")]
[JsonDerivedType(typeof(GuestTicketMsg), "guest-ticket")]
[JsonDerivedType(typeof(MentionCountMsg), "mention-count")]
[JsonDerivedType(typeof(BillingQueueMsg), "billing-queue")]
[JsonDerivedType(typeof(StaffChatSendMsg), "staff-chat-send")]
[JsonDerivedType(typeof(StaffChatMsg), "staff-chat")]
[JsonDerivedType(typeof(StaffChatHistoryRequestMsg), "staff-chat-history-request")]
[JsonDerivedType(typeof(StaffChatHistoryMsg), "staff-chat-history")]
[JsonDerivedType(typeof(StaffChatReadMsg), "staff-chat-read")]
[JsonDerivedType(typeof(StaffChatOverviewRequestMsg), "staff-chat-overview-request")]
[JsonDerivedType(typeof(StaffChatOverviewMsg), "staff-chat-overview")]
[JsonDerivedType(typeof(PortalLinkMsg), "portal-link")]
[JsonDerivedType(typeof(TicketListRequestMsg), "ticket-list-request")]
[JsonDerivedType(typeof(TicketListMsg), "ticket-list")]
[JsonDerivedType(typeof(TicketOpenMsg), "ticket-open")]
[JsonDerivedType(typeof(TicketDetailMsg), "ticket-detail")]
[JsonDerivedType(typeof(TicketCreateMsg), "ticket-create")]
[JsonDerivedType(typeof(RecurringKindsRequestMsg), "recurring-kinds-request")]
[JsonDerivedType(typeof(RecurringSetMsg), "recurring-set")]
[JsonDerivedType(typeof(RecurringCancelMsg), "recurring-cancel")]
[JsonDerivedType(typeof(ClientSearchMsg), "client-search")]
[JsonDerivedType(typeof(ClientListMsg), "client-list")]
[JsonDerivedType(typeof(DeviceLinkMsg), "device-link")]
[JsonDerivedType(typeof(DeviceHealthCheckMsg), "device-health-check")]
[JsonDerivedType(typeof(HealthCheckWantedMsg), "health-check-wanted")]
[JsonDerivedType(typeof(HealthCheckStatusMsg), "health-check-status")]
[JsonDerivedType(typeof(TicketUpdateMsg), "ticket-update")]
[JsonDerivedType(typeof(TicketNoteAddMsg), "ticket-note-add")]
[JsonDerivedType(typeof(TicketEmailNoteMsg), "ticket-email-note")]
[JsonDerivedType(typeof(ReminderMsg), "reminder")]
[JsonDerivedType(typeof(ReminderActMsg), "reminder-act")]
[JsonDerivedType(typeof(ReminderAddMsg), "reminder-add")]
[JsonDerivedType(typeof(TicketNoteEditMsg), "ticket-note-edit")]
[JsonDerivedType(typeof(TicketSetClientMsg), "ticket-set-client")]
[JsonDerivedType(typeof(TicketSetParentMsg), "ticket-set-parent")]
[JsonDerivedType(typeof(TicketEditMsg), "ticket-edit")]
[JsonDerivedType(typeof(TicketChangedMsg), "ticket-changed")]
[JsonDerivedType(typeof(TicketActMsg), "ticket-act")]
[JsonDerivedType(typeof(TicketWorkDoneMsg), "ticket-work-done")]
[JsonDerivedType(typeof(ItemSuggestMsg), "item-suggest")]
[JsonDerivedType(typeof(ItemListMsg), "item-list")]
[JsonDerivedType(typeof(QuoteLineAddMsg), "quote-line-add")]
[JsonDerivedType(typeof(QuoteLineRemoveMsg), "quote-line-remove")]
[JsonDerivedType(typeof(QuoteLinePhotosMsg), "quote-line-photos")]
[JsonDerivedType(typeof(HelloMsg), "hello")]
[JsonDerivedType(typeof(CancelCallMsg), "cancel-call")]
[JsonDerivedType(typeof(AcceptCallMsg), "accept-call")]
[JsonDerivedType(typeof(JoinSessionMsg), "join-session")]
[JsonDerivedType(typeof(EndSessionMsg), "end-session")]
[JsonDerivedType(typeof(PingMsg), "ping")]
[JsonDerivedType(typeof(ErrorMsg), "error")]
[JsonDerivedType(typeof(SetUnattendedMsg), "set-unattended")]
[JsonDerivedType(typeof(SetUnattendedPasswordMsg), "set-unattended-password")]
[JsonDerivedType(typeof(SavedPasswordsMsg), "saved-passwords")]
[JsonDerivedType(typeof(ForgetSavedPasswordMsg), "forget-saved-password")]
[JsonDerivedType(typeof(StartSessionMsg), "start-session")]
[JsonDerivedType(typeof(SessionEndedMsg), "session-ended")]
[JsonDerivedType(typeof(CallUpdateMsg), "call-update")]
[JsonDerivedType(typeof(ChatMsg), "chat")]
[JsonDerivedType(typeof(AudioStatusMsg), "audio-status")]
[JsonDerivedType(typeof(FileActivityMsg), "file-activity")]
[JsonDerivedType(typeof(VoiceStateMsg), "voice-state")]
[JsonDerivedType(typeof(RecordingStateMsg), "recording-state")]
[JsonDerivedType(typeof(SessionStateMsg), "session-state")]
[JsonDerivedType(typeof(UnattendedStateMsg), "unattended-state")]
[JsonDerivedType(typeof(OutsiderStateMsg), "outsider-state")]
[JsonDerivedType(typeof(OutsiderCodeMsg), "outsider-code")]
[JsonDerivedType(typeof(SysActionMsg), "sys-action")]
[JsonDerivedType(typeof(SysActionResultMsg), "sys-action-result")]
[JsonDerivedType(typeof(RequestCallMsg), "request-call")]
[JsonDerivedType(typeof(ClientClosingMsg), "client-closing")]
[JsonDerivedType(typeof(ClientUninstallingMsg), "client-uninstalling")]
[JsonDerivedType(typeof(UpdateReportMsg), "update-report")]
[JsonDerivedType(typeof(ParticipantsMsg), "participants")]
[JsonDerivedType(typeof(DeclineSessionMsg), "decline-session")]
[JsonDerivedType(typeof(ConsentGrantedMsg), "consent-granted")]
[JsonDerivedType(typeof(MonitorsMsg), "monitors")]
[JsonDerivedType(typeof(SysInfoMsg), "sys-info")]
[JsonDerivedType(typeof(PrivacyStateMsg), "privacy-state")]
[JsonDerivedType(typeof(VoiceTalkMsg), "voice-talk")]
[JsonDerivedType(typeof(VoiceMicAnswerMsg), "voice-mic-answer")]
[JsonDerivedType(typeof(E2eKeyMsg), "e2e-key")]
[JsonDerivedType(typeof(BridgeAskMsg), "bridge-ask")]
[JsonDerivedType(typeof(BridgeKeyMsg), "bridge-key")]
[JsonDerivedType(typeof(BridgeEndMsg), "bridge-end")]
[JsonDerivedType(typeof(SubscribeMsg), "subscribe")]
[JsonDerivedType(typeof(QualityMsg), "quality")]
[JsonDerivedType(typeof(MouseMsg), "mouse")]
[JsonDerivedType(typeof(KeyMsg), "key")]
[JsonDerivedType(typeof(ClipboardMsg), "clipboard")]
[JsonDerivedType(typeof(ClipboardRequestMsg), "clipboard-request")]
[JsonDerivedType(typeof(FileListRequestMsg), "file-list-request")]
[JsonDerivedType(typeof(FileListMsg), "file-list")]
[JsonDerivedType(typeof(FileOfferMsg), "file-offer")]
[JsonDerivedType(typeof(FileAcceptMsg), "file-accept")]
[JsonDerivedType(typeof(FileDoneMsg), "file-done")]
[JsonDerivedType(typeof(FilePullMsg), "file-pull")]
[JsonDerivedType(typeof(FileSetOfferMsg), "file-set-offer")]
[JsonDerivedType(typeof(FileSetAcceptMsg), "file-set-accept")]
[JsonDerivedType(typeof(FileSetProgressMsg), "file-set-progress")]
[JsonDerivedType(typeof(FileSetDoneMsg), "file-set-done")]
[JsonDerivedType(typeof(FileSetPullMsg), "file-set-pull")]
[JsonDerivedType(typeof(SelectionRequestMsg), "selection-request")]
[JsonDerivedType(typeof(PortalLinkRequestMsg), "portal-link-request")]
[JsonDerivedType(typeof(PhoneChallengeRequestMsg), "phone-challenge-request")]
[JsonDerivedType(typeof(PhoneChallengeMsg), "phone-challenge")]
[JsonDerivedType(typeof(PhoneAcceptCallMsg), "phone-accept-call")]
[JsonDerivedType(typeof(PhoneViewerRequestMsg), "phone-viewer-request")]
[JsonDerivedType(typeof(PhoneViewerMsg), "phone-viewer")]
[JsonDerivedType(typeof(TypeTextMsg), "type-text")]
[JsonDerivedType(typeof(SignedOutMsg), "signed-out")]
[JsonDerivedType(typeof(ClientAssetsRequestMsg), "client-assets-request")]
[JsonDerivedType(typeof(ClientAssetsMsg), "client-assets")]
[JsonDerivedType(typeof(AssetHistoryRequestMsg), "asset-history-request")]
[JsonDerivedType(typeof(AssetHistoryMsg), "asset-history")]
[JsonDerivedType(typeof(KnowledgeCountRequestMsg), "knowledge-count-request")]
[JsonDerivedType(typeof(KnowledgeCountMsg), "knowledge-count")]
[JsonDerivedType(typeof(RemotePrintMsg), "remote-print")]
[JsonDerivedType(typeof(RemotePrintStateMsg), "remote-print-state")]
[JsonDerivedType(typeof(RemotePrintJobMsg), "remote-print-job")]
[JsonDerivedType(typeof(PrintFileMsg), "print-file")]
[JsonDerivedType(typeof(PrintFileResultMsg), "print-file-result")]
[JsonDerivedType(typeof(UpdateOfferMsg), "update-offer")]
[JsonDerivedType(typeof(BrandingMsg), "branding")]
[JsonDerivedType(typeof(E2eReadyMsg), "e2e-ready")]
[JsonDerivedType(typeof(E2eHelloMsg), "e2e-hello")]
[JsonDerivedType(typeof(E2eModeMsg), "e2e-mode")]
[JsonDerivedType(typeof(WakeRequestMsg), "wake-request")]
[JsonDerivedType(typeof(WakeSendMsg), "wake-send")]
[JsonDerivedType(typeof(WakeSentMsg), "wake-sent")]
[JsonDerivedType(typeof(WakeResultMsg), "wake-result")]
[JsonDerivedType(typeof(WatchMachineMsg), "watch-machine")]
[JsonDerivedType(typeof(WatchRunMsg), "watch-run")]
[JsonDerivedType(typeof(WatchSampleMsg), "watch-sample")]
[JsonDerivedType(typeof(WatchEndedMsg), "watch-ended")]
[JsonDerivedType(typeof(WebChatUpdateMsg), "web-chat-update")]
[JsonDerivedType(typeof(WebChatLineMsg), "web-chat-line")]
[JsonDerivedType(typeof(WebChatHistoryRequestMsg), "web-chat-history-request")]
[JsonDerivedType(typeof(WebChatHistoryMsg), "web-chat-history")]
[JsonDerivedType(typeof(WebChatSayMsg), "web-chat-say")]
[JsonDerivedType(typeof(WebChatEndMsg), "web-chat-end")]
[JsonDerivedType(typeof(WebChatHandOverMsg), "web-chat-hand-over")]
[JsonDerivedType(typeof(WebChatPeopleRequestMsg), "web-chat-people-request")]
[JsonDerivedType(typeof(WebChatPeopleMsg), "web-chat-people")]
[JsonDerivedType(typeof(KeyFrameRequestMsg), "key-frame-request")]
[JsonDerivedType(typeof(PictureAckMsg), "picture-ack")]
[JsonDerivedType(typeof(ScriptAuditMsg), "script-audit")]
/// <summary>The base of every message: on the wire each one is a JSON object whose "type" names it.</summary>
public abstract class Msg
{
}

// ---- staff messenger ----
// Staff-to-staff chat: plain text, one recipient, unread tracking.



/// <summary>Count of the signed-in technician's tickets that mention them.</summary>
public sealed class MentionCountMsg : Msg
{
    public int Count { get; set; }
}


/// <summary>Count of tickets waiting for the signed-in technician's work queue to act on.</summary>
public sealed class BillingQueueMsg : Msg
{
    public int Count { get; set; }

    /// <summary>Set when a ticket has arrived at this technician's queue since the last check, so the helper
    /// can tell them once. Null when nothing newly arrived.</summary>
    public BillingArrivalInfo? Arrived { get; set; }
}

/// <summary>What just arrived in the technician's queue: which ticket, and who sent it.</summary>
public sealed class BillingArrivalInfo
{
    public int TicketId { get; set; }
    public int Number { get; set; }
    public string Subject { get; set; } = "";

    /// <summary>The queue stage it has arrived at.</summary>
    public string Stage { get; set; } = "";

    public string By { get; set; } = "";
}

/// <summary>One conversation in the overview: with whom, how many unread to the signed-in tech, and the latest message.</summary>
public sealed class StaffChatThreadInfo
{
    public string With { get; set; } = "";
    public int Unread { get; set; }
    public StaffChatInfo? Last { get; set; }
}

public sealed class StaffChatSendMsg : Msg
{
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class StaffChatMsg : Msg
{
    public StaffChatInfo? Message { get; set; }

    /// <summary>The message mentions the signed-in technician.</summary>
    public bool MentionsMe { get; set; }
    public string Error { get; set; } = "";
}

public sealed class StaffChatHistoryRequestMsg : Msg
{
    public string With { get; set; } = "";
}

public sealed class StaffChatHistoryMsg : Msg
{
    public string With { get; set; } = "";
    public List<StaffChatInfo> Messages { get; set; } = new();
}

/// <summary>The user opened the chat window - remaining unread messages in it are read from now.</summary>
public sealed class StaffChatReadMsg : Msg
{
    public string With { get; set; } = "";

    /// <summary>Up to and including this message id has been seen. 0 = not known.</summary>
    public long UpToId { get; set; }
}

public sealed class StaffChatOverviewRequestMsg : Msg
{
}

/// <summary>Everyone the technician has exchanged messages with.</summary>
public sealed class StaffChatOverviewMsg : Msg
{
    /// <summary>People with a login of their own (online or not), so a new message can be started to them.</summary>
    public List<string> People { get; set; } = new();

    public List<StaffChatThreadInfo> Threads { get; set; } = new();
    public int TotalUnread { get; set; }
}

public sealed class PortalLinkMsg : Msg
{
    public string Url { get; set; } = "";
    public string Error { get; set; } = "";
}


/// <summary>Ask the server for the ticket list. Filters: open (default), fixed, closed, all.</summary>
public sealed class TicketListRequestMsg : Msg
{
    /// <summary>
    /// The request defaults to the open tickets; the answer's Filter starts with the same default.
    /// </summary>
    public string Filter { get; set; } = "open";
    public string Search { get; set; } = "";

    /// <summary>"", "updated", "created", "priority" or "number" (plus "…:asc" to flip the direction).</summary>
    public string Sort { get; set; } = "";
}

public sealed class TicketListMsg : Msg
{
    public string Filter { get; set; } = "open";
    public string Sort { get; set; } = "";
    public List<TicketSummary> Tickets { get; set; } = new();
}

public sealed class TicketOpenMsg : Msg
{
    public int TicketId { get; set; }
}

public sealed class TicketDetailMsg : Msg
{
    public TicketDetail Detail { get; set; } = new();
}

/// <summary>Everything on the new-ticket form. The client is either an existing one (ClientId), or one to
/// create (ClientId 0 + NewClientName etc). The asset is a saved one (AssetId > 0) or an impromptu type/make/model.
/// DeviceId names a registered BraviNia machine; "" creates a ticket without one.</summary>
public sealed class TicketCreateMsg : Msg
{
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// A new ticket defaults to priority 1 unless the form sets another.
    /// </summary>
    public int Priority { get; set; } = 1;
    public int Category { get; set; }

    /// <summary>The device is protected by a login password.</summary>
    public bool DevicePasswordProtected { get; set; }
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public int ClientId { get; set; }
    public string ContactName { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a new ticket goes to the sender unless the form clears it.
    /// </summary>
    public bool AssignToMe { get; set; } = true;
    /// <summary>The login to assign it to.</summary>
    public string? AssignTo { get; set; }
    public string NewClientName { get; set; } = "";
    public string NewClientPhone { get; set; } = "";
    public string NewClientEmail { get; set; } = "";
    public string NewClientAddress { get; set; } = "";
    public DateTime? AppointmentUtc { get; set; }
    public DateTime? DueDate { get; set; }
    public string PhotoStageId { get; set; } = "";
    public string SiteAddress { get; set; } = "";
    public int AssetId { get; set; }
    public string AssetMake { get; set; } = "";
    public string AssetModel { get; set; } = "";
    public string AssetSerial { get; set; } = "";
    public string AssetType { get; set; } = "";
    public string Accessories { get; set; } = "";

    /// <summary>The device's own login password (its PIN or password), as the customer states it. Empty = none.</summary>
    public string DevicePassword { get; set; } = "";
    public int Repeats { get; set; }
    public bool WeekdaysOnly { get; set; }
    public int Days { get; set; }
    public int MonthDay { get; set; }
    public string RecurringKind { get; set; } = "";
}

/// <summary>A ticket's repeat task: its kind, how often, and when it next runs.</summary>
public sealed class RecurringInfo
{
    public int TaskId { get; set; }
    public int TaskNumber { get; set; }
    public string Kind { get; set; } = "";
    public string Repeats { get; set; } = "";
    public string Next { get; set; } = "";
    public bool Cancelled { get; set; }
    public bool MayChange { get; set; }
}

/// <summary>Ask for the repeat kinds on offer, for the repeats dialog's Kind dropdown.</summary>
public sealed class RecurringKindsRequestMsg : Msg
{
}

/// <summary>Change a repeat task.</summary>
public sealed class RecurringSetMsg : Msg
{
    public int TaskId { get; set; }

    public string Message { get; set; } = "";
}

/// <summary>Cancel a repeat task; with a TicketId, a note is added on that ticket too.</summary>
public sealed class RecurringCancelMsg : Msg
{
    public int TaskId { get; set; }

    /// <summary>The repeat ticket to note the cancellation on (optional).</summary>
    public int TicketId { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>Search the office's clients (matching name, phone, email, address).</summary>
public sealed class ClientSearchMsg : Msg
{
    public string Term { get; set; } = "";
    /// <summary>
    /// Returns at most 12 clients unless the caller asks for a different number.
    /// </summary>
    public int Take { get; set; } = 12;
}

public sealed class ClientListMsg : Msg
{
    public string Term { get; set; } = "";
    public List<ClientInfo> Clients { get; set; } = new();
}

/// <summary>Set (or change) which client a BraviNia device belongs to, and optionally which contact at
/// the client.</summary>
public sealed class DeviceLinkMsg : Msg
{
    public string DeviceId { get; set; } = "";
    public int ClientId { get; set; }
    public int ContactId { get; set; }
    public string NewContactName { get; set; } = "";
}

/// <summary>One device's Health check: follow its customer's setting, or pin it on / off.</summary>
public sealed class DeviceHealthCheckMsg : Msg
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Takes HealthCheckModes values. Any number other than On or Off is read as AsClient.
    /// </summary>
    public int Mode { get; set; }
}

public sealed class HealthCheckWantedMsg : Msg
{
    public bool On { get; set; }

    /// <summary>1 → the 1st … 28 → the 28th of the month.</summary>
    public int DayOfMonth { get; set; }
}

/// <summary>Whether the Health check is really installed on the machine, and how it left it.</summary>
public sealed class HealthCheckStatusMsg : Msg
{
    public bool Installed { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>The Health check choices and how they combine, in one place, so the portal and this helper
/// read them the same way.</summary>
public static class HealthCheckModes
{
    /// <summary>
    /// These numbers are what a device's HealthCheckMode holds, so renumbering them changes the
    /// meaning of values already stored against devices.
    /// </summary>
    public const int AsClient = 0, On = 1, Off = 2;

    /// Any other number (a device that has never been chosen) is AsClient.
    public static int Normalise(int mode) => (mode is On or Off) ? mode : AsClient;

    /// Whether the Health check should be on for a device: the company switch AND its own
    /// on/off/as-the-customer choice. Off whenever the company switch is off.
    public static bool Wanted(bool companyAvailable, int mode, bool clientTicked)
        => companyAvailable && (Normalise(mode) is On ? true : Normalise(mode) is Off ? false : clientTicked);

    /// Whether a change is worth sending: the choice changes, or what is installed differs from what is wanted.
    public static bool WorthSending(int currentMode, int chosenMode, bool wanted, bool? installed)
        => Normalise(currentMode) != Normalise(chosenMode) || installed.GetValueOrDefault() != wanted;

    /// The status line under the Health check dropdown, for the device as it stands now.
    public static string Describe(bool companyAvailable, bool wanted, bool? installed, string note, bool agentOnline)
    {
        // With the company switch off nothing else counts. Whether it is still installed only
        // decides between the removal wording and the pointer to the portal setting.
        if (!companyAvailable)
            return installed == true
                ? "Switched off for your company - it will be removed when this machine next connects"
                : "Switched off for your company (portal, Health check settings)";

        // Wanted is checked before installed, so a device both wanted and installed reads as done
        // and never as waiting.
        if (wanted)
        {
            if (installed == true) return "On - installed on the machine";
            // The helper's note is shown only when it reported the check as not installed. If
            // installed is null (not reported), the waiting wording is used instead.
            if (!string.IsNullOrWhiteSpace(note) && installed == false) return "On - " + note.Trim();
            // When nothing is installed yet, the wording depends on whether the machine's
            // background service is connected to act on it now.
            return agentOnline
                ? "On - waiting for the machine to install it"
                : "On - will install when the machine's background service connects";
        }

        // An unwanted check that is still installed is waiting to be removed.
        if (installed == true)
            return agentOnline
                ? "Off - waiting for the machine to remove it"
                : "Off - will be removed when the machine's background service connects";
        // When the check is off, a note is shown only if it says the machine was "left alone". Any
        // other note falls through to a plain "Off".
        if (!string.IsNullOrWhiteSpace(note) && installed == false && note.Contains("left alone"))
            return "Off - " + note.Trim();
        return "Off";
    }

    /// The name and state behind the "As its customer" choice.
    public static string AsClientLabel(int clientId, string clientName, bool clientTicked)
        => clientId <= 0 || string.IsNullOrWhiteSpace(clientName)
            ? "As its customer (none linked, so off)"
            : $"As {clientName.Trim()} ({(clientTicked ? "on" : "off")})";
}


/// <summary>Change a ticket's status, priority, assignment and/or subject (only what is given: Status/Priority null,
/// AssignedTo null/empty = leave it, Subject null = leave it).</summary>
public sealed class TicketUpdateMsg : Msg
{
    public int TicketId { get; set; }
    public int? Status { get; set; }
    /// <summary>
    /// A null Priority leaves it unchanged; the same goes for Status and Subject. For AssignedTo,
    /// both null and empty leave it unchanged, so this message cannot clear an assignment.
    /// </summary>
    public int? Priority { get; set; }
    public string? AssignedTo { get; set; }
    public string? Subject { get; set; }
}

/// <summary>Send a technician note on a ticket, with its saved photos attached; optionally email it to the client.</summary>
public sealed class TicketNoteAddMsg : Msg
{
    public int TicketId { get; set; }
    public string Body { get; set; } = "";
    public List<long> AttachmentIds { get; set; } = new();
    public string EmailTo { get; set; } = "";
}

/// <summary>Email one existing technician note to the client.</summary>
public sealed class TicketEmailNoteMsg : Msg
{
    public int TicketId { get; set; }
    public long NoteId { get; set; }
    public string To { get; set; } = "";
}

/// <summary>A reminder: an explicit one, or a ticket's scheduled appointment (Auto). Times are UTC.</summary>
public sealed class ReminderInfo
{
    public long Id { get; set; }
    public string Person { get; set; } = "";
    public string SetBy { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime? WhenUtc { get; set; }
    public DateTime? ShownUtc { get; set; }
    public DateTime? SnoozedUntilUtc { get; set; }
    public bool Auto { get; set; }
    public DateTime? EventUtc { get; set; }
    public int LeadMinutes { get; set; }
    public string Event { get; set; } = "";
    public string Lead { get; set; } = "";
    public string Before { get; set; } = "";
    public bool Open { get; set; }
    public bool Done { get; set; }
    public int TicketId { get; set; }
    public int TicketNumber { get; set; }
    public string Says { get; set; } = "";
    public string TicketSubject { get; set; } = "";

    /// <summary>The device behind the ticket, when it has one.</summary>
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
}

/// <summary>One reminder, sent to the client.</summary>
public sealed class ReminderMsg : Msg
{
    public ReminderInfo Reminder { get; set; } = new();
}

/// <summary>Act on one reminder.</summary>
public sealed class ReminderActMsg : Msg
{
    public long Id { get; set; }
    public string Act { get; set; } = "";
}

/// <summary>Add a reminder for a person, optionally on a ticket.</summary>
public sealed class ReminderAddMsg : Msg
{
    public int TicketId { get; set; }
    public DateTime? AtUtc { get; set; }
    public int LeadMinutes { get; set; }
    public string Person { get; set; } = "";
    public string Note { get; set; } = "";
    public string Event { get; set; } = "";
}

/// <summary>Edit the sender's own time sheet note (text/time/amount; null = leave that one).</summary>
public sealed class TicketNoteEditMsg : Msg
{
    public int TicketId { get; set; }
    public long NoteId { get; set; }
    public string? Text { get; set; }
    public string? Minutes { get; set; }
    public string? Amount { get; set; }
}

/// <summary>Set (ClientId > 0) or clear (0) which client a ticket is for.</summary>
public sealed class TicketSetClientMsg : Msg
{
    public int TicketId { get; set; }
    /// <summary>
    /// A ClientId of 0 clears the ticket's client rather than being treated as an id.
    /// </summary>
    public int ClientId { get; set; }
    public string? ContactName { get; set; }
}

/// <summary>Set the ticket this one follows on from (0 = none).</summary>
public sealed class TicketSetParentMsg : Msg
{
    public int TicketId { get; set; }
    /// <summary>
    /// A ParentTicketId of 0 removes the link to a parent ticket.
    /// </summary>
    public int ParentTicketId { get; set; }
}

/// <summary>Change the wording of a ticket: subject, description, category and deadline.</summary>
public sealed class TicketEditMsg : Msg
{
    public int TicketId { get; set; }
    public string? Subject { get; set; }
    public string? Description { get; set; }
    public int? Category { get; set; }
    /// <summary>
    /// The Given flag tells "leave as it is" apart from "clear it". With the flag set, a null date
    /// clears the appointment. The same applies to DueGiven and DueDate.
    /// </summary>
    public bool AppointmentGiven { get; set; }
    public DateTime? AppointmentUtc { get; set; }
    public bool DueGiven { get; set; }
    public DateTime? DueDate { get; set; }
    public bool? NoClientNotices { get; set; }
}

// ---- ticket actions ----



/// <summary>A ticket as it stands after the office has changed it - the same shape as the list, so the
/// window's heading and button rows are redrawn from the server's own answer rather than recomputed.</summary>
public sealed class TicketChangedMsg : Msg
{
    public TicketSummary Ticket { get; set; } = new();
}

/// <summary>One action on a ticket, told apart by Action.</summary>
public sealed class TicketActMsg : Msg
{
    public int TicketId { get; set; }

    public string Action { get; set; } = "";
    public bool? Repairable { get; set; }
    public int AssetId { get; set; }
    public string AssetMake { get; set; } = "";
    public string AssetModel { get; set; } = "";
    public string AssetSerial { get; set; } = "";
    public string AssetType { get; set; } = "";
    public string Accessories { get; set; } = "";

    /// <summary>The customer states the device's OWN login password (its PIN or password) when the ticket is taken.</summary>
    public string DevicePassword { get; set; } = "";
    public int ParentTicketId { get; set; }

    /// <summary>Log the repair as the same job as the linked ticket.</summary>
    public bool SameJob { get; set; }
    public string PhotoStageId { get; set; } = "";
    public string Minutes { get; set; } = "";
    public string Amount { get; set; } = "";
    public string Reference { get; set; } = "";
    public DateTime? AppointmentUtc { get; set; }

    /// <summary>Why this bill goes: parts, labour, or a repair job. Blank on an ordinary time-and-finish.</summary>
    public string Reason { get; set; } = "";
    public string Details { get; set; } = "";
    public string Comments { get; set; } = "";
    public List<long> AttachmentIds { get; set; } = new();
    public string EmailTo { get; set; } = "";
}

/// <summary>Build the ticket's work-done email from the technician's notes it has not already sent.</summary>
public sealed class TicketWorkDoneMsg : Msg
{
    public int TicketId { get; set; }
    public string Body { get; set; } = "";
}

// ---- the parts catalogue: suggesting and the product card ----

/// <summary>Live staff-side suggestions of catalogue lines as you type one.</summary>
public sealed class ItemSuggestMsg : Msg
{
    public string Term { get; set; } = "";
}

public sealed class ItemListMsg : Msg
{
    public string Term { get; set; } = "";
    public List<CatalogItemInfo> Items { get; set; } = new();
}

/// <summary>Add one part or service to a ticket's quote.</summary>
public sealed class QuoteLineAddMsg : Msg
{
    public int TicketId { get; set; }
    public string ItemName { get; set; } = "";

    /// <summary>The parts catalogue line this is, 0 = none.</summary>
    public int ItemId { get; set; }
    public string PartNumber { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    /// <summary>
    /// One unit unless the sender says otherwise.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public List<long> PhotoIds { get; set; } = new();

    /// <summary>The photo for the added line.</summary>
    public long? PhotoId { get; set; }

    /// <summary>The part is not in the catalogue yet: record it as a new parts line. Only sent after the
    /// technician was asked.</summary>
    public bool ConfirmNew { get; set; }
}

public sealed class QuoteLineRemoveMsg : Msg
{
    public int TicketId { get; set; }
    public long LineId { get; set; }
}

/// <summary>Set a quote line's photos to exactly these (ordered).</summary>
public sealed class QuoteLinePhotosMsg : Msg
{
    public int TicketId { get; set; }
    public long LineId { get; set; }
    public List<long> PhotoIds { get; set; } = new();
}

/// <summary>First message from the helper/agent after connecting.</summary>
public sealed class HelloMsg : Msg
{
    public DeviceRole Role { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceKey { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Os { get; set; } = "";
    public string Version { get; set; } = "";

    /// <summary>Viewer: the Hub token, so the server can act as that user.</summary>
    public string? HostToken { get; set; }
    public string? TenantKey { get; set; }

    /// <summary>An identifier for the machine's hardware, to tell apart two devices that share a name.</summary>
    public string HardwareId { get; set; } = "";

    /// <summary>Which operations the helper/agent supports - "files", "sysinfo", "logs", "processes", "agent".
    /// Lets the server know what to offer.</summary>
    public List<string>? Can { get; set; } = new();

    /// <summary>Agent: a small spec (cores, RAM, OS) so the technician sees what a machine is that calls in.</summary>
    public SystemSpec? Spec { get; set; }

    /// <summary>A hash of the portal company's branding.</summary>
    public string BrandHash { get; set; } = "";

    /// <summary>The portal login the Health check is installed for.</summary>

    public string InstalledForId { get; set; } = "";
    /// <summary>The login's name, for the device's detail to show who had it put on.</summary>
    public string InstalledForName { get; set; } = "";
    public string InstalledForEmail { get; set; } = "";

    /// <summary>Network cards the helper saw. See NetworkCard.</summary>
    public List<NetworkCard>? Cards { get; set; }
}

/// <summary>A machine's hardware and OS, for the device card.</summary>
public sealed class SystemSpec
{
    public string Os { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Chassis { get; set; } = "";
    public int Cores { get; set; }
    public int RamMb { get; set; }
    public int DiskTotalGb { get; set; }
    public int DiskFreeGb { get; set; }

    /// <summary>
    /// Below 1024 MB the figure is shown as is; from there it is rounded to whole GB, so 1536 MB
    /// shows as "2 GB" and 1500 MB as "1 GB". Zero or a negative size shows a dash.
    /// </summary>
    public string RamText =>
        RamMb <= 0 ? "—" : RamMb < 1024 ? $"{RamMb} MB" : $"{Math.Round(RamMb / 1024d)} GB";

    /// <summary>
    /// Used share of the disk, rounded to a whole percent: 500 GB total with 120 GB free gives 380
    /// * 100 / 500 = 76. A total of 0 or less gives 0 rather than dividing by it.
    /// </summary>
    public int DiskUsedPercent =>
        DiskTotalGb <= 0 ? 0 : (int)Math.Round((DiskTotalGb - DiskFreeGb) * 100d / DiskTotalGb);

    /// <summary>
    /// Used over total in GB with the percentage, e.g. "380/500 GB (76%)"; an unknown total shows a
    /// dash.
    /// </summary>
    public string DiskText =>
        DiskTotalGb <= 0 ? "—" : $"{DiskTotalGb - DiskFreeGb}/{DiskTotalGb} GB ({DiskUsedPercent}%)";

    /// <summary>A readable CPU name ("Intel Core i7-10710U @ 1.10GHz" → "Intel Core i7-10710U").</summary>
    public string CpuShort
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Cpu)) return "—";
            // The trademark marks and the words "CPU" and "Processor" are cut out before the clock
            // speed is looked for. Each removal leaves a gap, so the spaces are collapsed at the
            // end.
            var s = Cpu.Replace("(R)", "").Replace("(TM)", "").Replace("CPU", "").Replace("Processor", "");
            // Ordinal match on " @" finds the clock-speed suffix. A position of 0 would leave an
            // empty name, so only a later position trims.
            var at = s.IndexOf(" @", StringComparison.Ordinal);
            if (at > 0) s = s[..at];
            return string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries)); // collapse the spaces left behind
        }
    }
}

public sealed class CancelCallMsg : Msg
{
    /// <summary>
    /// Nullable, unlike the CallId on AcceptCallMsg, so a cancel can arrive without naming a call.
    /// </summary>
    public string? CallId { get; set; }
}

public sealed class AcceptCallMsg : Msg
{
    public string CallId { get; set; } = "";
}

/// <summary>Viewer joins an open session for screen viewing (called from a call or from the device list).</summary>
public sealed class JoinSessionMsg : Msg
{
    public string SessionId { get; set; } = "";
}

public sealed class EndSessionMsg : Msg
{
    public string SessionId { get; set; } = "";
}

public sealed class PingMsg : Msg
{
}

public sealed class ErrorMsg : Msg
{
    public string Message { get; set; } = "";

    /// <summary>A passworded device ASKED for its password - not a failure, so it is not told as one.</summary>
    public bool NeedsPassword { get; set; }

    public bool NoPasswordGiven { get; set; }

    /// <summary>The client asked for an action that needs a stated reason and sent none - the helper asks the
    /// technician for one and retries.</summary>
    public bool NeedsReason { get; set; }

    /// <summary>The device the error is about, so a password prompt knows which machine it is for.</summary>
    public string? DeviceId { get; set; }

    /// <summary>The device is not - or is no longer - one of this office's own.</summary>
    public bool NotAdmitted { get; set; }

    public bool Uninstall { get; set; }
}

public sealed class CallInfo
{
    public string CallId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Issue { get; set; } = "";
    public string Details { get; set; } = "";
    /// <summary>
    /// Set to the time the object is created. Once a value is read from the message it overwrites
    /// this default.
    /// </summary>
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public bool HasScreenshot { get; set; }
    public CallStatus Status { get; set; }
    public string? AcceptedBy { get; set; }
    public string? SessionId { get; set; }
}

public sealed class DeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Os { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public bool Online { get; set; }
    public bool Unattended { get; set; }

    /// <summary>The background service on this machine is connected - can be reconfigured / updated.</summary>
    public bool AgentOnline { get; set; }
    public bool UnattendedEnabled { get; set; }
    public DateTimeOffset? UnattendedUntil { get; set; }
    public bool UnattendedPassword { get; set; }

    /// <summary>The agent has not yet confirmed itself after a reinstall.</summary>
    public bool ReinstallUnconfirmed { get; set; }
    public bool ClientOnline { get; set; }
    public DateTimeOffset LastSeen { get; set; }

    /// <summary>Whether the device lets the helper update itself.</summary>
    public bool SelfUpdates { get; set; }
    public SystemSpec? Spec { get; set; }

    /// <summary>Who owns it, as shown in the title bar.</summary>
    public string OwnerName => OwnerNames.For(ContactName, ClientName, RequestedBy, UserName);

    /// <summary>Whether the owner was named by the person who asked for the device.</summary>
    public bool NamedByRequest => OwnerNames.IsRequested(ContactName, ClientName, RequestedBy);

    public int ClientId { get; set; }

    /// <summary>The client's name, looked up by the server from their id.</summary>
    public string ClientName { get; set; } = "";
    public int ContactId { get; set; }

    /// <summary>The person at the client behind the device.</summary>
    public string ContactName { get; set; } = "";

    /// <summary>The portal login whose request put this device on this PC; empty when the office recorded it.</summary>
    public string RequestedBy { get; set; } = "";
    public DateTimeOffset? RequestedByUtc { get; set; }
    public string RequestedByEmail { get; set; } = "";

    /// <summary>This login may watch the device.</summary>
    public bool CanWatch { get; set; }

    /// <summary>This login may wake the device.</summary>
    public bool CanWake { get; set; }

    /// <summary>What this device has chosen - HealthCheckModes.AsClient/On/Off.</summary>
    public int HealthCheckMode { get; set; }

    /// <summary>The client's own Health check switch.</summary>
    public bool ClientHealthCheck { get; set; }

    /// <summary>The portal company has the Health check on at all.</summary>
    public bool HealthCheckAvailable { get; set; }

    /// <summary>Whether the office switch (and for "As its customer", the customer's) has the check ON
    /// for this device right now.</summary>
    public bool HealthCheckWanted { get; set; }

    /// <summary>Whether it is really installed - null = not reported.</summary>
    public bool? HealthCheckInstalled { get; set; }

    /// <summary>What this device has chosen about letting an outsider in.</summary>
    public int OutsiderMode { get; set; }

    /// <summary>Whether the company switch is on for this device/customer.</summary>
    public bool OutsiderCompanyOn { get; set; }

    /// <summary>What this device's agent has chosen.</summary>
    public bool OutsiderAllowed { get; set; }

    /// <summary>Why the Health check is not being done, as the helper reported it.</summary>
    public string HealthCheckNote { get; set; } = "";
}

public sealed class SessionInfo
{
    public string SessionId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string StartedBy { get; set; } = "";

    /// <summary>Every Hub login viewing the screen.</summary>
    public List<string> Technicians { get; set; } = new();
    /// <summary>
    /// Set to the time the object is created. Once a value is read from the message it overwrites
    /// this default.
    /// </summary>
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public bool HostConnected { get; set; }
    public bool Unattended { get; set; }

    /// <summary>Why the session was ended - "completed" or "abandoned".</summary>
    public string EndReason { get; set; } = "";

    /// <summary>The customer's chosen contact.</summary>
    public string Visitor { get; set; } = "";

    /// <summary>The portal login behind the invite.</summary>
    public string InvitedBy { get; set; } = "";

    /// <summary>The portal login that asked for this session.</summary>
    public string AwaitingTechnician { get; set; } = "";
    public bool Ended { get; set; }

    /// <summary>The customer has been asked, and hasn't answered - the viewer waits until they do (or it lapses).</summary>
    public bool AwaitingConsent { get; set; }
    public int ConsentSeconds { get; set; }
    public bool Held { get; set; }
    public bool ViewOnly { get; set; }

    /// <summary>Another technician is here with the customer: watch-only unless they hand it over.</summary>
    public bool Visiting { get; set; }

    /// <summary>Someone is in the session's Files window.</summary>
    public bool VisitorFiles { get; set; }
    public bool HostedByApp { get; set; }
}

// ---- portal: choose what a device may be asked to do ----

/// <summary>Ask the portal to set - or turn off - this device's unattended access window.</summary>
public sealed class SetUnattendedMsg : Msg
{
    public bool On { get; set; }

    /// <summary>How long the window stays open, in minutes.</summary>
    public int Minutes { get; set; }
}

/// <summary>Ask the portal to set - or clear, with "" - the unattended-access password for this device.</summary>
public sealed class SetUnattendedPasswordMsg : Msg
{
    /// <summary>The password the unattended connection must state. "" = clear it.</summary>
    public string Password { get; set; } = "";

    /// <summary>The question's own number, named back on the answer.</summary>
    public string RequestId { get; set; } = "";
}

/// <summary>This login's saved passwords, listed back by device id.</summary>
public sealed class SavedPasswordsMsg : Msg
{
    public List<string> DeviceIds { get; set; } = new();

    /// <summary>False for a login that cannot change a saved password.</summary>
    public bool MayManage { get; set; }
}

/// <summary>Forget one saved password (or every one - All): the next connection asks afresh.</summary>
public sealed class ForgetSavedPasswordMsg : Msg
{
    public string DeviceId { get; set; } = "";
    public int TechnicianId { get; set; }

    /// <summary>Every saved password this login has, not one.</summary>
    public bool All { get; set; }
}

// ---- messages that callers name: session, device and file-set traffic ----

public sealed class StartSessionMsg : Msg
{
}

public sealed class SessionEndedMsg : Msg
{
}

public sealed class CallUpdateMsg : Msg
{
}

/// <summary>A chat line between the person at the machine and the technician.</summary>
public sealed class ChatMsg : Msg
{
    public string From { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>True when the technician wrote it; false from the machine's own user.</summary>
    public bool FromTech { get; set; }
}

public sealed class AudioStatusMsg : Msg
{
}

public sealed class FileActivityMsg : Msg
{
}

public sealed class VoiceStateMsg : Msg
{
}

public sealed class RecordingStateMsg : Msg
{
}

public sealed class SessionStateMsg : Msg
{
}

/// <summary>The server's report of the device's unattended access, and its answer to a password request.</summary>
public sealed class UnattendedStateMsg : Msg
{
    public bool On { get; set; }

    /// <summary>The request id of the password this report answers; empty in an ordinary report.</summary>
    public string RequestId { get; set; } = "";

    /// <summary>Why the server refused the password; empty when it did not.</summary>
    public string PasswordProblem { get; set; } = "";

    public bool AwaitingConfirm { get; set; }
    public bool HasPassword { get; set; }
}

public sealed class OutsiderStateMsg : Msg
{
}

public sealed class OutsiderCodeMsg : Msg
{
}

public sealed class SysActionMsg : Msg
{
}

public sealed class SysActionResultMsg : Msg
{
}

/// <summary>The machine's user asks for a call from support.</summary>
public sealed class RequestCallMsg : Msg
{
    public string ContactName { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string Issue { get; set; } = "";
    public string Details { get; set; } = "";
    public byte[]? Screenshot { get; set; }
}

public sealed class ClientClosingMsg : Msg
{
}

public sealed class ClientUninstallingMsg : Msg
{
}

/// <summary>Each step of an update, reported to the server.</summary>
public sealed class UpdateReportMsg : Msg
{
    public string Version { get; set; } = "";
    public string Step { get; set; } = "";
    public string Detail { get; set; } = "";
}

public sealed class ParticipantsMsg : Msg
{
}

public sealed class DeclineSessionMsg : Msg
{
}

public sealed class ConsentGrantedMsg : Msg
{
}

public sealed class MonitorsMsg : Msg
{
}

public sealed class SysInfoMsg : Msg
{
}

public sealed class PrivacyStateMsg : Msg
{
}

public sealed class VoiceTalkMsg : Msg
{
}

public sealed class VoiceMicAnswerMsg : Msg
{
}

/// <summary>The host's reply in the end-to-end handshake: the session key wrapped for one viewer,
/// signed by the host's identity key when it has one.</summary>
public sealed class E2eKeyMsg : Msg
{
    /// <summary>The viewer's ephemeral public key the reply is for.</summary>
    public string For { get; set; } = "";
    public string HostPub { get; set; } = "";
    public uint SenderId { get; set; }
    public string Nonce { get; set; } = "";
    public string Wrapped { get; set; } = "";
    public string IdentityPub { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class BridgeAskMsg : Msg
{
}

public sealed class BridgeKeyMsg : Msg
{
}

public sealed class BridgeEndMsg : Msg
{
}

public sealed class SubscribeMsg : Msg
{
}

public sealed class QualityMsg : Msg
{
}

public sealed class MouseMsg : Msg
{
}

public sealed class KeyMsg : Msg
{
}

public sealed class ClipboardMsg : Msg
{
}

public sealed class ClipboardRequestMsg : Msg
{
}

public sealed class FileListRequestMsg : Msg
{
}

public sealed class FileListMsg : Msg
{
}

public sealed class FileOfferMsg : Msg
{
}

public sealed class FileAcceptMsg : Msg
{
}

public sealed class FileDoneMsg : Msg
{
}

public sealed class FilePullMsg : Msg
{
}

/// <summary>Offers a set of files and folders; the chunks follow as binary frames keyed "setId#index".</summary>
public sealed class FileSetOfferMsg : Msg
{
    public string SetId { get; set; } = "";
    public long TotalBytes { get; set; }

    /// <summary>Where to save on the receiving side; empty for its default folder.</summary>
    public string TargetDir { get; set; } = "";

    public List<FileSetEntry> Entries { get; set; } = new();
}

/// <summary>One file or folder of a set, by its path relative to the set.</summary>
public sealed class FileSetEntry
{
    public string Path { get; set; } = "";
    public bool IsDir { get; set; }
    public long Size { get; set; }
}

public sealed class FileSetAcceptMsg : Msg
{
}

public sealed class FileSetProgressMsg : Msg
{
}

/// <summary>The receiver's answer once a file set is saved.</summary>
public sealed class FileSetDoneMsg : Msg
{
    public string SetId { get; set; } = "";
    public bool Ok { get; set; }
    public string SavedDir { get; set; } = "";
    public string? Error { get; set; }
    public List<string> SavedPaths { get; set; } = new();
    public List<string> Skipped { get; set; } = new();
}

public sealed class FileSetPullMsg : Msg
{
}

public sealed class SelectionRequestMsg : Msg
{
}

public sealed class StaffChatInfo
{
}
