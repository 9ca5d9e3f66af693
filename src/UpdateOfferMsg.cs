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
