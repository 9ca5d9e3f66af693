using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BraviNia.Shared;

/// <summary>
/// The network cards this computer could be woken through, and the
/// Wake-on-LAN packets that wake a computer.
/// </summary>
public static class WakeOnLan
{
    /// <summary>Every wired and wireless network card worth recording.</summary>
    public static List<NetworkCard> Cards()
    {
        var cards = new List<NetworkCard>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only Ethernet and Wi-Fi kinds are considered; other kinds are skipped before any
                // name test.
                if (ni.NetworkInterfaceType is not (
                        NetworkInterfaceType.Ethernet      or NetworkInterfaceType.FastEthernetT
                        or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211
                        or NetworkInterfaceType.GigabitEthernet))
                    continue;

                // Virtual switches, tunnels and Bluetooth are not cards a
                // wake packet can reach.
                string probe = (ni.Name + " " + ni.Description).ToLowerInvariant();
                // The filter matches substrings of the name and description in lower case, so a
                // physical card named with one of these words is dropped too.
                if (new[] { "virtual", "hyper-v", "vmware", "virtualbox", "vpn",
                            "tap-", "wan miniport", "bluetooth", "loopback",
                            "wi-fi direct", "tunnel" }.Any(probe.Contains))
                    continue;

                byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                // Bit 0x02 of the first byte marks a locally administered address, as randomised
                // and virtual ones are.
                if (mac.Length != 6 || mac.All(b => b == 0) || (mac[0] & 0x02) != 0)
                    continue; // nothing, or not a globally-administered address

                var card = new NetworkCard
                {
                    Mac   = Convert.ToHexString(mac),
                    Wired = ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211,
                };

                // Addresses are recorded only while the card is up; a card that is down is still
                // kept with no networks.
                if (ni.OperationalStatus == OperationalStatus.Up)
                    foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        int prefix = addr.PrefixLength;
                        // /0 and /32 are skipped because they name no shared network.
                        if (prefix <= 0 || prefix >= 32) continue;
                        card.Networks.Add(NetworkOf(addr.Address, prefix));
                    }

                // Duplicate MACs keep the first card seen.
                if (cards.All(c => c.Mac != card.Mac)) cards.Add(card);
            }
        }
        catch
        {
            // The cards could not be read: report none.
        }
        return cards;
    }

    /// <summary>
    /// The network an address is on, in <c>dotted/bits</c> form.
    /// </summary>
    public static string NetworkOf(IPAddress ip, int prefix)
    {
        byte[] b = ip.GetAddressBytes();
        uint   v = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        // A prefix of 0 gives mask 0; shifting a uint by 32 would wrap back to a shift of 0.
        uint   m = prefix <= 0 ? 0 : uint.MaxValue << (32 - prefix);
        v &= m;
        return $"{v >> 24}.{(v >> 16) & 0xff}.{(v >> 8) & 0xff}.{v & 0xff}/{prefix}";
    }

    // ---------------------------------------------------------------

    /// <summary>
    /// The magic packet.
    ///
    /// Six bytes of <c>0xFF</c>, then the target's own address sixteen
    /// times over.
    /// </summary>
    public static byte[] MagicPacket(string mac)
    {
        byte[] m = Convert.FromHexString(NormaliseMac(mac)
            ?? throw new ArgumentException("not a MAC address", nameof(mac)));
        byte[] p = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) p[i] = 0xFF;
        for (int i = 0; i < 16; i++) Buffer.BlockCopy(m, 0, p, 6 + i * 6, 6);
        return p;
    }

    /// <summary>
    /// The hexadecimal digits of a MAC address, upper case, with every
    /// other character dropped; null unless exactly twelve remain.
    /// </summary>
    public static string? NormaliseMac(string? mac)
    {
        if (mac is null) return null;
        // Example: "aa-bb-cc-dd-ee-ff" gives "AABBCCDDEEFF".
        string s = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        // An all-zero address is what an unfilled field looks like, and a
        // broadcast address is not a card. Either would address a stranger.
        if (s.Length != 12 || s == "000000000000" || s == "FFFFFFFFFFFF")
            return null;
        return s;
    }

    /// <summary>
    /// Sends a magic packet for every address given, from every network
    /// this machine is on, to the general broadcast address and to that
    /// network's own, on each of the wake ports.
    /// </summary>
    /// <returns>How many packets were sent.</returns>
    public static int Send(IEnumerable<string> macs,
                           Action<IPEndPoint, IPEndPoint, byte[]>? sender = null)
    {
        // Invalid addresses are dropped quietly; the call throws only if none are left.
        var packets = macs.Select(NormaliseMac)
                          .Where(m => m is not null)
                          .Distinct()
                          .Select(m => MagicPacket(m!))
                          .ToList();
        if (packets.Count == 0)
            throw new InvalidOperationException("no network card address to wake");

        sender ??= SendUdp;

        int sent = 0;
        string? lastError = null;
        // The number sent is networks × distinct targets × ports × packets; example: 2 networks, 2
        // targets, 2 ports and 1 packet give 8.
        foreach (var (local, broadcast) in LocalNetworks())
            foreach (var target in new[] { IPAddress.Broadcast, broadcast }.Distinct())
                foreach (int port in Ports)
                    foreach (var packet in packets)
                    {
                        try
                        {
                            // Binding to each local address makes the broadcast leave through that
                            // network's interface.
                            sender(new IPEndPoint(local, 0), new IPEndPoint(target, port), packet);
                            sent++;
                        }
                        catch (Exception ex)
                        {
                            // One failed send does not stop the rest; only the last error is kept,
                            // for the case where none succeed.
                            lastError = ex.Message;
                        }
                    }

        if (sent == 0)
            throw new InvalidOperationException(
                lastError ?? "this machine is not on any network it could send from");
        return sent;
    }

    /// <summary>
    /// Every IPv4 address this machine is up on, with its network's
    /// broadcast address.
    /// </summary>
    public static List<(IPAddress Address, IPAddress Broadcast)> LocalNetworks()
    {
        var networks = new List<(IPAddress Address, IPAddress Broadcast)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                int prefix = addr.PrefixLength;
                // /31 and /32 have no usable broadcast address, so they are skipped.
                if (prefix <= 0 || prefix >= 31) continue;

                byte[] b = addr.Address.GetAddressBytes();
                uint   v = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]
                           | ~(uint.MaxValue << (32 - prefix));
                networks.Add((addr.Address,
                              new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16),
                                                    (byte)(v >> 8), (byte)v })));
            }
        }
        return networks;
    }

    private static void SendUdp(IPEndPoint from, IPEndPoint to, byte[] packet)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = true,
        };
        socket.Bind(from);
        socket.SendTo(packet, to);
    }

    /// <summary>Whether two lists of networks have one in common.</summary>
    public static bool ShareANetwork(IEnumerable<string> a, IEnumerable<string> b)
        => a.Intersect(b).Any();

    /// <summary>
    /// UDP discard (9) and echo (7) are the usual wake ports.
    /// </summary>
    public static readonly int[] Ports = [9, 7];
}
