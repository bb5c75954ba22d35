using Xunit;
using static AscensionAndFall.Tests.Play;

namespace AscensionAndFall.Tests
{
    /// <summary>Jobs 1, 3-14 and 24: the mod's start and the halos in play.</summary>
    public class HaloTests
    {
        /// <summary>
        /// Reads only the log captured once when Play's static constructor started the mod, so
        /// later tests that clear the log cannot affect it.
        /// </summary>
        [Fact]
        public void ModStartReadsSettingsPatchesTheGameAndLogsDlcs()
        {
            Assert.Contains("[AscensionAndFall] Ascension or Fall Mod has been initialized!", StartLog);
            Assert.Contains("[AscensionAndFall] Biotech DLC is active.", StartLog);
            Assert.Contains("[AscensionAndFall] Ideology DLC is active. Precept and meme integration is enabled.", StartLog);
            foreach (string method in new[] { "MentalBreakWorker.TryStart", "Pawn.PreApplyDamage", "StatExtension.GetStatValue", "Pawn_InteractionsTracker.SocialFightChance",
                "Pawn_RelationsTracker.OpinionOf", "Pawn_PsychicEntropyTracker.OffsetPsyfocusDirectly", "PawnGenerator.GeneratePawn", "Recipe_Surgery.CheckSurgeryFail",
                "Building_SubcoreScanner.EjectContents", "Building_MechGestator.Notify_StartForming", "Building_MechGestator.Notify_FormingCompleted",
                "ResurrectionUtility.TryResurrect", "PawnRenderTree.SetupDynamicNodes", "PlaySettings.DoPlaySettingsGlobalControls" })
                Assert.Contains("Harmony patched " + method, StartLog);
            // An error line anywhere in start-up fails the test, not only errors from the patches
            // checked above.
            Assert.DoesNotContain(StartLog, l => l.StartsWith("[error]"));
        }

        [Fact]
        public void LimitBreakStopsTheBreakHealsAndAwakens()
        {
            // Colonist 1 is hurt and given a missing leg, a bionic arm and the aptitude gene, so
            // the break shows the wound and missing part healed while the artificial arm stays.
            string o = Game("hit 1 Bomb 10", "hediff 1 MissingBodyPart 1 leg", "hediff 1 BionicArm 1 arm", "gene 1 AF_AptitudeGene", "roll 0.3 0.7 0.1", "break 1", "pawn 1");
            Assert.Contains($"{Name("1")} gained ascension (Circle).", o);
            Assert.Contains($"[message:PositiveEvent] {Name("1")} broke through the mental break: ascension (Circle).", o);
            Assert.Contains("Wander_Psychotic break did not start.", o);
            Assert.Contains($"{Name("1")} lost crush", o);
            Assert.Contains($"{Name("1")} lost missing body part.", o);
            Assert.Contains("hediff: Bionic arm on arm", o);
            // Without the gene the chance is 5%, so 0.3 lets the break run; a halo bearer never breaks limits again.
            Assert.Contains("break started", Run("roll 0.3", "break 3"));
            // Run keeps the game from the Game call above, so colonist 1 still bears the halo
            // gained there.
            Assert.Contains("break started", Run("roll 0.01", "break 1"));
        }

