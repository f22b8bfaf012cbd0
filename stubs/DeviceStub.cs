// A stand-in for the video wall processor, which is not here: it answers the program's command
// lines on TCP with [Success] or [Failed] after checking them against Api's vocabulary and ranges,
// and answers the UDP device search on port 5002. It keeps no picture state and drives no displays.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vwp19Control.Stubs
{
    internal static class DeviceStub
    {
        /// <summary>Usage: DeviceStub.exe [address] [port]; defaults 127.0.0.1 and 23.</summary>
        private static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : Api.TelnetPort;
            new Thread(AnswerSearches) { IsBackground = true }.Start();
            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("Device stand-in on " + address + ":" + port + ", search on UDP " + Discovery.Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate() { Serve(client); }) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string answer = Accepts(line) ? Api.SuccessToken : Api.FailedToken;
                        Console.WriteLine(line + "  ->  " + answer);
                        writer.WriteLine(answer);
                    }
                }
            }
            catch (IOException)
            {
                // The program went away mid-line.
            }
        }

        /// <summary>Whether the unit would take the command: its vocabulary, with the ranges of Api.Reference.</summary>
        internal static bool Accepts(string line)
        {
            string[] t = Api.Normalize(line).Split(' ');
            if (t.Length < 3 || t[0] != "SET") return false;
            string[] a = new string[t.Length - 3];
            Array.Copy(t, 3, a, 0, a.Length);
            switch (t[1] + " " + t[2])
            {
                case "VID SRC": return a.Length == 1 && In(a[0], 1, 6);
                case "AUD SRC": return a.Length == 1 && In(a[0], 1, 3);
                case "OUT RES": return a.Length == 2 && Output(a[0]) && In(a[1], 1, Api.Resolutions.Length);
                case "OUT CLR": return OneOf(a, Api.ColorSpaces);
                case "OUT RNG": return OneOf(a, Api.Ranges);
                case "OUT FLP": return OneOf(a, Api.Flips);
                case "OUT BWE":
                case "OUT GAM": return OneOf(a, Api.Levels);
                case "OUT TON": return OneOf(a, Api.Tones);
                case "OUT BRI":
                case "OUT SAT":
                case "OUT CON":
                case "OUT HUE": return a.Length == 2 && Output(a[0]) && In(a[1], 0, 255);
                case "WAL LAY": return a.Length == 1 && Array.Exists(Api.WallLayouts, l => l.Code == a[0]);
                case "WAL RTE": return Ports(a, Api.WallWindows);
                case "ROT RTE": return Ports(a, Api.RotationWindows);
                case "WAL WIN":
                    return a.Length == 5 && In(a[0], 1, Api.WallWindows) && In(a[1], int.MinValue, int.MaxValue)
                        && int.Parse(a[1]) % 2 == 0 && In(a[2], int.MinValue, int.MaxValue)
                        && In(a[3], 1, int.MaxValue) && In(a[4], 1, int.MaxValue);
                case "ROT ANY":
                    return a.Length == 6 && In(a[0], 1, Api.RotationWindows) && In(a[1], int.MinValue, int.MaxValue)
                        && In(a[2], int.MinValue, int.MaxValue) && In(a[3], int.MinValue, int.MaxValue)
                        && In(a[4], int.MinValue, int.MaxValue) && In(a[5], 0, 359);
                case "WAL SAV":
                case "WAL LOD":
                case "ROT SAV":
                case "ROT LOD": return a.Length == 1 && In(a[0], 1, Api.PresetCount);
                case "ROT LAY": return a.Length == 1 && In(a[0], 1, Api.RotationLayouts.Length);
                case "EDI TYP": return a.Length == 2 && In(a[0], 1, Api.EdidPorts.Length) && Array.IndexOf(Api.EdidTypes, a[1]) >= 0;
                case "NET STA": return a.Length == 1 && Api.IsValidIPv4(a[0]);
                case "NET DHC":
                case "SYS RBT":
                case "SYS RST": return a.Length == 0;
                default: return false;
            }
        }

        private static bool In(string s, int min, int max)
        {
            int v;
            return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v) && v >= min && v <= max;
        }

        private static bool Output(string s)
        {
            return s == "ALL" || In(s, 1, Api.Outputs);
        }

        private static bool OneOf(string[] a, string[] values)
        {
            return a.Length == 2 && Output(a[0]) && Array.IndexOf(values, a[1]) >= 0;
        }

        private static bool Ports(string[] a, int count)
        {
            return a.Length == count && Array.TrueForAll(a, p => In(p, 1, count));
        }

        /// <summary>Answers each search request (0 4 0 4) with this unit's network settings.</summary>
        private static void AnswerSearches()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, Discovery.Port)))
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (request.Length != 4 || request[0] != 0 || request[1] != 4 || request[2] != 0 || request[3] != 4)
                        continue;
                    byte[] reply = Reply(LocalAddressFor(from));
                    Console.WriteLine("Search from " + from + "  ->  " + new IPAddress(new[] { reply[27], reply[28], reply[29], reply[30] }));
                    udp.Send(reply, reply.Length, from);
                }
            }
        }

        /// <summary>The address of this machine that faces the asker; connecting a UDP socket sends nothing.</summary>
        private static IPAddress LocalAddressFor(IPEndPoint peer)
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Connect(peer);
                return ((IPEndPoint)s.LocalEndPoint).Address;
            }
        }

        /// <summary>The 65-byte reply: 128 at byte 2, DHCP flag 4, host name 5-20, MAC 21-26, IP 27-30,
        /// mask 31-34, gateway 35-38, model 49-64.</summary>
        private static byte[] Reply(IPAddress ip)
        {
            byte[] r = new byte[65];
            byte[] own = ip.GetAddressBytes();
            r[2] = 128;
            r[4] = 0;
            Encoding.ASCII.GetBytes("WALL-STANDIN", 0, 12, r, 5);
            // A locally administered MAC ending in the address's last two bytes.
            byte[] mac = { 0x02, 0x00, 0x5E, 0x10, own[2], own[3] };
            Array.Copy(mac, 0, r, 21, 6);
            Array.Copy(own, 0, r, 27, 4);
            Array.Copy(new byte[] { 255, 255, 255, 0 }, 0, r, 31, 4);
            Array.Copy(IPAddress.Parse(Api.GatewayFor(ip.ToString())).GetAddressBytes(), 0, r, 35, 4);
            Encoding.ASCII.GetBytes(AppInfo.Model, 0, AppInfo.Model.Length, r, 49);
            return r;
        }
    }
}
