// Test helpers: the loader starts the plug-in once for the whole run (as BepInEx does), before
// any game code; each test then plays the example host on a fresh game folder.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Game
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ct-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        public string Config => Path.Combine(Folder, "BepInEx", "config");

        public Game() => Host = new Host(Folder);

        /// <summary>Plays the commands one a line and returns what the last printed.</summary>
        public string Run(params string[] commands)
        {
            string last = "";
            foreach (var c in commands) last = Host.Run(c);
            return last;
        }
    }
}
