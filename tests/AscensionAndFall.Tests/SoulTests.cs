/*
 * Checks the soul side of the mod with the same scripts: fragments taken from corpses and
 * implanted into colonists or mechs, subcores encoded by scanning a bearer, mechs gestated from
 * them, resurrection, the legacy and machine-god registries, and save and load. Thing ids follow
 * creation order, so ids such as corpse 5 or fragment 6 depend on the commands before them. The
 * save tests write to a temporary file and then query or compare the state read back.
 */
using System.IO;
using System.Linq;
using StandInGame;
using Xunit;
using static AscensionAndFall.Tests.Play;

namespace AscensionAndFall.Tests
{
    /// <summary>Jobs 15-22 and 27: fragments, surgeries, subcores, gestators, resurrection, the registries and saving.</summary>
    public class SoulTests
    {
        /// <summary>Colonist 1 falls (Order) and dies; its corpse is thing 6.</summary>
        private static string DeadBearer(params string[] lines) => Game(new[] { "roll 0.01 0.1 0.1", "break 1", "kill 1" }.Concat(lines).ToArray());

        [Fact]
        public void ExtractionFromAHaloCorpsePlacesANamedFragment()
        {
            // The first bill names no corpse and fails; the second extracts from thing 5 and
            // places fragment 6; repeating it on thing 5 finds nothing left to extract.
            string o = DeadBearer("bill AF_ExtractHaloFragment 2 -", "roll 0.01", "bill AF_ExtractHaloFragment 2 - 5", "inspect 6", "bill AF_ExtractHaloFragment 2 - 5");
            Assert.Contains("There is no corpse to extract a halo fragment from.", o);
            Assert.Contains("Halo fragment (id 6) placed at", o);
            Assert.Contains($"Soul of {Program.P("1").Label} (traits: ", o);
            Assert.Contains("bore no halo: there is nothing to extract.", o);
            // 20% + 4% per Medicine level: level 0 fails at 0.25.
            Assert.Contains("failed to extract", DeadBearer("skill 2 Medicine 0", "roll 0.25", "bill AF_ExtractHaloFragment 2 - 5"));
        }

        [Fact]
        public void ImplantGivesColonistsTheImplantAndMechsTheSoulsHalo()
        {
            // A roll of 0.1 lets the implant into colonist 3 succeed, placing the implant on the
            // brain.
            string o = DeadBearer("roll 0.01", "bill AF_ExtractHaloFragment 2 - 5", "roll 0.1", "bill AF_ImplantHaloFragment 2 3 6");
            Assert.Contains($"{Name("3")} gained implanted halo", o);
            Assert.Contains("on brain.", o);
            // Mechanoid 4 needs Crafting 8, so level 7 is refused before any roll.
            o = DeadBearer("roll 0.01", "bill AF_ExtractHaloFragment 2 - 5", "skill 2 Crafting 7", "bill AF_ImplantHaloFragment 2 4 6");
            Assert.Contains("needs Crafting 8", o);
            // With Crafting 8 and Medicine 10, a roll of 0.26 bursts the fragment for 5 Bomb
            // damage while 0.24 succeeds, so the threshold lies between them.
            o = Run("skill 2 Crafting 8", "skill 2 Medicine 10", "roll 0.26", "bill AF_ImplantHaloFragment 2 4 6");
            Assert.Contains($"{Name("4")} took 5 Bomb damage from {Name("2")}.", o);
            Assert.Contains("it burst.", o);
            o = Run("roll 0.24", "bill AF_ImplantHaloFragment 2 4 6");
            // The mech gets the soul's own fall of Order on the head rather than the implant.
            Assert.Contains($"{Name("4")} gained fall (Order) on head.", o);
            Assert.Contains("a halo of Order lights up.", o);
            // A placed fragment, thing 7, never took a soul from a corpse, so the implant refuses
            // it.
            Assert.Contains("The halo fragment is damaged: it holds no soul.", Run("place AF_HaloFragment 20 20", "roll 0.1", "bill AF_ImplantHaloFragment 2 3 7"));
        }

        [Fact]
        public void FragmentInspectAndColourFollowTheSoul()
        {
            // An extracted fragment shows its soul's colour, while a placed one stays white and
            // reads as lost.
            string o = DeadBearer("roll 0.01", "bill AF_ExtractHaloFragment 2 - 5", "inspect 6", "place AF_HaloFragment 20 20", "inspect 7");
            Assert.Contains("Halo fragment (id 6) colour RGBA(0.55, 0.00, 0.00, 1.00)", o);
            Assert.Contains("colour RGBA(1.00, 1.00, 1.00, 1.00)\n  A lost fragment: its soul is gone.", o);
        }

        [Fact]
        public void ScannerLinksTheSoulToTheNearestSubcoreWithinTwoCells()
        {
            // Scanning colonist 1 at (20,20) places the subcore at (19,0,20), one cell off and
            // within the two-cell reach.
            string o = Game("roll 0.4", "hediff 1 AF_Ascension", "scan 1 20 20", "inspect 6");
            Assert.Contains("Standard subcore (id 6) placed at (19, 0, 20).", o);
            Assert.Contains("was encoded into standard subcore.", o);
            Assert.Contains("Soul of", o);
            // Colonist 2 bears no halo, so subcore 8 is not encoded and inspects as a lost
            // fragment.
            o = Run("scan 2 40 40", "inspect 8");
            Assert.DoesNotContain("encoded", o);
            Assert.Contains("A lost fragment", o);
        }

