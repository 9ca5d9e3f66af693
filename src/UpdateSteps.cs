namespace BraviNia.Shared;

/// <summary>
/// Where an update stands on a machine, and how the admin reads it:
/// offered, downloading, ready, installing, then installed, rolled
/// back, refused or failed.
/// </summary>
public static class UpdateSteps
{
    public const string Offered = "offered";
    public const string Downloading = "downloading";
    public const string Ready = "ready";
    public const string Installing = "installing";
    public const string Installed = "installed";
    public const string RolledBack = "rolled-back";
    public const string Refused = "refused";
    public const string Failed = "failed";

    /// <summary>
    /// Whether an update step is where the update was given up on.
    /// </summary>
    public static bool GivesUp(string step)
    {
        // Failed is not giving up: its wording says it will try again.
        return step == RolledBack || step == Refused;
    }

    public static string Words(string step)
    {
        switch (step)
        {
            case Offered: return "Offered";
            case Downloading: return "Downloading";
            // Ready means downloaded; installing waits until no one is connected.
            case Ready: return "Downloaded, waiting until nobody is connected";
            case Installing: return "Installing";
            case Installed: return "Updated";
            case RolledBack: return "Rolled back";
            case Refused: return "Refused";
            case Failed: return "Failed, will try again";
            // A step not listed is shown as its raw text.
            default: return step;
        }
    }
}

/// <summary>
/// The branding the server sends: the look and the logo.
/// </summary>
public sealed class BrandingMsg : Msg
{
    public BrandLook Look { get; set; } = new();

    /// <summary>
    /// The logo's bytes; <see cref="Hash"/> names which logo it is.
    /// </summary>
    public byte[]? Logo { get; set; }

    /// <summary>
    /// Hash can name a logo even when Logo is null.
    /// </summary>
    public string Hash { get; set; } = "";
}

public sealed class E2eReadyMsg : Msg
{
}

public sealed class E2eHelloMsg : Msg
{
    public string Pub { get; set; } = "";
}

public sealed class E2eModeMsg : Msg
{
    /// <summary>
    /// True when the channel is sealed after the handshake.
    /// </summary>
    public bool Sealed { get; set; }
}

public sealed class BrandLook
{
}
