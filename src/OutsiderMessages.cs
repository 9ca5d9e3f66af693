#nullable enable
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

// ---------------------------------------------------------------------------
// Outsider mode — a visitor joining a session someone else has running.
//
// The visitor connects with a code the technician sent them, and is let into
// that one session once the person at the machine has allowed it.
// ---------------------------------------------------------------------------

/// <summary>
/// Guest → server: offers a code.
/// </summary>
public sealed class OutsiderConnectMsg : Msg
{
    /// <summary>
    /// The code as the guest typed it; OutsiderAccess.Clean is what brings codes to one form when
    /// building links.
    /// </summary>
    public string Code { get; set; } = "";
}

/// <summary>
/// One visit, for a record of help given. <see cref="Visitor"/> is the name the
/// guest typed; it is not checked against the connection.
/// </summary>
public sealed class OutsiderVisitMsg : Msg
{
    public string SessionId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string MachineName { get; set; } = "";
    /// <summary>
    /// Only a record of what was typed, and not used to grant anything.
    /// </summary>
    public string Visitor { get; set; } = "";
    /// <summary>For whom, and by whom, the helping is being done — the answers to
    /// "for whom?" and "by whom?"</summary>
    public string ForWhom { get; set; } = "";
    public string MadeBy { get; set; } = "";
    /// <summary>
    /// Kept apart from MadeBy, so the one who sent the invitation and the one who helped can
    /// differ.
    /// </summary>
    public string InvitedBy { get; set; } = "";
}

// ---------------------------------------------------------------------------
// Inviting a visitor into a session.
// ---------------------------------------------------------------------------

/// <summary>
/// Console → owner: ask for a visit code for the session the console is viewing.
/// </summary>
public sealed class OutsiderInviteRequestMsg : Msg
{
    /// <summary>
    /// The session being viewed; the code issued is for that session only.
    /// </summary>
    public string SessionId { get; set; } = "";
    /// <summary>
    /// For whom they are being invited — printed into the invitation letter and kept
    /// with the visit. Typed by the technician rather than taken from anywhere.
    /// </summary>
    public string For { get; set; } = "";
}

/// <summary>
/// Owner → console: a visit code, or the reason there isn't one. On success the
/// matching <see cref="OutsiderJoinedMsg"/> follows once a guest is let in.
/// </summary>
public sealed class OutsiderInviteMsg : Msg
{
    public string SessionId { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Null when no code was issued, along with an empty Code and an Error.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>For whom, as recorded — echoed back so the console can print it into
    /// the invitation letter without a second round trip.</summary>
    public string For { get; set; } = "";
    /// <summary>
    /// Empty on success; otherwise the reason there is no code.
    /// </summary>
    public string Error { get; set; } = "";
    public string State { get; set; } = "";
    public string Connected { get; set; } = "";
}

/// <summary>Console → owner: throw the visitor out. The owner's screen ends, the
/// guest's ends too, and the code (unless already used) is cancelled.</summary>
public sealed class OutsiderInviteCancelMsg : Msg
{
    /// <summary>
    /// Cancels by session, so any unused code for that session is cancelled with it.
    /// </summary>
    public string SessionId { get; set; } = "";
}

/// <summary>
/// Machine → owner (wrapped <see cref="Routed"/>): a visitor is asking to join the
/// session. The owner is shown it and has <see cref="Seconds"/> to answer before
/// the visitor is refused — silence is a refusal.
/// </summary>
public sealed class OutsiderJoinAskMsg : Msg
{
    public string SessionId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string Visitor { get; set; } = "";
    public string ForWhom { get; set; } = "";
    /// <summary>
    /// How long the owner has to answer; when it runs out with no answer the visitor is refused.
    /// </summary>
    public int Seconds { get; set; }
}

/// <summary>Owner → machine (wrapped). Answer to <see cref="OutsiderJoinAskMsg"/>.</summary>
public sealed class OutsiderJoinAnswerMsg : Msg
{
    public string SessionId { get; set; } = "";
    /// <summary>
    /// False refuses. Files only counts when Allow is true.
    /// </summary>
    public bool Allow { get; set; }
    /// <summary>Whether the visitor may also copy files.</summary>
    public bool Files { get; set; }
}

/// <summary>Owner → machine (wrapped): the visitor has gone; remove them from the
/// session.</summary>
public sealed class OutsiderRemoveMsg : Msg
{
    /// <summary>
    /// Names the session only, so any visitor in that session is removed.
    /// </summary>
    public string SessionId { get; set; } = "";
}

/// <summary>
/// A visitor has joined the session, or, with <see cref="Left"/>, has left it.
/// </summary>
public sealed class OutsiderJoinedMsg : Msg
{
    /// <summary>
    /// Decides which sentence Describe uses for what the visitor can do.
    /// </summary>
    public bool Files { get; set; }
    /// <summary>Who let them in — "the technician" when empty.</summary>
    public string By { get; set; } = "";
    /// <summary>
    /// When true, Describe says only that the visitor has left, ignoring Files and By.
    /// </summary>
    public bool Left { get; set; }
    public string Visitor { get; set; } = "";

