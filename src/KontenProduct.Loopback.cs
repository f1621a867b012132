using System.Net;
using System.Net.Sockets;

namespace FenvaRix;

public static partial class KontenProduct
{
    /// <summary>
    /// True only when a socket can really be bound to [::1], so Kestrel is never handed an IPv6
    /// loopback address it cannot listen on.
    /// </summary>
    internal static bool IPv6LoopbackAvailable()
    {
        if (!Socket.OSSupportsIPv6) return false;
        try { var l = new TcpListener(IPAddress.IPv6Loopback, 0); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }
}