        [Fact]
        public void ImplantedHaloPossessesOnMoodBreaksAndHijacksAfter20000Ticks()
        {
            string soul = Game("trait 1 Tough", "trait 1 Nerves 2", "roll 0.01 0.1 0.1", "break 1", "kill 1");
            // The label is taken now because after the hijack pawn 3's output names this soul.
            string hugo = Name("1");
            // The fragment comes from corpse 5 and goes into colonist 3, who is made Kind so the
            // hijack can be seen to swap the host's traits for the soul's Tough and iron-willed.
            string o = Run("roll 0.01", "bill AF_ExtractHaloFragment 2 - 5", "roll 0.1", "bill AF_ImplantHaloFragment 2 3 6", "trait 3 Kind",
                "roll 0.9", "break 3", "roll 0.5", "break 3 mood", "break 3", "pawn 3");
            Assert.Contains("[message:ThreatBig] A soul in an implanted halo stirs", o);
            Assert.Contains("mental state Wander_Psychotic", o);
            Assert.Contains("Wander_Psychotic break did not start.", o);
            // Twenty thousand ticks reach the hijack; debug 10 then lists the legacy database,
            // which is empty afterwards.
            o = Run("tick 20000", "pawn 3", "debug 10", "stat 3 MeleeDamageFactor");
            Assert.Contains($"is now {hugo}", o);
            // Only the first traits line is taken, the one pawn 3 prints after the hijack.
            string traits = o.Split("traits: ")[1].Split('\n')[0];
            Assert.Contains("tough", traits);
            Assert.Contains("iron-willed", traits);
            Assert.DoesNotContain("kind", traits);
            Assert.Contains("No legacy souls in world database.", o);
            // With the snapshot gone the stage is empty at once, as after a reload.
            Assert.EndsWith("MeleeDamageFactor: 1", o);
        }

        [Fact]
        public void AscensionRollsAShapeAnnouncesAtTick120AndSpreadsItsAuras()
        {
            // Colonist 2 is hurt first so the Circle aura can be seen tending its crush; 119 ticks
            // stop one short of the announcement.
            string o = Game("hit 2 Bomb 10", "roll 0.1", "hediff 1 AF_Ascension", "tick 119", "pawn 1");
            Assert.Contains($"{Name("1")} gained ascension (Circle).", o);
            Assert.DoesNotContain("[letter:PositiveEvent]", o);
            Assert.Contains("Halo effects:", o);
            // Another 180 ticks pass tick 120 and an aura pulse; colonist 3 at (30,30) is beyond
            // reach and gains nothing.
            o = Run("tick 180", "pawn 2", "pawn 3");
            Assert.Contains($"[letter:PositiveEvent] Ascension: {Name("1")} has broken the limits", o);
            Assert.Contains($"{Name("2")} gained circle aura.", o);
            Assert.Contains("Crush (tended 0.40)", o);
            Assert.DoesNotContain($"{Name("3")} gained", o);
            // A roll of 0.9 picks Communication instead, and again it reaches colonist 2 but not
            // colonist 3.
            o = Game("roll 0.9", "hediff 1 AF_Ascension", "tick 180");
            Assert.Contains($"{Name("2")} gained communication aura.", o);
            Assert.DoesNotContain($"{Name("3")} gained", o);
        }

        [Fact]
        public void FallTakesTraitsGivesPsychopathyAndOrderRagesNearby()
        {
            // Kind is set before the fall so its loss can be checked in the first traits line.
            string o = Game("trait 1 Kind", "roll 0.5", "hediff 1 AF_Fall", "pawn 1");
            Assert.Contains($"{Name("1")} gained fall (Component).", o);
            Assert.Contains($"{Name("1")} gained inhumanized.", o);
            Assert.Matches("traits: [^\n]*(psychopath|bloodlust)", o);
            Assert.DoesNotContain("kind", o.Split("traits: ")[1].Split('\n')[0]);
            // The Order fallen at (5,5) lashes out within 500 ticks at colonist 2, standing two
            // cells away at (7,5).
            o = Game("roll 0.1", "hediff 1 AF_Fall", "roll 0.01 0.1", "tick 500");
            Assert.Contains("[letter:ThreatBig] Fall:", o);
            Assert.Contains($"{Name("2")} took 10 Blunt damage from {Name("1")}.", o);
            // Ignorance forgets one skill each midnight.
            o = Game("roll 0.9", "hediff 1 AF_Fall", "tick 60000");
            Assert.Contains("skill decays at midnight.", o);
        }

