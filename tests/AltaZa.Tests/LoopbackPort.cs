using System.Net;
using System.Net.Sockets;

namespace AltaZa.Tests
{
    /// <summary>
    /// A loopback port that is free when asked, for the stand-in servers the tests start.
    /// </summary>
    internal static class LoopbackPort
    {
        public static int Free()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