    /// <summary>
    /// What the person at the machine is told when a visitor joins or leaves.
    /// </summary>
    public string Describe()
    {
        // A leaving visitor needs no access described, so this check comes first.
        if (Left) return $"{Visitor} has left.";
        // An empty By falls back to "the technician", so the sentence still reads whole.
        var from = By.Length == 0 ? "the technician" : By;
        var what = Files
            ? "They can see your screen, use the mouse and keyboard, and copy files."
            : "They can see your screen and use the mouse and keyboard.";
        // Always says the visitor is not from the IT company, so a guest is never taken for staff.
        return $"{Visitor} has joined at {from}'s request. They are not from your IT company. {what}";
    }
}

/// <summary>
/// The words used to ask someone for a code, and the WhatsApp and mail links that
/// carry them, so the words and the code stay together.
/// <para>
/// The link to the guest program is automatic: it is the address the devices talk
/// to, with <c>wss://</c> said as <c>https://</c>.
/// </para>
/// </summary>
public static class OutsideHelpMessage
{
    /// <summary>
    /// The site's web address, from the one address a device is configured with:
    /// <c>wss:</c> is <c>https:</c>, <c>ws:</c> is <c>http:</c>, over the same
    /// host and port. Empty when there is no address to work from.
    /// </summary>
    public static string WebBase(string serverUrl)
    {
        // Null or blank input, or a relative address, gives "", so callers test for empty rather
        // than catch.
        if (!Uri.TryCreate((serverUrl ?? "").Trim(), UriKind.Absolute, out var u)) return "";
        // Only wss and ws are mapped; any other scheme passes through unchanged, e.g. https stays
        // https.
        var scheme = u.Scheme switch { "wss" => "https", "ws" => "http", var s => s };
        return $"{scheme}://{u.Authority}";
    }

    /// <summary>
    /// The link that opens the join page in a browser. The code rides after the
    /// <c>#</c> — a fragment the server is never sent.
    /// </summary>
    public static string BrowserLink(string serverBase, string code)
        => serverBase.TrimEnd('/') + "/guest/web#" + OutsiderAccess.Clean(code);

    /// <summary>
    /// The page to download the guest program from.
    /// </summary>
    public static string GuestLink(string serverBase) => serverBase.TrimEnd('/') + "/guest";

