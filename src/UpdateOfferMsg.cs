namespace BraviNia.Shared;

/// <summary>
/// An update offered to a machine.
/// </summary>
public sealed class UpdateOfferMsg : Msg
{
    /// <summary>
    /// Never null: a new, empty release is the default.
    /// </summary>
    public UpdateRelease Release { get; set; } = new();
}

/// <summary>
/// One release on offer: its version, the server path of its package, and the size and SHA-256 the download must match.
/// </summary>
public sealed class UpdateRelease
{
    public string Version { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
