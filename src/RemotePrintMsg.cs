#nullable enable

namespace BraviNia.Shared;

/// <summary>
/// Console → machine (inside a <see cref="Routed"/> wrapper): turn the remote printer
/// on or off.
/// </summary>
public sealed class RemotePrintMsg : Msg
{
    /// <summary>
    /// True turns the remote printer on, false turns it off.
    /// </summary>
    public bool On { get; set; }

    /// <summary>Who asked. A display name, not an account id.</summary>
    public string Technician { get; set; } = "";
}

/// <summary>
/// Machine → console: the state after asking, and if that was "no", what was missing.
/// </summary>
public sealed class RemotePrintStateMsg : Msg
{
    /// <summary>
    /// The state after the request, which can be false even when On was asked for; Error then says
    /// why.
    /// </summary>
    public bool On { get; set; }

    /// <summary>How many jobs have been given to the printer but not yet
    /// delivered.</summary>
    public int Lost { get; set; }

    /// <summary>The printer being named.</summary>
    public string Printer { get; set; } = "";
    public string Technician { get; set; } = "";

    /// <summary>Empty when it worked; else one plain sentence saying what to do.</summary>
    public string Error { get; set; } = "";
}

/// <summary>
/// Machine → console (inside a <see cref="Routed"/> wrapper): a job has arrived. The bytes
/// are not in this message; it names the job (<see cref="JobId"/>) they belong to.
/// </summary>
public sealed class RemotePrintJobMsg : Msg
{
    /// <summary>The job's id, named by the agent.</summary>
    public string JobId { get; set; } = "";

    /// <summary>Length of the document in bytes.</summary>
    public long Bytes { get; set; }

    /// <summary>Whose request this is.</summary>
    public string Technician { get; set; } = "";

    /// <summary>What it is, as named by the application that sent it.</summary>
    public string Document { get; set; } = "";

    /// <summary>Where the agent spooled the arriving bytes.</summary>
    public string Path { get; set; } = "";
}

/// <summary>
/// App process → service: print one finished document.
/// </summary>
public sealed class PrintFileMsg : Msg
{
    /// <summary>The id the agent named in its <see cref="RemotePrintJobMsg"/>.</summary>
    public string JobId { get; set; } = "";

    /// <summary>
    /// A display name, passed through for the job record.
    /// </summary>
    public string Technician { get; set; } = "";

    /// <summary>The file already rendered.</summary>
    public string Path { get; set; } = "";

    /// <summary>What the document was called, for the printer's job list and nothing else.</summary>
    public string Name { get; set; } = "";
}

/// <summary>
/// Service → app process: what happened.
/// </summary>
public sealed class PrintFileResultMsg : Msg
{
    /// <summary>
    /// When false, Error holds the reason and Pages should not be relied on.
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>Pages printed.</summary>
    public int Pages { get; set; }

    /// <summary>Echoed from the request.</summary>
    public string JobId { get; set; } = "";

    /// <summary>
    /// The printer used, so the console can name it back to the technician.
    /// </summary>
    public string Printer { get; set; } = "";
    /// <summary>
    /// Empty when Ok is true.
    /// </summary>
    public string Error { get; set; } = "";
}
