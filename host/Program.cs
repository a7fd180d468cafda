// The start: does the loader's part (the plug-in's GameObject with ObleToPlugin added, so Awake
// runs) and the game's part (a local server with one local player, frames), and passes each
// line typed on standard input to the game's console. The tests boot through Start too.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ObleTo.Host
{
    public static class Program
    {
        public static ObleToPlugin Start(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            ObleToPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<ObleToPlugin>();
            GameStandIn.StartLocalServer();
            GameStandIn.SpawnLocalPlayer();
            EngineLoop.Run(10);
            return plugin;
        }

        private static int Main()
        {
            GameStandIn.Shown += System.Console.WriteLine;
            Start(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
            System.Console.WriteLine("ObleTo started. Type a console command, or quit.");
            string line;
            while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0) GameStandIn.RunConsole(line);
                EngineLoop.Run(5);
            }
            return 0;
        }
    }
}