        [Fact]
        public void ImplantedHaloShowsItsSoulInLabelStageAndTooltip()
        {
            // The two debug commands are the only setup; the asserts just check that label, owner
            // and stage text appear.
            string o = Game("debug 5", "debug 7 2", "pawn 2");
            Assert.Contains("Implanted halo (", o);
            Assert.Contains("Owner: ", o);
            Assert.Contains(" stage: ", o);
        }

        [Fact]
        public void CommunicationBuffStageFollowsThePerformanceFactor()
        {
            // Halving the aim delay and cutting cooldown by 0.3 shows in the stat read as 0.5.
            string o = Game("hediff 2 AF_CommunicationAuraBuff", "pawn 2", "stat 2 AimingDelayFactor");
            Assert.Contains("stage: AimingDelayFactor -0.5, RangedCooldownFactor -0.3", o);
            Assert.Contains("AimingDelayFactor: 0.5", o);
        }

        [Fact]
        public void BranchAbsorbsFriendlyDamageAndComponentDecidesSocialFights()
        {
            // With Branch, a hit whose attacker is colonist 2 is absorbed, while the same hit with
            // no attacker lands.
            string o = Game("roll 0.4", "hediff 1 AF_Ascension", "hit 1 Blunt 5 2", "hit 1 Blunt 5");
            Assert.Contains($"{Name("1")} absorbed 5 Blunt damage.", o);
            Assert.Contains($"{Name("1")} took 5 Blunt damage.", o);
            // Only the state this fresh game leaves matters: the Run calls below fight with
            // colonist 1 as a Component fallen, and 0.3, 0.01 and 0.7 pick three different
            // outcomes.
            Game("roll 0.5", "hediff 1 AF_Fall");
            Assert.Contains("knocked", Run("roll 0.3", "fight 1 2"));
            Assert.Contains("tore", Run("roll 0.01", "fight 1 3"));
            o = Run("roll 0.7", "fight 1 4");
            Assert.Contains($"{Name("4")} took 25 Blunt damage from {Name("1")}.", o);
            Assert.Contains("badly injured", o);
            // Outside a social fight a Component attacker hits normally.
            Assert.Contains($"{Name("2")} took 5 Blunt damage from {Name("1")}.", Game("roll 0.5", "hediff 1 AF_Fall", "hit 2 Blunt 5 1"));
        }

        [Fact]
        public void FallSpeedsMiningAndWorkButNotHaulingCleaningOrComponent()
        {
            // WorkSpeedGlobal is read while idle, during Mine and during HaulToCell, so each
            // reading belongs to the job line before it.
            string o = Game("roll 0.1", "hediff 1 AF_Fall", "stat 1 MiningSpeed", "stat 1 WorkSpeedGlobal", "job 1 Mine", "stat 1 WorkSpeedGlobal", "job 1 HaulToCell", "stat 1 WorkSpeedGlobal");
            Assert.Contains("MiningSpeed: 2.5", o);
            // The job line and the following stat line are matched as one block so the value is
            // the one read during that job.
            Assert.Contains("is doing Mine.\n> stat 1 WorkSpeedGlobal\n" + Name("1") + " WorkSpeedGlobal: 1", o);
            Assert.Contains("is doing HaulToCell.\n> stat 1 WorkSpeedGlobal\n" + Name("1") + " WorkSpeedGlobal: 0.4", o);
            // A Component fall leaves mining speed at 1.
            Assert.Contains("MiningSpeed: 1", Game("roll 0.5", "hediff 1 AF_Fall", "stat 1 MiningSpeed"));
        }

        [Fact]
        public void ComponentTriplesSocialFightChanceEitherWay()
        {
            // Chances are read before the fall, both ways after it, and for a pair without the
            // fallen; only pairs with colonist 1 rise from 0.005 to 0.015.
            string o = Game("fightchance 1 2", "roll 0.5", "hediff 1 AF_Fall", "fightchance 1 2", "fightchance 2 1", "fightchance 2 3");
            // The newline ties this to the reading before the fall, since the last line of the
            // output has none.
            Assert.Contains($"insulted by {Name("1")}: 0.005\n", o);
            Assert.Contains($"insulted by {Name("1")}: 0.015", o);
            Assert.Contains($"insulted by {Name("2")}: 0.015", o);
            Assert.Contains($"{Name("3")} insulted by {Name("2")}: 0.005", o);
        }

