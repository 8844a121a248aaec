// Stand-in for the game's server (not the real one): the UDP room relay and the /v1 JSON API on one
// port, everything kept in memory. Start: dotnet run --project stubs/GameServer -- --port PORT
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElteRel.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = "127.0.0.1";
            int port = 7788;
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = Int(args[i], value); i++; break;
                    case "--host": host = value ?? throw Usage("--host needs an address"); i++; break;
                    case "--min-rated-seconds": options.MinRatedSeconds = Int(args[i], value); i++; break;
                    case "--report-wait": options.ReportWait = Int(args[i], value); i++; break;
                    case "--help": case "-h":
                        Console.WriteLine("GameServer (stand-in for the ElteRel server) --port PORT [--host ADDRESS] [--min-rated-seconds N] [--report-wait N]");
                        return 0;
                    default: throw Usage("unknown argument " + args[i]);
                }
            }
            if (!IPAddress.TryParse(host, out IPAddress address)) throw Usage("--host must be an IP address");

            // The relay and the API share one port number: UDP first (port 0 picks a free one), then TCP on it.
            UdpClient udp = null;
            TcpListener tcp = null;
            for (int attempt = 0; attempt < 20 && tcp == null; attempt++)
            {
                udp = new UdpClient(new IPEndPoint(address, port));
                int bound = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                try
                {
                    tcp = new TcpListener(address, bound);
                    tcp.Start();
                }
                catch (SocketException) when (port == 0)
                {
                    udp.Dispose();
                    tcp = null;
                }
            }
            if (tcp == null) { Console.Error.WriteLine("Couldn't bind a free port."); return 1; }
            int actual = ((IPEndPoint)tcp.LocalEndpoint).Port;

            var api = new Api(options);
            var relay = new Relay(udp);
            new Thread(relay.Run) { IsBackground = true, Name = "relay" }.Start();
            var http = new HttpServer(tcp, api);
            http.Start();
            // Tests read this line to learn the port.
            Console.WriteLine("ElteRel game server stand-in listening on " + address + ":" + actual + " (UDP relay + HTTP /v1)");
            Console.Out.Flush();

            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => quit.Set();
            quit.Wait();
            return 0;
        }

        static int Int(string name, string value)
        {
            if (value == null || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0)
                throw Usage(name + " needs a whole number");
            return n;
        }

        static Exception Usage(string why)
        {
            Console.Error.WriteLine("GameServer: " + why);
            Environment.Exit(2);
            return new InvalidOperationException(why);
        }
    }

    /// <summary>Settings a test may change; the rest of the ranked config is fixed in Ranked.cs.</summary>
    public sealed class Options
    {
        public int MinRatedSeconds = 60;
        public int ReportWait = 90;
    }
}
