using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Vwp19Control
{
    public sealed class DiscoveredDevice
    {
        public string Ip;
        public string Mask;
        public string Gateway;
        public string Mac;
        public string HostName;
        public string Model;
        public bool Dhcp;
    }

    /// <summary>
    /// Device search. It is UDP, not TCP, and is a different transaction from the command
    /// protocol on port 23 - hence this class owns its own socket rather than reusing the TCP
    /// client.
    ///
    /// Why this exists: a unit comes off the factory with DHCP on, so the address it actually got
    /// is unknown until the site is surveyed with this.
    /// </summary>
    public static class Discovery
    {
        /// <summary>
        /// UDP search port, separate from the TCP command port Api.TelnetPort.
        /// </summary>
        public const int Port = 5002;

        /// <summary>
        /// The search request the device answers with its network settings.
        /// </summary>
        private static readonly byte[] Request =
        {
            0, 4, 0, 4
        };

        /// <summary>
        /// Sends a directed broadcast from every up interface and gathers replies for timeoutMs -
        /// the limited broadcast (255.255.255.255) is refused on some NICs, and a machine with
        /// both a wired and a wireless adapter needs both. Deduplicated by IP, since a device
        /// answers once per interface it can hear the request on.
        /// </summary>
        public static List<DiscoveredDevice> Search(int timeoutMs)
        {
            // Keyed by the IP inside the reply, so a device heard on several interfaces appears
            // once, holding its last reply.
            Dictionary<string, DiscoveredDevice> found = new Dictionary<string, DiscoveredDevice>();
            List<KeyValuePair<IPAddress, IPAddress>> interfaces = LocalInterfaces();
            // With no usable interface, one socket on any address sends only the limited
            // broadcast.
            if (interfaces.Count == 0)
            {
                interfaces.Add(new KeyValuePair<IPAddress, IPAddress>(
                    IPAddress.Any, IPAddress.Broadcast));
            }

            foreach (KeyValuePair<IPAddress, IPAddress> nic in interfaces)
            {
                Socket sock = null;
                try
                {
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sock.EnableBroadcast = true;
                    // Binding to the interface's own address sends the broadcast out through that
                    // adapter. Port 0 lets the system pick, and replies come back to this socket.
                    sock.Bind(new IPEndPoint(nic.Key, 0));
                    // Kept short so the loop can check the clock. Interfaces are searched one
                    // after another, so the search takes about interfaces × timeoutMs; 2 adapters
                    // at 2000 ms take about 4 s.
                    sock.ReceiveTimeout = 150;

                    TrySend(sock, IPAddress.Broadcast);
                    // When the mask was unavailable the directed broadcast equals the limited one,
                    // so it is not sent twice.
                    if (!nic.Value.Equals(IPAddress.Broadcast))
                    {
                        TrySend(sock, nic.Value);
                    }

                    byte[] buffer = new byte[512];
                    Stopwatch clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < timeoutMs)
                    {
                        try
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            // The sender address is not used; the device is identified by the IP
                            // inside its reply.
                            int len = sock.ReceiveFrom(buffer, ref from);
                            DiscoveredDevice d = Parse(buffer, len);
                            if (d != null)
                            {
                                found[d.Ip] = d;
                            }
                        }
                        catch (SocketException)
                        {
                            // ReceiveTimeout elapsed - loop and check the clock
                        }
                    }
                }
                catch
                {
                    // one interface failing must not lose the others
                }
                finally
                {
                    if (sock != null)
                    {
                        sock.Close();
                    }
                }
            }
            return new List<DiscoveredDevice>(found.Values);
        }

        private static void TrySend(Socket sock, IPAddress dst)
        {
            try
            {
                sock.SendTo(Request, new IPEndPoint(dst, Port));
            }
            catch
            {
                // unreachable subnet on this interface - expected, not an error
            }
        }

        /// <summary>
        /// Directed broadcast per non-loopback IPv4 interface, derived as address OR NOT mask.
        /// </summary>
        private static List<KeyValuePair<IPAddress, IPAddress>> LocalInterfaces()
        {
            List<KeyValuePair<IPAddress, IPAddress>> list = new List<KeyValuePair<IPAddress, IPAddress>>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        IPAddress broadcast = IPAddress.Broadcast;
                        try
                        {
                            byte[] addr = a.Address.GetAddressBytes();
                            byte[] mask = a.IPv4Mask.GetAddressBytes();
                            byte[] b = new byte[4];
                            for (int i = 0; i < 4; i++)
                            {
                                b[i] = (byte)(addr[i] | ~mask[i]);
                            }
                            broadcast = new IPAddress(b);
                        }
                        catch
                        {
                            // mask unavailable - the limited broadcast is used instead
                        }
                        list.Add(new KeyValuePair<IPAddress, IPAddress>(a.Address, broadcast));
                    }
                }
            }
            catch
            {
                // no interface enumeration available - fall back to the limited broadcast
            }
            return list;
        }

        private static DiscoveredDevice Parse(byte[] d, int len)
        {
            // 49 bytes cover every field read below except the model. A reply must have 128 at
            // byte 2; the request has 0 there, so a received copy of it is dropped.
            if (len < 49 || d[2] != 128)
            {
                return null;
            }
            DiscoveredDevice r = new DiscoveredDevice();
            // Any nonzero byte 4 counts as DHCP on.
            r.Dhcp = d[4] != 0;
            // Host name is bytes 5-20, stopping at the first zero byte.
            r.HostName = AsciiZ(d, 5, 16);
            // MAC is bytes 21-26, written as upper-case hex pairs joined by hyphens.
            r.Mac = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                d[21], d[22], d[23], d[24], d[25], d[26]);
            // Address, mask and gateway are 4 bytes each, starting at 27, 31 and 35.
            r.Ip = d[27] + "." + d[28] + "." + d[29] + "." + d[30];
            r.Mask = d[31] + "." + d[32] + "." + d[33] + "." + d[34];
            r.Gateway = d[35] + "." + d[36] + "." + d[37] + "." + d[38];
            // Model is bytes 49-64 and is read only when the reply reaches 65 bytes; a shorter
            // reply gives an empty model.
            r.Model = len >= 65 ? AsciiZ(d, 49, 16) : "";
            return r;
        }

        private static string AsciiZ(byte[] d, int offset, int max)
        {
            int n = 0;
            // Stops at max even without a terminator. The length checks in Parse keep offset + max
            // within the received bytes.
            while (n < max && d[offset + n] != 0)
            {
                n++;
            }
            // ASCII decoding turns any byte above 127 into '?', and Trim drops padding spaces.
            return Encoding.ASCII.GetString(d, offset, n).Trim();
        }
    }
}