        [Fact]
        public void IgnoranceOpinionsFadeOver1200000Ticks()
        {
            // Opinion 80 fades to 60 after 300000 ticks, a quarter of 1200000, and reaches 0 once
            // 1200000 ticks have passed in all; the -40 set later also reads 0 by then.
            string o = Game("opinion 1 2 80", "roll 0.9", "hediff 1 AF_Fall", "tick 300000", "opinion 1 2", "opinion 2 1 -40", "tick 900000", "opinion 1 2", "opinion 2 1");
            Assert.Contains(": 60", o);
            // The newline pins this to the middle opinion line; the final one ends the output.
            Assert.Contains(": 0\n", o);
            Assert.EndsWith(": 0", o);
        }

        [Fact]
        public void ParadoxOfVoidHalvesPsyfocusLossOnly()
        {
            // From 0.5, a loss of 0.2 is halved to 0.1 giving 0.4, a gain of 0.2 stays whole
            // giving 0.6, and colonist 2 without the hediff loses the full 0.2 to 0.3.
            string o = Game("hediff 1 AF_ParadoxOfVoid", "psyfocus 1 -0.2", "psyfocus 1 0.2", "psyfocus 2 -0.2");
            Assert.Contains("psyfocus: 0.4\n", o);
            Assert.Contains("psyfocus: 0.6\n", o);
            Assert.EndsWith("psyfocus: 0.3", o);
        }

        [Fact]
        public void GeneratedHumanlikesGetTheAptitudeGeneAboutOnceInFifty()
        {
            // Runs a thousand generate commands in one game and counts the pawns printed with the
            // gene.
            int Count() { var lines = new string[1000]; System.Array.Fill(lines, "generate"); return System.Text.RegularExpressions.Regex.Matches(Game(lines), "genes: AF_AptitudeGene").Count; }
            int on = Count();
            // One in fifty of 1000 is 20; the band from 8 to 35 leaves room on both sides.
            Assert.InRange(on, 8, 35);
            Run("dlc biotech off");
            // finally turns Biotech back on even when the assert fails, because the loaded game
            // state is shared by every later test.
            try { Assert.Equal(0, Count()); } finally { Run("dlc biotech on"); }
            // A mechanoid never gets the gene, even with a roll as low as 0.001.
            Assert.DoesNotContain("AF_AptitudeGene", Run("generate Mech_Lancer", "roll 0.001", "generate Mech_Lancer"));
        }

        [Fact]
        public void FallenNearbyFrightensExceptAbyssFollowersAndPreceptsJudgeHalos()
        {
            // Colonist 2 near the fallen fears it, while colonist 3 at (30,30) has no thought at
            // all.
            string o = Game("roll 0.1", "hediff 1 AF_Fall", "thoughts 2", "thoughts 3");
            Assert.Contains($"{Name("2")} thinks: fear of the fallen", o);
            Assert.DoesNotContain($"{Name("3")} thinks", o);
            // Abyss followers turn the fear into approval; the two later precepts give colonist 3
            // thoughts about halos despite its distance.
            o = Run("precept AF_AbyssFollowers", "thoughts 2", "precept AF_AscensionWorship", "precept AF_TranscendenceRejection", "thoughts 3");
            Assert.DoesNotContain("fear of the fallen", o);
            Assert.Contains($"{Name("2")} thinks: the abyss is with us", o);
            Assert.Contains($"{Name("3")} thinks: a fallen walks among us", o);
            Assert.Contains($"{Name("3")} thinks: a halo bearer stands above us", o);
            Assert.Contains($"{Name("3")} thinks: an ascended walks among us", Game("precept AF_AscensionWorship", "hediff 1 AF_Ascension", "thoughts 3"));
        }
    }
}
