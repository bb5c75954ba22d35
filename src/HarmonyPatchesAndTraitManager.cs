/*
 * Hooks the game through Harmony so that pawns carrying the mod's halo hediffs get different
 * mental breaks, damage, stats, social fights and opinions. The mental-break prefix is the entry
 * point. It can cancel a break to start possession from an implanted halo. It can also roll a
 * limit break that heals the pawn and adds an Ascension or Fall hediff with a random shape. The
 * other patches look those hediffs up by def name and act on the stored shape: absorbing allied
 * damage, rewriting social-fight blows, raising work and mining speed, tripling social-fight
 * chance and fading opinions over time.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace AscensionAndFall
{
    // ============================================================
    // Harmony Patch: Mental Break Intervention
    // Purpose: Roll for Rift Possession or Limit Break on Minor/Major Mental Breaks
    // ============================================================
    [HarmonyPatch(typeof(MentalBreakWorker), "TryStart")]
    public static class MentalBreakWorker_TryStart_Patch
    {
        /// <summary>
        /// Returning false skips the game's TryStart, so the break never begins; returning true
        /// lets it run unchanged. The checks go in order: implant possession, then an existing
        /// Ascension or Fall, then the limit-break roll. A break taken by possession therefore
        /// never reaches the limit-break roll.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(MentalBreakWorker __instance, Pawn pawn, string reason, bool causedByMood)
        {
            // A null or non-humanlike pawn always falls through to the normal break.
            if (pawn == null || !pawn.RaceProps.Humanlike) return true;

            // Looking the def up with false gives null instead of an error when it is missing, and
            // the implant branch is then skipped.
            HediffDef implantDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", false);
            if (implantDef != null)
            {
                var implant = pawn.health.hediffSet.GetFirstHediffOfDef(implantDef) as Hediff_ImplantedHalo;
                if (implant != null)
                {
                    // A pawn already possessed by its implant has every mental break suppressed,
                    // whether mood caused it or not.
                    if (implant.isPossessed) return false;

                    // Only mood-caused breaks can trigger possession; other breaks go on to the
                    // limit-break checks below.
                    if (causedByMood)
                    {
                        var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                        // Possession needs a stored legacy snapshot for the implant's target ID.
                        // Without the world component or a matching entry, no roll is made.
                        if (worldComp != null && worldComp.TryGetLegacyData(implant.targetLegacyID, out PawnSoulSnapshot snapshot))
                        {
                            // A fallen legacy possesses three times as often. A Rand.Value of 0.5
                            // starts possession for a fallen snapshot (0.5 < 0.75) but not for an
                            // unfallen one (0.5 >= 0.25).
                            float possessChance = snapshot.isFallen ? 0.75f : 0.25f;

                            if (Rand.Value < possessChance)
                            {
                                implant.StartPossession();
                                return false;
                            }
                        }
                    }
                }
            }

            HediffDef ascensionHediff = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
            HediffDef fallHediff = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);

            // A pawn that already holds either hediff can't limit break again, so its break runs
            // normally.
            if ((ascensionHediff != null && pawn.health.hediffSet.HasHediff(ascensionHediff)) ||
                (fallHediff != null && pawn.health.hediffSet.HasHediff(fallHediff)))
            {
                return true;
            }

            bool hasAptitude = false;
            // The aptitude gene is only checked when Biotech is active and the pawn has a gene
            // tracker.
            if (ModsConfig.BiotechActive && pawn.genes != null)
            {
                GeneDef aptitudeGene = DefDatabase<GeneDef>.GetNamed("AF_AptitudeGene", false);
                if (aptitudeGene != null && pawn.genes.HasActiveGene(aptitudeGene))
                {
                    hasAptitude = true;
                }
            }

            // Every break that reaches here is rolled, mood-caused or not. With the gene, a
            // Rand.Value of 0.2 breaks limits (0.2 < 0.35); without it, only values below 0.05 do.
            float limitBreakChance = hasAptitude ? 0.35f : 0.05f;

            if (Rand.Value < limitBreakChance)
            {
                TriggerLimitBreak(pawn, ascensionHediff, fallHediff);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears any current mental state and heals the pawn. It then picks Fall or Ascension at
        /// even odds and adds the chosen hediff with its shape already set, so the Ascension
        /// hediff's PostAdd keeps that shape instead of drawing its own. If the chosen def isn't
        /// loaded, the pawn is still healed and the break still cancelled, but nothing is added or
        /// announced.
        /// </summary>
        private static void TriggerLimitBreak(Pawn pawn, HediffDef ascensionDef, HediffDef fallDef)
        {
            pawn.mindState?.mentalStateHandler?.Reset();
            
            // Heal missing parts and bad hediffs before applying Ascension/Fall
            HealPawn(pawn);
            
            bool isFall = Rand.Value < 0.5f;
            HediffDef selectedHediffDef = isFall ? fallDef : ascensionDef;

            if (selectedHediffDef != null)
            {
                Hediff newHediff = HediffMaker.MakeHediff(selectedHediffDef, pawn);
                
                if (isFall)
                {
                    var fallHediff = newHediff as Hediff_Fall;
                    if (fallHediff != null)
                    {
                        // On this path, Fall shapes come from enum values 4 to 6 and Ascension
                        // shapes from 1 to 3, so the two ranges never overlap.
                        fallHediff.shape = (HaloShape)Rand.RangeInclusive(4, 6);
                        // Both shape side effects run before AddHediff, so the skill snapshot and
                        // the trait changes are taken from the pawn as it was at awakening.
                        if (fallHediff.shape == HaloShape.Ignorance) fallHediff.SnapshotSkills();
                        if (fallHediff.shape == HaloShape.Component) ApplyComponentPenalty(pawn);
                    }
                }
                else
                {
                    var ascensionHediff = newHediff as Hediff_Ascension;
                    if (ascensionHediff != null)
                        ascensionHediff.shape = (HaloShape)Rand.RangeInclusive(1, 3);
                }

                pawn.health.AddHediff(newHediff);

                // The cast reads the shape from whichever hediff type was made, following the same
                // isFall choice as above.
                string shapeLabel = GetShapeLabel(isFall ? ((Hediff_Fall)newHediff).shape : ((Hediff_Ascension)newHediff).shape);
                Messages.Message("AF_LimitBreak_Awakened_Msg".Translate(pawn.LabelShort, selectedHediffDef.label, shapeLabel), pawn, MessageTypeDefOf.PositiveEvent, true);
                Log.Message($"[AscensionAndFall] {pawn.Name} has limit broken into {selectedHediffDef.defName} ({shapeLabel})!");
            }
        }

        /// <summary>
        /// Maps a shape to its translated label. None, and any value outside the six named shapes,
        /// gets the unknown label.
        /// </summary>
        private static string GetShapeLabel(HaloShape shape)
        {
            switch (shape)
            {
                case HaloShape.Circle: return "AF_Shape_Circle".Translate();
                case HaloShape.Branch: return "AF_Shape_Branch".Translate();
                case HaloShape.Communication: return "AF_Shape_Communication".Translate();
                case HaloShape.Order: return "AF_Shape_Order".Translate();
                case HaloShape.Component: return "AF_Shape_Component".Translate();
                case HaloShape.Ignorance: return "AF_Shape_Ignorance".Translate();
                default: return "AF_Shape_Unknown".Translate();
            }
        }

        /// <summary>
        /// Adds Inhumanized only when Anomaly is active and the def exists. It then strips the
        /// listed positive traits by defName and grants Psychopath or Bloodlust at even odds,
        /// unless the pawn already has one of them.
        /// </summary>
        public static void ApplyComponentPenalty(Pawn pawn)
        {
            if (ModsConfig.AnomalyActive)
            {
                HediffDef inhumanizedDef = DefDatabase<HediffDef>.GetNamed("Inhumanized", false);
                if (inhumanizedDef != null)
                    pawn.health.AddHediff(inhumanizedDef);
            }
            
            if (pawn.story?.traits != null)
            {
                List<string> goodTraits = new List<string> { "Kind", "Sanguine", "Optimist", "GreatMemory", "HardWorker", "Industrious", "Pretty", "Beautiful" };
                // Matches are gathered first and removed afterwards, because removing a trait
                // while enumerating allTraits would change the list mid-loop.
                List<Trait> toRemove = new List<Trait>();
                
                foreach (Trait trait in pawn.story.traits.allTraits)
                {
                    if (goodTraits.Contains(trait.def.defName))
                        toRemove.Add(trait);
                }
                
                foreach (var trait in toRemove)
                    pawn.story.traits.RemoveTrait(trait);

                // A pawn that already has either trait gains nothing, so the penalty never stacks
                // a second violent trait.
                if (!pawn.story.traits.HasTrait(TraitDefOf.Psychopath) && !pawn.story.traits.HasTrait(TraitDefOf.Bloodlust))
                {
                    TraitDef toGain = Rand.Value < 0.5f ? TraitDefOf.Psychopath : TraitDefOf.Bloodlust;
                    pawn.story.traits.GainTrait(new Trait(toGain));
                }
            }
        }

        /// <summary>
        /// Restores every missing part, then removes every bad hediff except added parts, so
        /// prosthetics and implants stay while other bad hediffs go.
        /// </summary>
        private static void HealPawn(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null) return;

            // Works on a copy because RestorePart and RemoveHediff change hediffSet.hediffs during
            // the loops below.
            List<Hediff> hediffs = new List<Hediff>(pawn.health.hediffSet.hediffs);
            List<BodyPartRecord> missingParts = new List<BodyPartRecord>();
            List<Hediff> badHediffs = new List<Hediff>();

            foreach (Hediff hediff in hediffs)
            {
                if (hediff is Hediff_MissingPart mpPart)
                {
                    // Several missing-part hediffs can name the same part, and each part is
                    // restored only once.
                    if (mpPart.Part != null && !missingParts.Contains(mpPart.Part))
                        missingParts.Add(mpPart.Part);
                }
                else if (hediff.def.isBad && !(hediff is Hediff_AddedPart))
                {
                    badHediffs.Add(hediff);
                }
            }

            foreach (BodyPartRecord part in missingParts)
                pawn.health.RestorePart(part);

            foreach (Hediff bad in badHediffs)
            {
                // Restoring a part can already have removed hediffs on it, so each one is checked
                // before removal.
                if (pawn.health.hediffSet.hediffs.Contains(bad))
                    pawn.health.RemoveHediff(bad);
            }
        }
    }

    // ============================================================
    // Harmony Patch: Pawn_PreApplyDamage
    // Purpose: Branch Shape damage absorption and Component Shape social fight outcomes
    // ============================================================
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.PreApplyDamage))]
    public static class Pawn_PreApplyDamage_Patch
    {
        /// <summary>True while the Component injury below is dealt, so that hit lands instead of being caught again.</summary>
        private static bool dealingComponentInjury;

        /// <summary>
        /// Runs after the game's own absorption checks and stops at once if the damage is already
        /// absorbed. Setting absorbed to true keeps the hit from being applied.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn __instance, ref DamageInfo dinfo, ref bool absorbed)
        {
            if (absorbed) return;

            // Branch Shape: damage from instigators of the same faction is absorbed
            HediffDef ascensionDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
            if (ascensionDef != null && __instance.health?.hediffSet != null)
            {
                var asc = __instance.health.hediffSet.GetFirstHediffOfDef(ascensionDef) as Hediff_Ascension;
                if (asc != null && asc.shape == HaloShape.Branch)
                {
                    // Self-inflicted damage and damage with no instigator still land. Any other
                    // instigator whose Faction equals the victim's is absorbed.
                    if (dinfo.Instigator != null && dinfo.Instigator != __instance && dinfo.Instigator.Faction == __instance.Faction)
                    {
                        absorbed = true;
                        return; // Damage absorbed
                    }
                }
            }

            // Fall Shape: Component Shape logic
            var instigator = dinfo.Instigator as Pawn;
            // Here the attacker, not the victim, must hold the Component Fall shape.
            if (instigator != null && instigator.health?.hediffSet != null)
            {
                HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
                if (fallDef != null)
                {
                    var fall = instigator.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                    if (fall != null && fall.shape == HaloShape.Component && !dealingComponentInjury)
                    {
                        MentalStateDef socialFightDef = DefDatabase<MentalStateDef>.GetNamed("SocialFight", false);
                        // Both pawns must be in the SocialFight mental state at this moment;
                        // outside a social fight, a Component attacker hits normally.
                        if (socialFightDef != null &&
                            instigator.mindState?.mentalStateHandler?.CurState?.def == socialFightDef &&
                            __instance.mindState?.mentalStateHandler?.CurState?.def == socialFightDef)
                        {
                            // The component pawn is in a social fight with another pawn
                            absorbed = true; // Prevent fist punch

                            // One roll picks the outcome by range: below 0.05 kills, below 0.6
                            // knocks out, anything else injures. For example, a roll of 0.3 knocks
                            // out and 0.7 injures.
                            float roll = Rand.Value;
                            if (roll < 0.05f)
                            {
                                // 1 chance out of 20 to be immediately killed
                                __instance.Kill(dinfo, null);
                                // The kill reuses the original damage info, so it is credited to
                                // the blocked punch's instigator and damage def.
                                Messages.Message("AF_Component_SocialFightKill".Translate(instigator.LabelShort, __instance.LabelShort), instigator, MessageTypeDefOf.NegativeEvent, true);
                            }
                            else if (roll < 0.6f)
                            {
                                // 11 chances out of 20 to be knocked out
                                HediffDef anesthetic = HediffDefOf.Anesthetic;
                                if (anesthetic != null)
                                {
                                    __instance.health.AddHediff(anesthetic);
                                    Messages.Message("AF_Component_SocialFightStun".Translate(instigator.LabelShort, __instance.LabelShort), instigator, MessageTypeDefOf.NegativeEvent, true);
                                }
                            }
                            else
                            {
                                // 8 chances out of 20 to be injured
                                BodyPartRecord injuredPart = null;
                                // The injured part is drawn uniformly from all of the race's body
                                // parts, internal ones included. If the body lists no parts, the
                                // part stays null.
                                List<BodyPartRecord> allParts = __instance.RaceProps.body.AllParts;
                                if (allParts.Count > 0)
                                {
                                    injuredPart = allParts.RandomElement();
                                }
                                // Deals 25 blunt damage with zero armor penetration and angle -1,
                                // credited to the Component pawn.
                                DamageInfo injuryDinfo = new DamageInfo(DamageDefOf.Blunt, 25f, 0f, -1f, instigator, injuredPart);
                                dealingComponentInjury = true;
                                try { __instance.TakeDamage(injuryDinfo); } finally { dealingComponentInjury = false; }
                                Messages.Message("AF_Component_SocialFightInjure".Translate(instigator.LabelShort, __instance.LabelShort), instigator, MessageTypeDefOf.NegativeEvent, true);
                            }
                        }
                    }
                }
            }
        }
    }

    // ============================================================
    // Harmony Patch: StatExtension.GetStatValue
    // Purpose: Apply Fall Shape modifiers to global work/mining stats
    // ============================================================
    [HarmonyPatch(typeof(StatExtension), "GetStatValue")]
    public static class StatExtension_GetStatValue_Patch
    {
        /// <summary>
        /// Runs after every GetStatValue call on any thing. Only pawns carrying a Fall hediff whose
        /// shape is not Component are changed, so Order, Ignorance and an unset shape all get the
        /// bonuses.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing thing, StatDef stat, ref float __result)
        {
            Pawn pawn = thing as Pawn;
            if (pawn != null && pawn.health?.hediffSet != null)
            {
                HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
                if (fallDef != null)
                {
                    var falling = pawn.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                    if (falling != null && falling.shape != HaloShape.Component)
                    {
                        // Mining speed +150%
                        if (stat == StatDefOf.MiningSpeed)
                        {
                            // Multiplies the finished value: a mining speed of 1.2 becomes 3.0.
                            __result *= 2.5f;
                        }
                        // Global work speed +60% (excluding cleaning, transport, hauling)
                        else if (stat == StatDefOf.WorkSpeedGlobal)
                        {
                            // The bonus depends on the current job, so a pawn with no job gets
                            // none.
                            if (pawn.CurJob != null)
                            {
                                var jobDef = pawn.CurJob.def;
                                string defName = jobDef.defName;
                                
                                // Exclusions match specific job defs and also any defName
                                // containing Haul or Clean.
                                bool isExcludedWork = jobDef == JobDefOf.Clean ||
                                                      jobDef == JobDefOf.HaulToCell ||
                                                      jobDef == JobDefOf.HaulToContainer ||
                                                      jobDef == JobDefOf.PrepareCaravan_GatherItems ||
                                                      jobDef == JobDefOf.GiveToPackAnimal ||
                                                      defName == "HaulToArrest" ||
                                                      defName == "PlaceCarryThingInCell" ||
                                                      defName == "TakeCountFromInventoryToCarrier" ||
                                                      defName.Contains("Haul") ||
                                                      defName.Contains("Clean");

                                if (!isExcludedWork)
                                {
                                    // The bonus is added, not multiplied: 1.0 becomes 1.6 and 0.8
                                    // becomes 1.4.
                                    __result += 0.60f;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ============================================================
    // Harmony Patch: Pawn_InteractionsTracker.SocialFightChance
    // Purpose: Triple the social fight chance when either pawn has the Component Fall shape.
    // ============================================================
    [HarmonyPatch(typeof(Pawn_InteractionsTracker), nameof(Pawn_InteractionsTracker.SocialFightChance))]
    public static class Pawn_InteractionsTracker_SocialFightChance_Patch
    {
        /// <summary>
        /// ___pawn is the tracker's owning pawn, injected by Harmony from the private field, and
        /// initiator is the other side of the interaction. The multiplier is applied once even if
        /// both have the shape, so 0.02 becomes 0.06, not 0.18.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn_InteractionsTracker __instance, InteractionDef interaction, Pawn initiator, Pawn ___pawn, ref float __result)
        {
            if (___pawn == null || initiator == null) return;

            bool isRecipientComponent = HasComponentFall(___pawn);
            bool isInitiatorComponent = HasComponentFall(initiator);

            if (isRecipientComponent || isInitiatorComponent)
            {
                __result *= 3.0f; // Triple the chance
            }
        }

        /// <summary>
        /// True only when the pawn's first Fall hediff has the Component shape. Missing health data
        /// or an unloaded def gives false.
        /// </summary>
        private static bool HasComponentFall(Pawn p)
        {
            if (p?.health?.hediffSet == null) return false;

            HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
            if (fallDef != null)
            {
                var fall = p.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                if (fall != null && fall.shape == HaloShape.Component)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // ============================================================
    // Harmony Patch: Pawn_RelationsTracker.OpinionOf
    // Purpose: Ignorance Shape's social relation fading effect over 1,200,000 ticks (20 days)
    // ============================================================
    [HarmonyPatch(typeof(Pawn_RelationsTracker), nameof(Pawn_RelationsTracker.OpinionOf))]
    public static class Pawn_RelationsTracker_OpinionOf_Patch
    {
        /// <summary>
        /// Cached after the first successful lookup; a null result is looked up again on the next
        /// call.
        /// </summary>
        private static HediffDef cachedFallDef;
        private static HediffDef FallDef
        {
            get
            {
                if (cachedFallDef == null)
                    cachedFallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
                return cachedFallDef;
            }
        }

        [HarmonyPostfix]
        public static void Postfix(Pawn_RelationsTracker __instance, Pawn other, Pawn ___pawn, ref int __result)
        {
            if (___pawn == null || other == null) return;

            float factor1 = GetIgnoranceDecayFactor(___pawn);
            float factor2 = GetIgnoranceDecayFactor(other);
            float combinedFactor = factor1 * factor2;

            // A product of 1 leaves the value untouched and skips the cast.
            if (combinedFactor < 1.0f)
            {
                __result = (int)(__result * combinedFactor);
            }
        }

        /// <summary>
        /// Returns 1 for anyone without the Ignorance Fall shape. Otherwise the factor falls
        /// linearly from 1 at the awakening tick to 0 after 1,200,000 ticks; for example, 300,000
        /// ticks after awakening gives 1 - 0.25 = 0.75.
        /// </summary>
        private static float GetIgnoranceDecayFactor(Pawn p)
        {
            if (p?.health?.hediffSet == null) return 1.0f;

            HediffDef fallDef = FallDef;
            if (fallDef != null)
            {
                var fall = p.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                if (fall != null && fall.shape == HaloShape.Ignorance)
                {
                    if (Find.TickManager == null) return 1.0f;
                    int elapsedTicks = Find.TickManager.TicksGame - fall.awakeningTick;
                    // A current tick earlier than awakeningTick counts as zero elapsed. Clamp01
                    // keeps the factor at 0 after the full span instead of letting it go negative
                    // and flip the opinion's sign.
                    if (elapsedTicks < 0) elapsedTicks = 0;
                    float factor = 1.0f - (elapsedTicks / 1200000.0f);
                    return UnityEngine.Mathf.Clamp01(factor);
                }
            }
            return 1.0f;
        }
    }
}