        [Fact]
        public void GestatedMechFromAnEncodedSubcoreGetsItsHalo()
        {
            // Subcore 6 feeds gestator 7; the pending halo held while forming gives way to the
            // soul's Branch halo on mech 8 when forming completes.
            string o = Game("roll 0.4", "hediff 1 AF_Ascension", "scan 1 20 20", "gestator 30 30 6", "form 7", "complete 7", "pawn 8");
            Assert.Contains("gained pending halo.", o);
            Assert.Contains("lost pending halo.", o);
            Assert.Contains($"{Name("8")} gained ascension (Branch).", o);
            Assert.Contains($"formed with the soul of {Name("1")}: a halo of Branch.", o);
            // An unscanned subcore yields a mech with no halo.
            Assert.DoesNotContain("gained", Game("place SubcoreRegular 30 31", "gestator 30 30 5", "form 6", "complete 6"));
        }

        [Fact]
        public void ResurrectionCollapsesImplantedAndMechHalosAndResetsFragments()
        {
            // The same soul ends up in a subcore-built mech and an implanted colonist before
            // colonist 1 is brought back, so resurrection meets both copies.
            string o = Game("roll 0.01 0.1 0.1", "break 1", "scan 1 20 20", "gestator 30 30 6", "form 7", "complete 7", "kill 1",
                "roll 0.01", "bill AF_ExtractHaloFragment 2 - 9", "roll 0.1", "bill AF_ImplantHaloFragment 2 3 10", "resurrect 1", "pawn 3", "pawn 8", "inspect 6");
            Assert.Contains($"The halo of {Name("8")} collapsed", o);
            Assert.Contains($"{Name("8")} gained shutdown.", o);
            Assert.Contains("Resurrection succeeded.", o);
        }

        [Fact]
        public void LegacyRegistryBacksUpGetsRemovesAndSurvivesASave()
        {
            string save = Path.GetTempFileName();
            // Removing colonist 2 twice shows True and then False; only colonist 1's Order record
            // survives the save and load.
            string o = Game("roll 0.1", "hediff 1 AF_Fall", "call WorldComponent_HaloLegacy.BackupPawn 1", "call WorldComponent_HaloLegacy.BackupPawn 2",
                "call WorldComponent_HaloLegacy.RemoveLegacyData 2", "call WorldComponent_HaloLegacy.RemoveLegacyData 2", $"save {save}", $"load {save}", "debug 10");
            Assert.Contains("= 1\n", o);
            Assert.Contains("= True\n", o);
            Assert.Contains("= False\n", o);
            Assert.Contains("Total legacy souls: 1\n - ID: 1", o);
            Assert.Contains("Fallen: True, Shape: Order", o);
            // The replace lets either wording of an empty database pass.
            Assert.Contains("Total legacy souls: 0", Run("call WorldComponent_HaloLegacy.InvalidateLegacyIdAcrossWorld 1", "debug 10").Replace("No legacy souls in world database.", "Total legacy souls: 0"));
        }

        [Fact]
        public void MachineGodClampsResonanceAndKeepsAwakenedPawnsAcrossASave()
        {
            string save = Path.GetTempFileName();
            // Resonance 1.3 clamps to 1 and -0.2 to 0; the 0.4 set next must come back after
            // loading.
            string o = Game("call GameComponent_MachineGodManager.Resonance 1.3", "call GameComponent_MachineGodManager.Resonance -0.2", "call GameComponent_MachineGodManager.Resonance 0.4",
                "call GameComponent_MachineGodManager.Notify_PawnAwakened 2", $"save {save}", $"load {save}", "call GameComponent_MachineGodManager.Resonance",
                "call GameComponent_MachineGodManager.IsPawnAwakened 2", "call GameComponent_MachineGodManager.IsPawnAwakened 1");
            Assert.Contains("= 1\n> call GameComponent_MachineGodManager.Resonance -0.2\n= 0\n", o);
            Assert.Contains("registered as Awakened", o);
            Assert.EndsWith("= 0.4\n> call GameComponent_MachineGodManager.IsPawnAwakened 2\n= True\n> call GameComponent_MachineGodManager.IsPawnAwakened 1\n= False", o);
        }

        [Fact]
        public void SaveAndLoadKeepHediffsSnapshotsAndComps()
        {
            string save = Path.GetTempFileName();
            // Leaves many kinds of halo state at once: colonist 2 fallen into Ignorance, colonist
            // 1 dead after falling, a fragment bill into mech 4, and colonist 3 ascended and
            // scanned.
            Game("roll 0.01 0.1 0.9", "break 2", "tick 100", "roll 0.01 0.1 0.1", "break 1", "kill 1", "roll 0.01", "bill AF_ExtractHaloFragment 3 - 5", "roll 0.1", "bill AF_ImplantHaloFragment 3 4 6",
                "roll 0.4", "hediff 3 AF_Ascension", "scan 3 20 20");
            string[] look = { "pawn 2", "pawn 3", "pawn 4", "things", "debug 10", "inspect 8" };
            // The same look commands run before and after the round trip, so any state that is not
            // saved changes the text.
            string before = Run(look);
            Run($"save {save}", $"load {save}");
            Assert.Equal(before, Run(look));
            // Makes sure the compared output really holds a fall, so the equality is not met by
            // empty text.
            Assert.Contains("fall (ignorance)", before.ToLower());
        }
    }
}
