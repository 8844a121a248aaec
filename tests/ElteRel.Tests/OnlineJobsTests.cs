using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ElteRel.Net;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// Online and social jobs between two players on this machine. The game reads -server from
    /// Environment.GetCommandLineArgs, which a test host can't set, so each player is a player process
    /// (player.dll, its own --data folder and -netProfile, -server 127.0.0.1:PORT) driven through its
    /// console on standard input and read on standard output, against the server stand-in started by
    /// the test on a free loopback port (GameServer.dll --port 0).
    /// </summary>
    public sealed class OnlineJobsTests
    {
        // ------------------------------------------------------------------ the relay's refusals

        [Fact]
        public async Task RelayRefusesAWrongCodeAndAFullRoomAndClosesTheGuestsRoomWhenTheHostLeaves()
        {
            using var server = new GameServer();
            var relay = new IPEndPoint(IPAddress.Loopback, server.Port);
            using var host = new ServerTunnel(relay);
            using var guest = new ServerTunnel(relay);
            using var third = new ServerTunnel(relay);

            var wrong = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync("ZZZZZZ").WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonNoRoom, wrong.Reason);
            Assert.StartsWith("No game found for that code.", wrong.Message);

            ServerTunnel.Seat hosted = await host.HostAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(hosted.Host);
            Assert.Matches("^[A-Z0-9]{6}$", hosted.Code);
            ServerTunnel.Seat joined = await guest.JoinAsync(hosted.Code.ToLowerInvariant()).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(joined.Host);
            Assert.Equal(hosted.Code, joined.Code);

            var full = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync(hosted.Code).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonFull, full.Reason);

            host.Dispose();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!guest.ClosedByServer && DateTime.UtcNow < until) await Task.Delay(50);
            Assert.True(guest.ClosedByServer);
            var gone = await Assert.ThrowsAsync<ServerTunnel.RefusedException>(() => third.JoinAsync(hosted.Code).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(ServerTunnel.ReasonNoRoom, gone.Reason);
        }
    }

    /// <summary>The server stand-in as a process on a free loopback port (the port its first line names).</summary>
    sealed class GameServer : IDisposable
    {
        readonly Process process;
        public readonly int Port;

        public GameServer(params string[] args) : this(0, args) { }

        public GameServer(int port, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(port.ToString());
            foreach (string a in args) start.ArgumentList.Add(a);
            process = Process.Start(start);
            string first = process.StandardOutput.ReadLine() ?? "";
            var m = System.Text.RegularExpressions.Regex.Match(first, @"listening on 127\.0\.0\.1:(\d+)");
            if (!m.Success) throw new Xunit.Sdk.XunitException("The server didn't start: " + first + process.StandardError.ReadToEnd());
            Port = int.Parse(m.Groups[1].Value);
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// One player process: `dotnet player.dll --data DIR [args]`, its console on standard input, what it
    /// prints collected. Run sends lines and returns what they printed, once the console has reached a
    /// marker line sent after them.
    /// </summary>
    sealed class PlayerProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        readonly object gate = new object();
        int seen, marks;
        public readonly string DataDir;

        public PlayerProcess(string dataDir, params string[] args)
        {
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "elterel-tests", Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "player.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(DataDir);
            foreach (string a in args) start.ArgumentList.Add(a);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (gate) output.Append(e.Data).Append('\n'); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (gate) output.Append("[stderr] ").Append(e.Data).Append('\n'); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Everything printed so far.</summary>
        public string All { get { lock (gate) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Sends the lines and waits until the console has run them; returns what was printed since the last Run.</summary>
        public string Run(params string[] lines)
        {
            string mark = "no active object named sync" + (++marks);
            Send(lines);
            Send("tree sync" + marks);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (gate)
                {
                    string all = output.ToString();
                    int at = all.IndexOf(mark, seen, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string said = all.Substring(seen, at - seen);
                        seen = at + mark.Length;
                        return said;
                    }
                }
                if (process.HasExited || clock.Elapsed > TimeSpan.FromSeconds(90))
                    throw new Xunit.Sdk.XunitException("The player stopped answering. It printed:\n" + All);
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Runs frames on every player, a quarter second at a time, until the condition holds.</summary>
        public static void Until(Func<bool> done, double seconds, params PlayerProcess[] players)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return;
                foreach (var p in players) p.Send("wait 0.25");
                foreach (var p in players) p.Run();
            }
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(5000)) process.Kill();
            }
            catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
