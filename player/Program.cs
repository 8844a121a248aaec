// The start: does the engine's part of starting the game on the Unity stand-in, then runs the console.
using System;
using System.Globalization;
using UnityEngine;
using UnityStandIn;

namespace ElteRel.Player
{
    public static class Program
    {
        public const string FirstScene = "MainMenu";

        public static int Main(string[] args)
        {
            Start(args);
            var commands = new Commands(System.Console.Out);
            string line;
            while (!Engine.QuitRequested && (line = System.Console.ReadLine()) != null)
                commands.Run(line);
            // The end of input quits, as closing the window would.
            if (!Engine.QuitRequested) Application.Quit();
            return 0;
        }

        /// <summary>
        /// Reads the player's own arguments (--data DIR, --scene NAME, --screen WxH), registers the scenes and
        /// boots the first one. Every other argument reaches the game through Environment.GetCommandLineArgs.
        /// </summary>
        public static void Start(string[] args)
        {
            string scene = FirstScene;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": Engine.DataPath = args[++i]; break;
                    case "--scene": scene = args[++i]; break;
                    case "--screen":
                        var wh = args[++i].Split('x');
                        Screen.SetResolution(int.Parse(wh[0], CultureInfo.InvariantCulture),
                            int.Parse(wh[1], CultureInfo.InvariantCulture), FullScreenMode.FullScreenWindow);
                        break;
                }
            }
            Scenes.Register();
            // The game's assembly must be loaded before the engine looks for its start-up methods.
            GC.KeepAlive(typeof(ElteRel.Game.GameSession).Assembly);
            Engine.Boot(scene);
        }
    }
}
