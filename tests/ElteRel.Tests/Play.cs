using System;
using System.Collections.Generic;
using System.IO;
using ElteRel.Player;
using UnityStandIn;
using Xunit;

// The engine's state is global, as in Unity: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRel.Tests
{
    /// <summary>
    /// The program started in-process as the player starts it, with a fresh data folder, driven through the
    /// console's own commands. Disposing it tears the engine down for the next test.
    /// </summary>
    public sealed class Play : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        public readonly Commands Console;
        public readonly string DataDir;
        public readonly List<string> Log = new List<string>();

        public Play(string scene = null, params string[] args)
        {
            Engine.Reset();
            // A new process finds no -runTests/-smoke argument: a test that made its run unattended doesn't leak it.
            ElteRel.Game.GameSession.AutomatedRun = false;
            DataDir = Path.Combine(Path.GetTempPath(), "elterel-tests", Guid.NewGuid().ToString("N"));
            Engine.Logged += OnLogged;
            var all = new List<string> { "--data", DataDir };
            if (scene != null) { all.Add("--scene"); all.Add(scene); }
            all.AddRange(args);
            Program.Start(all.ToArray());
            Console = new Commands(output);
        }

        void OnLogged(string level, string message) => Log.Add(level + ": " + message);

        /// <summary>Runs console lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (var line in lines) Console.Run(line);
            return output.ToString();
        }

        public void Dispose()
        {
            Engine.Logged -= OnLogged;
            Engine.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
