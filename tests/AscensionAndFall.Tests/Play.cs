using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandInGame;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AscensionAndFall.Tests
{
    /// <summary>Starts the mod once through the game stand-in's loader; each script runs typed commands and returns what was printed.</summary>
    public static class Play
    {
        public static readonly List<string> StartLog;

        static Play()
        {
            LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "af-tests-" + System.Guid.NewGuid());
            Log.Output = System.Environment.GetEnvironmentVariable("AF_ECHO") != null ? System.Console.WriteLine : null;
            Loader.Start();
            StartLog = Log.Lines.ToList();
        }

        /// <summary>A new game with colonists 1 (5,5), 2 (7,5), 3 (30,30) and a colony mechanoid 4 (12,12), then the lines.</summary>
        public static string Game(params string[] lines) => Run(new[] { "newgame", "spawn Colonist 5 5", "spawn Colonist 7 5", "spawn Colonist 30 30", "spawn Mech_Lancer 12 12 Colony" }.Concat(lines).ToArray());

        public static string Run(params string[] lines)
        {
            Rand.Seed = 1;
            Log.Lines.Clear();
            foreach (string line in lines) Program.Run(line);
            return string.Join("\n", Log.Lines);
        }

        public static string Name(string id) => Program.P(id).LabelShort;
    }
}