    /// <summary>
    /// The whole message, preformatted and ready to copy or to put after a
    /// WhatsApp address. The code is written out in groups as well as the link,
    /// because not everyone opens links on the customer's screen.
    /// </summary>
    public static string Text(string serverBase, string code, string forWhom,
                              string technician, string company)
    {
        // "<technician> from <company>" when both are known, whichever one is known
        // otherwise, and "We" when there is neither.
        var who = technician.Length > 0 && company.Length > 0 ? $"{technician} from {company}"
                : technician.Length > 0 ? technician : company;
        // The name the technician wrote when setting the visit up, when there is one.
        var hello = forWhom.Trim().Length > 0 ? $"Hello {forWhom.Trim()}," : "Hello,";
        // CRLF line ends, so the text pastes the same into mail bodies and Windows programs.
        return string.Join("\r\n", new[]
        {
            hello, "",
            $"{(who.Length > 0 ? who + " is" : "We are")} asking for your help on a computer. To connect:", "",
            $"Code: {OutsiderAccess.Format(OutsiderAccess.Clean(code))}",
            $"It works once, within {(int)OutsiderAccess.Lifetime.TotalMinutes} minutes.", "",
            "In your web browser, nothing to install:",
            BrowserLink(serverBase, code), "",
            "Or download the guest program and type the code:",
            GuestLink(serverBase), "",
            "If you use The BraviNia Program yourself, choose Connect with a code in your own console.", "",
            "You will be let in once you have typed it.",
        });
    }

    /// <summary>WhatsApp's "send a message" link with the text prefilled and no
    /// phone number, so the technician picks the recipient in WhatsApp.</summary>
    public static string WhatsAppUrl(string text) => "https://wa.me/?text=" + Uri.EscapeDataString(text);

    /// <summary>A mailto: link with the text in the body and a fixed subject.</summary>
    public static string MailUrl(string text)
        => "mailto:?subject=" + Uri.EscapeDataString("A code to connect and help") + "&body=" + Uri.EscapeDataString(text);
}

/// <summary>
/// Web-page visitor connect — the browser page's opening message, giving the code
/// and who the visitor says they are.
/// </summary>
public sealed class GuestConnectMsg : Msg
{
    /// <summary>
    /// Checked with GuestRules.Problem before it is used.
    /// </summary>
    public string Code { get; set; } = "";
    /// <summary>The visitor's name, as typed on the web page. Shown to the person
    /// at the computer before they decide to let the session start.</summary>
    public string Name { get; set; } = "";
    /// <summary>The company the visitor says they are with. Empty means they did not
    /// say.</summary>
    public string Company { get; set; } = "";
}

/// <summary>
/// The ticket a guest is given once its code is accepted.
/// </summary>
public sealed class GuestTicketMsg : Msg
{
    /// <summary>
    /// What the guest sends after this; the code itself is only for the first step.
    /// </summary>
    public string Token { get; set; } = "";
}

/// <summary>
/// What a guest may type on the join page.
/// </summary>
public static class GuestRules
{
    /// <summary>
    /// Limits count trimmed characters, so spaces around the name do not use any up.
    /// </summary>
    public const int MaxName = 60;
    public const int MaxCompany = 80;

    /// <summary>
    /// Empty when the name and company will be accepted as they are, otherwise what
    /// is wrong with them — said back to the visitor rather than silently refused.
    /// </summary>
    public static string Problem(string name, string company)
    {
        var n = (name ?? "").Trim();
        // A null or blank name trims to nothing and is refused here; a one-letter name is refused
        // too.
        if (n.Length < 2) return "Type your name — the person at the computer is shown it before they decide.";
        if (n.Length > MaxName) return $"Keep your name under {MaxName} characters.";
        // The company may be empty and is only refused for being too long.
        if ((company ?? "").Trim().Length > MaxCompany) return $"Keep the company under {MaxCompany} characters.";
        return "";
    }

    /// <summary>
    /// What the machine sees beside a guest — worded so it cannot be mistaken for a
    /// company that was verified. There is no registered list of companies, so
    /// nothing is verified here; the label says that flat out.
    /// </summary>
    public static string CompanyLabel(string company)
    {
        var c = (company ?? "").Trim();
        // The "not checked" wording is kept even with no company, so the label never reads as
        // verified.
        if (c.Length <= 0) return "a guest — not checked";
        return $"{c}, a guest — not checked";
    }
}
