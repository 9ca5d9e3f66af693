#nullable enable
using System.Net;
using System.Net.Sockets;

namespace BraviNia.Shared;

// ---------------------------------------------------------------------------
// Where a program may connect to, and the largest number of sessions one person
// may have open at once.
// ---------------------------------------------------------------------------

/// <summary>
/// Refuses a server address that is not encrypted and is not on a private network.
/// Only addresses of private networks, local host names, and single-word names that
/// can only be resolved locally are waived; anything else is refused.
/// </summary>
public static class SecureTransport
{
    /// <summary>Null when the address is fine; otherwise the reason, and exactly what to do.</summary>
    public static string? Refusal(string url)
    {
        // Null, empty and whitespace all give the same plain message.
        if (string.IsNullOrWhiteSpace(url))
            return "No server address is set.";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return $"'{url}' is not a server address.";
        // Encrypted schemes are accepted before any host check, so any host is allowed with them.
        if (uri.Scheme is "https" or "wss")
            return null;
        // Any scheme other than the four known ones is refused, whatever the host.
        if (uri.Scheme is not ("http" or "ws"))
            return $"'{uri.Scheme}' is not a way to reach the server.";
        // Only unencrypted http or ws gets here, and only a private host is waived.
        if (IsPrivateHost(uri.Host))
            return null;
        return $"Refusing to connect to {uri.Host} without encryption. "
             + "The server address must start with https:// (or wss://). Please reinstall from your provider's download page.";
    }

    /// <summary>
    /// True only for a host that is on a private network. Anything that does not parse
    /// as an IP address must be a name, and names are checked against a short list of
    /// suffixes which exist only on the network they are used in.
    /// </summary>
    public static bool IsPrivateHost(string host)
    {
        // Brackets and a trailing dot are stripped first, so "[::1]" and "Example.LAN." match the
        // checks below.
        host = host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();

        // These suffixes are not delegated in the public DNS, so they resolve only on
        // a local network.
        if (host == "localhost"
            || host.EndsWith(".localhost")
            || host.EndsWith(".local")
            || host.EndsWith(".lan")
            || host.EndsWith(".test")
            || host.EndsWith(".internal")
            || host.EndsWith(".home.arpa"))
        {
            return true;
        }

        // A name with no dot, like "fileserver", counts as private; any dotted name not on the
        // list is refused.
        if (!IPAddress.TryParse(host, out var ip))
            return !host.Contains('.');  // a single-word name resolves only locally

        if (IPAddress.IsLoopback(ip))
            return true;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // 172.16 to 172.31 is a /12 because only the low four bits of the second byte vary: 16
            // is 0001 0000, 31 is 0001 1111.
            return b[0] == 10                                            // 10.0.0.0/8
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)             // 172.16.0.0/12
                || (b[0] == 192 && b[1] == 168)                          // 192.168.0.0/16
                || (b[0] == 169 && b[1] == 254)                          // 169.254.0.0/16  link-local
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);           // 100.64.0.0/10   tailnet
        }
        // Any other IPv6 address counts as public.
        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
    }

    /// <summary>
    /// Same test as Refusal, but throws with the reason, for callers that stop on an unencrypted
    /// address.
    /// </summary>
    public static void Require(string url)
    {
        var why = Refusal(url);
        if (why is not null) throw new InsecureServerException(why);
    }
}

public sealed class InsecureServerException(string message) : Exception(message);

/// <summary>
/// The most remote-computer sessions one person may have open at a time.
/// <para>
/// A brief handover — ending one, and starting the next while it is still closing —
/// has to be possible, so this counts rather than refusing a second connection. One
/// counter for the whole program, not one per screen: opening a second session from
/// inside a first's window is the same decision as opening it from Connect.
/// </para>
/// </summary>
public static class SessionLimit
{
    /// <summary>
    /// Shared by the whole program, not per window.
    /// </summary>
    public const int PerTechnician = 2;

    /// <summary>
    /// Whether another session may open while these are already open, and why not if it
    /// may not — said in words a technician can act on.
    /// </summary>
    public static string? Refusal(IReadOnlyCollection<string> openOn)
    {
        // Counts every open session, named or not, so with 2 open a third is refused.
        if (openOn.Count < PerTechnician) return null;
        // Blank names are left out of the list but still counted, so the message can read "2
        // machines" with one name or none.
        var named = openOn.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var which = named.Count == 0 ? "" : $" ({string.Join(" and ", named)})";
        return $"You are already connected to {PerTechnician} machines{which}. "
             + $"{PerTechnician} at a time is the most — close one of those sessions first.";
    }
}
