using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandInGame;
using Verse;
using Xunit;
using static AscensionAndFall.Tests.Play;

namespace AscensionAndFall.Tests
{
    /// <summary>Jobs 2, 23, 25, 26: the settings window, halo rendering, debug actions and mod checks; and the mod data every job rests on.</summary>
    public class GameTests
    {
        /// <summary>Runs the game stand-in as a player starts it, with its own config folder.</summary>
        private static string Start(string config, string input)
        {
            // Runs RimWorldGame.dll from the test output folder, with both paths quoted so a
            // folder with spaces stays one argument.
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "RimWorldGame.dll")}\" --config \"{config}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process p = Process.Start(psi);
            p.StandardInput.Write(input + "\nquit\n");
            p.StandardInput.Close();
            // All output is read before waiting for exit, because waiting first could hang if the
            // child filled the output pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Carriage returns are dropped so the newline-joined expectations below also match on
            // Windows.
            return output.Replace("\r", "");
        }

        [Fact]
        public void SettingsWindowPresetsAndCheckboxAreSavedAppliedAndKeptAcrossRestarts()
        {
            // A new GUID folder keeps settings saved by earlier runs out of this test, and the
            // second Start below reuses the same folder.
            string config = Path.Combine(Path.GetTempPath(), "af-settings-" + System.Guid.NewGuid());
            string o = Start(config, "newgame\nspawn Colonist 5 5\nroll 0.1\nhediff 1 AF_Ascension\nstat 1 MoveSpeed\nsettings\nsettings click Medium\n" +
                "settings click Announce limit breaks with a message instead of a letter\nsettings close\nstat 1 MoveSpeed\ntick 200");
            Assert.Contains("== Ascension or Fall ==", o);
            Assert.Contains("<slider 0..1: 0.50>", o);
            Assert.Contains("[x] Announce limit breaks with a message instead of a letter", o);
            // The Ascension bearer's move speed is read twice, once before the Medium preset (5.6)
            // and once after the window closes but before any tick (5.1), so the preset has to act
            // on the live pawn at once.
            Assert.Contains("MoveSpeed: 5.6", o);
            Assert.Contains("MoveSpeed: 5.1", o);
            // Only the text after "settings close" is searched, so the message has to come after
            // the checkbox was switched on.
            Assert.Contains("[message:PositiveEvent]", o.Split("settings close")[1]);
            // The second process starts with the same folder and shows 50% with the slider at 0.50
            // first, then 0.20 after Low, 0.80 after a manual slide, and 100% after High.
            o = Start(config, "settings\nsettings click Low\nsettings\nsettings slide 0.8\nsettings click High\nsettings\n");
            Assert.Contains("Halo strength: 50%\n  <slider 0..1: 0.50>", o);
            Assert.Contains("<slider 0..1: 0.20>", o);
            Assert.Contains("<slider 0..1: 0.80>", o);
            Assert.Contains("Halo strength: 100%", o);
        }

        [Fact]
        public void HaloBearersGetHaloNodesWithTheirShapesTextureAndColour()
        {
            // A colonist with neither hediff must have no halo nodes at all.
            string none = Game("render 1");
            Assert.DoesNotContain("Halo", none);
            // Each hediff has three shapes that the roll picks between, and these six rolls pick
            // each one once; for example, 0.4 with AF_Ascension must give Branch.
            foreach (var (roll, def, shape) in new[] { ("0.1", "AF_Ascension", "Circle"), ("0.4", "AF_Ascension", "Branch"), ("0.9", "AF_Ascension", "Communication"),
                ("0.1", "AF_Fall", "Order"), ("0.5", "AF_Fall", "Component"), ("0.9", "AF_Fall", "Ignorance") })
            {
                string o = Game($"roll {roll}", $"hediff 1 {def}", "render 1");
                // The outline uses the MoteGlow shader at alpha 0.45 and the core uses alpha 0.70,
                // both with the shape's texture; the regex pins only the last colour component.
                Assert.Matches($"HaloOutline \\[PawnRenderNode_HaloOutline/PawnRenderNodeWorker_HaloOutline\\] tex=Things/Halo/{shape} color=RGBA\\([^)]*0.45\\) shader=MoteGlow", o);
                Assert.Matches($"HaloCore \\[PawnRenderNode_HaloCore/PawnRenderNodeWorker_HaloCore\\] tex=Things/Halo/{shape} color=RGBA\\([^)]*0.70\\)", o);
                Assert.DoesNotContain("[error]", o);
            }
            // Halo nodes must also appear for pawn 2 after debug action 5 and then action 7 aimed
            // at it, with no rolled hediff.
            Assert.Contains("tex=Things/Halo/", Game("debug 5", "debug 7 2", "render 2"));
        }

        [Fact]
        public void EachDebugActionDoesItsWork()
        {
            string o = Game("debug");
            // Exactly ten actions must be listed under the mod's category, one for each action
            // tried below.
            Assert.Equal(10, Regex.Matches(o, @"\[Ascension or Fall\]").Count);
            o = Run("debug 1 1", "pawn 1");
            Assert.Contains("genes: AF_AptitudeGene", o);
            Assert.Contains($"{Name("2")} gained ascension", Run("debug 2 2"));
            Assert.Contains($"{Name("3")} gained fall", Run("debug 3 3"));
            Assert.Contains("break", Run("roll 0.9", "debug 4 1"));
            // The interpolated id is read from the map before Run executes any of these commands,
            // because C# evaluates all arguments first.
            o = Run("debug 5", "debug 6 10 10", $"inspect {Find.CurrentMap.things[^1].thingIDNumber}");
            Assert.Contains("Registered Dummy Legacy Ace (ID: 1)", o);
            Assert.Contains("Halo fragment (id", o);
            // Debug action 6 with the arguments 10 10 puts the fragment at cell (10, 0, 10).
            Assert.Contains("placed at (10, 0, 10)", o);
            Assert.Contains("implanted halo", Run("debug 7 1"));
            o = Run("debug 8 15 15", $"inspect {Find.CurrentMap.things[^1].thingIDNumber}");
            Assert.Contains("Soul of", o);
            Assert.Contains("gained implanted halo", Game("debug 9 1"));
            Assert.Contains("Total legacy souls:", Run("debug 10"));
        }

        [Fact]
        public void IsModActiveFollowsTheModListAndCachesUntilCleared()
        {
            try
            {
                string o = Run("call ModCheckUtil.ClearCache", "call ModCheckUtil.IsModActive Ludeon.RimWorld.Royalty", "dlc royalty off", "call ModCheckUtil.IsModActive ludeon.rimworld.royalty",
                    "call ModCheckUtil.ClearCache", "call ModCheckUtil.IsModActive ludeon.rimworld.royalty", "call ModCheckUtil.IsModActive ", "call ModCheckUtil.IsModActive some.other.mod");
                // Lookups ignore case and are cached, so the second call still gives True after
                // Royalty is switched off, and only the call after ClearCache gives False; the
                // fourth value is for the empty id.
                Assert.Equal(new[] { "True", "True", "False", "False" }, Regex.Matches(o, "= (True|False)").Select(m => m.Groups[1].Value).Take(4).ToArray());
                // The last call, for an unknown mod id, must end the output with False.
                Assert.EndsWith("= False", o);
            }
            finally { Run("dlc royalty on", "call ModCheckUtil.ClearCache"); }
        }

        [Fact]
        public void EveryDefAndKeyTheCodeNamesResolves()
        {
            // Loading the mod must log no errors or warnings.
            Assert.DoesNotContain(StartLog, l => l.StartsWith("[error]") || l.StartsWith("[warning]"));
            // Every source file of the mod is joined into one string so the scans below see all
            // literal uses.
            string src = string.Concat(Directory.GetFiles(Path.Combine(Loader.ModRoot, "src"), "*.cs").Select(File.ReadAllText));
            // Only keys written as a literal AF_ string directly followed by .Translate are found,
            // so keys built at run time are not checked here.
            foreach (Match m in Regex.Matches(src, "\"(AF_[A-Za-z_]+)\"\\.Translate"))
                Assert.True(Translator.Keyed.ContainsKey(m.Groups[1].Value), m.Groups[1].Value);
            // Each literal DefDatabase<T>.GetNamed("x") must match a loaded def that has that
            // defName and whose runtime type name equals T.
            foreach (Match m in Regex.Matches(src, @"DefDatabase<(\w+)>\.GetNamed\(""(\w+)"""))
                Assert.True(Loader.Defs.Any(d => d.defName == m.Groups[2].Value && d.GetType().Name == m.Groups[1].Value), m.Value);
            // One texture file must exist per halo shape, the same paths the render test asserts
            // as tex=.
            foreach (string shape in new[] { "Circle", "Branch", "Communication", "Order", "Component", "Ignorance" })
                Assert.True(File.Exists(Path.Combine(Loader.ModRoot, "Textures", "Things", "Halo", shape + ".png")), shape);
            Assert.NotNull(RimWorld.StatDefOf.WorkSpeedGlobal);
            // The type is looked up by name at run time, and its static field is read with
            // GetValue(null).
            Assert.NotNull(GenTypes.GetTypeInAnyAssembly("AscensionAndFall.PreceptDefOf_Custom").GetField("AF_AbyssFollowers").GetValue(null));
            // SubcoreHigh must carry the halo fragment comp.
            Assert.Contains("comps CompProperties_HaloFragment", Run("defs SubcoreHigh"));
        }
    }
}
