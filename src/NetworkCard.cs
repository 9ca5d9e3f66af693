namespace BraviNia.Shared;

/// <summary>A network card this computer could be woken through.</summary>
public sealed class NetworkCard
{
    /// <summary>
    /// True for every accepted type except Wireless80211.
    /// </summary>
    public bool Wired { get; set; }

    public string Mac { get; set; } = "";

    public List<string> Networks { get; set; } = new();
}
