/*
 * A Msg subclass carrying a single Path string, empty by default.
 */
namespace BraviNia.Shared;

public sealed class PortalLinkRequestMsg : Msg
{
    public string Path { get; set; } = "";
}
