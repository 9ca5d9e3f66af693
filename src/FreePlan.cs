namespace BraviNia.Shared;

/// <summary>The Free and Basic plans, in words — what they are called, what they
/// are allowed, and the sentences a user reads when one refuses something.</summary>
public static class FreePlan
{
    public const string Name = "free";
    public const string BasicName = "basic";
    public const string FullName = "The Basic Version for Remote Workers";
    public const string ShortName = "Basic";
    public const string TheName = "the Basic version";
    public const string FreeFullName = "The Free Version";
    public const string FreeShortName = "Free";
    public const string FreeTheName = "the Free version";
    public const int FreeMachines = 1;
    /// <summary>The fewest machines the Basic plan allows.</summary>
    public const int MaxMachines = 3;
    /// <summary>
    /// Basic allowances are clamped between 3 and this: 0 or less asked for gives 3, 50 gives 20.
    /// </summary>
    public const int MostMachines = 20;
    public const int RemovalsPerMonth = 2;
    public const string NoAttended = "The Free version is unattended only: nobody at the computer is asked. Upgrade to the Basic version to connect with somebody there.";
    public const string NeedsPassword = "This computer has no unattended password, which the Free version requires. Run the installer again and choose one.";

    /// <summary>How many machines the plan allows. Free allows one; otherwise a
    /// plan that sets no number takes the smallest allowance, and any number is
    /// kept between the smallest and the largest.</summary>
    public static int MachinesFor(string plan, int paidFor)
        => IsFree(plan) ? FreeMachines : Math.Clamp(paidFor <= 0 ? MaxMachines : paidFor, MaxMachines, MostMachines);

    /// <summary>
    /// Plan names compare without case; null is neither plan.
    /// </summary>
    public static bool IsFree(string? plan) => string.Equals(plan, Name, StringComparison.OrdinalIgnoreCase);
    public static bool IsBasic(string? plan) => string.Equals(plan, BasicName, StringComparison.OrdinalIgnoreCase);
    public static bool Is(string? plan) => IsFree(plan) || IsBasic(plan);

    /// <summary>Basic may connect with somebody at the computer, who is asked to
    /// allow it; Free is unattended only.</summary>
    public static bool Attended(string? plan) => IsBasic(plan);

    /// <summary>The name without "The", for "<c>…</c> computers" and "<c>…</c> users".</summary>
    public static string ShortNameOf(string? plan)
        => IsFree(plan) ? FreeShortName : ShortName;

    /// <summary>The plan's full name.</summary>
    public static string FullNameOf(string? plan) => IsFree(plan) ? FreeFullName : FullName;

    /// <summary>The name that follows a verb — "upgrade to <c>X</c>".</summary>
    public static string TheNameOf(string? plan) => IsFree(plan) ? FreeTheName : TheName;

    /// <summary>What a user reads when the plan has no room for another computer.</summary>
    public static string TooManyFor(string? plan, int allowed)
    {
        if (IsFree(plan))
            return $"The Free version allows {FreeMachines} computer. Remove it in the console or the portal, or upgrade to the Basic version for more.";
        // At the ceiling there is no more to buy, so the message drops the advice to add a
        // computer on Billing.
        if (allowed >= MostMachines)
            return $"The Basic version allows {allowed} computers at most. Remove one in the console or the portal, or upgrade.";
        return $"The Basic version allows {allowed} computers. Add a computer on Billing in the portal, remove one in the console or the portal, or upgrade.";
    }

    /// <summary>What a user reads when the computer asks for help on a plan that
    /// does not let it.</summary>
    public static string NoAskingFor(string? plan)
        => IsFree(plan)
            ? NoAttended
            : "The Basic version cannot ask for help from the computer: connect to it from the console, and the person there is asked to allow it.";

    public static readonly string[] Tools = { "Files", "Print on my printer", "Print a file on their printer" };

    /// <summary>The messages a session on these plans may send.</summary>
    public static bool MaySend(Msg m) => m is
        SubscribeMsg or QualityMsg or MouseMsg or KeyMsg or PingMsg or SysActionMsg
        or TypeTextMsg or E2eHelloMsg
        or FileListRequestMsg or FileListMsg or FileOfferMsg or FileAcceptMsg or FileDoneMsg
        or FilePullMsg or FileSetOfferMsg or FileSetAcceptMsg or FileSetProgressMsg
        or FileSetDoneMsg or FileSetPullMsg or SelectionRequestMsg
        or ClipboardMsg or ClipboardRequestMsg
        or BridgeAskMsg or BridgeKeyMsg or BridgeEndMsg or RemotePrintMsg or PrintFileMsg;

    /// <summary>Only one kind of binary frame is allowed.</summary>
    public static bool MaySendBinary(ReadOnlySpan<byte> b)
        => b.Length > 0 && BinKind.Of(b[0]) == BinKind.FileAck;
}
