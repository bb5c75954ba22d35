/*
 * Health condition for an implanted halo fragment. It looks up the dead owner's snapshot in
 * WorldComponent_HaloLegacy by targetLegacyID and derives its label, tooltip, stat stage and auras
 * from that snapshot's fallen flag and halo shape. The stat stage is built once and rebuilt when
 * the settings' performanceFactor changes, which scales most bonuses. Each tick it advances a
 * possession, if one is running, by forcing psychotic wandering; after 20,000 ticks it rewrites
 * the host's traits, childhood, name and, for the Ignorance shape, skills and relations from the
 * snapshot, then deletes the snapshot. Every 180 ticks a spawned host with the Circle or
 * Communication shape buffs same-faction pawns within ten tiles.
 */
using RimWorld;
using System.Text;
using UnityEngine;
using Verse;
using Verse.AI;

namespace AscensionAndFall
{
    public class Hediff_ImplantedHalo : HediffWithComps
    {
        /// <summary>
        /// Built by CreateDynamicStage and not saved, so it is rebuilt on first access after
        /// loading.
        /// </summary>
        private HediffStage cachedStage;

        private static HediffDef cachedCircleBuffDef;
        private static HediffDef cachedCommBuffDef;

        /// <summary>
        /// Resolved lazily; GetNamed with false yields null for a missing def, which makes the
        /// matching aura skip its buff, and a null result is looked up again on the next access.
        /// </summary>
        private static HediffDef CircleBuffDef => cachedCircleBuffDef ??= DefDatabase<HediffDef>.GetNamed("AF_CircleAuraBuff", false);
        private static HediffDef CommBuffDef => cachedCommBuffDef ??= DefDatabase<HediffDef>.GetNamed("AF_CommunicationAuraBuff", false);

        /// <summary>
        /// Key into WorldComponent_HaloLegacy; while no snapshot matches it, the label stays plain,
        /// the stage stays empty and no aura runs.
        /// </summary>
        public int targetLegacyID = -1;

        public bool isPossessed = false;

        /// <summary>
        /// Counts ticks since StartPossession; saved, so a possession survives save and load.
        /// </summary>
        public int possessionTicks = 0;
        /// <summary>
        /// The performance factor the cached stage was built with, compared on every CurStage read.
        /// </summary>
        private float lastPerformanceFactor = -1f;

        /// <summary>
        /// Generate and show the implant's true legacy owner name on the health tab/hover label.
        /// </summary>
        public override string Label
        {
            get
            {
                // Find.World can be null before a world exists, which leaves the plain label.
                WorldComponent_HaloLegacy world = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                if (world != null && world.TryGetLegacyData(targetLegacyID, out PawnSoulSnapshot snapshot))
                {
                    string name = snapshot.name?.ToStringShort ?? Translator.Translate("AF_UnknownSoul").ToString();
                    string shapeStr = Translator.Translate("AF_Shape_Unknown");
                    // Shapes outside these cases keep the unknown-shape text.
                    switch (snapshot.haloShape)
                    {
                        case HaloShape.Circle: shapeStr = Translator.Translate("AF_Shape_Circle"); break;
                        case HaloShape.Branch: shapeStr = Translator.Translate("AF_Shape_Branch"); break;
                        case HaloShape.Communication: shapeStr = Translator.Translate("AF_Shape_Communication"); break;
                        case HaloShape.Order: shapeStr = Translator.Translate("AF_Shape_Order"); break;
                        case HaloShape.Component: shapeStr = Translator.Translate("AF_Shape_Component"); break;
                        case HaloShape.Ignorance: shapeStr = Translator.Translate("AF_Shape_Ignorance"); break;
                    }
                    return base.Label + " (" + name + " - " + shapeStr + ")";
                }
                return base.Label;
            }
        }

        /// <summary>
        /// Save and load legacy identification IDs (and possession status).
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            // The default of -1 matches the field initializer, so a save without this key loads
            // with no linked snapshot.
            Scribe_Values.Look(ref targetLegacyID, "targetLegacyID", -1);
            Scribe_Values.Look(ref isPossessed, "isPossessed", false);
            Scribe_Values.Look(ref possessionTicks, "possessionTicks", 0);
        }

        /// <summary>
        /// Instantly clear visual face/halo renderer cache to show the halo head overlay.
        /// </summary>
        public override void PostAdd(DamageInfo? dinfo)
        {
            base.PostAdd(dinfo);
            // Marking all graphics dirty makes the renderer rebuild the pawn's look at once rather
            // than on a later refresh.
            pawn?.Drawer?.renderer?.SetAllGraphicsDirty();
        }

        /// <summary>
        /// Dynamically instantiate and return the implant stats based on the legacy owner's fall/ascend status.
        /// </summary>
        public override HediffStage CurStage
        {
            get
            {
                // Without loaded settings the factor is 1, the full-strength values.
                float currentPerf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                // The stage is rebuilt when the factor changes or HijackFinalize clears it, so a
                // stage built while no snapshot matched stays empty until then.
                if (cachedStage == null || lastPerformanceFactor != currentPerf)
                {
                    cachedStage = CreateDynamicStage();
                    lastPerformanceFactor = currentPerf;
                    // Lets the pawn's health tracker re-read the new stage's modifiers.
                    pawn?.health?.Notify_HediffChanged(this);
                }
                return cachedStage;
            }
        }

        private HediffStage CreateDynamicStage()
        {
            // The lists start empty so the Adds below work; with no snapshot this empty stage is
            // returned.
            HediffStage stage = new()
            {
                statOffsets = [],
                statFactors = [],
                capMods = []
            };

            float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
            WorldComponent_HaloLegacy world = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
            if (world != null && world.TryGetLegacyData(targetLegacyID, out PawnSoulSnapshot snapshot))
            {
                // Fallen and ascended bonuses are exclusive; the shape bonuses below stack on top
                // of either.
                if (snapshot.isFallen)
                {
                    // Gethsemane (Fallen) Effects
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDamageFactor, value = 0.15f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 0.45f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ShootingAccuracyPawn, value = 1.5f * perf });
                    // Mathf.Lerp clamps its weight to 0..1, so factor 0.5 gives pain 0.85, and any
                    // factor of 1 or more gives 0.7.
                    stage.painFactor = Mathf.Lerp(1f, 0.7f, perf);
                    stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.09f * perf });
                    stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Moving, offset = 0.06f * perf });
                    // Unlike the other values, this penalty stays -0.18 at any factor.
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.WorkSpeedGlobal, value = -0.18f }); // Work speed penalty (negative, not scalable)
                }
                else
                {
                    // Sanctify (Ascended) Effects
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Sharp, value = 0.09f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Blunt, value = 0.09f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Heat, value = 0.09f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 0.30f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MentalBreakThreshold, value = -0.045f * perf });
                    stage.painFactor = Mathf.Lerp(1f, 0.8f, perf);
                    stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.06f * perf });
                    stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = 0.06f * perf });
                }

                // Skill / Shape Effects
                if (snapshot.haloShape == HaloShape.Circle)
                {
                    // Added as a separate Consciousness entry next to the one from the nature
                    // above.
                    stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.06f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MedicalTendSpeed, value = 0.30f * perf });
                }
                else if (snapshot.haloShape == HaloShape.Branch)
                {
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 0.30f * perf });
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDodgeChance, value = 9f * perf });
                }
                else if (snapshot.haloShape == HaloShape.Order)
                {
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDamageFactor, value = 0.30f * perf });
                    // The stat is looked up by name and skipped if no def has that name.
                    StatDef armorPenetrationStat = DefDatabase<StatDef>.GetNamed("MeleeArmorPenetration", false);
                    if (armorPenetrationStat != null)
                    {
                        stage.statOffsets.Add(new StatModifier { stat = armorPenetrationStat, value = 0.15f * perf });
                    }
                }
                else if (snapshot.haloShape == HaloShape.Component)
                {
                    // These multiply the stat instead of adding to it; factor 1 gives 0.85, while
                    // factor 0 gives 1, which leaves the stat unchanged.
                    stage.statFactors.Add(new StatModifier { stat = StatDefOf.MeleeCooldownFactor, value = Mathf.Lerp(1f, 0.85f, perf) });
                    stage.statFactors.Add(new StatModifier { stat = StatDefOf.RangedCooldownFactor, value = Mathf.Lerp(1f, 0.85f, perf) });
                    stage.statFactors.Add(new StatModifier { stat = StatDefOf.AimingDelayFactor, value = Mathf.Lerp(1f, 0.7f, perf) });
                }
                else if (snapshot.haloShape == HaloShape.Ignorance)
                {
                    StatDef psychicHeatRecoveryStat = DefDatabase<StatDef>.GetNamed("PsychicHeatRecoveryRate", false);
                    if (psychicHeatRecoveryStat != null)
                    {
                        stage.statOffsets.Add(new StatModifier { stat = psychicHeatRecoveryStat, value = 0.30f * perf });
                    }
                    // Communication has no case here; its effect comes only from the aura in Tick.
                    stage.statOffsets.Add(new StatModifier { stat = StatDefOf.PsychicSensitivity, value = 0.30f * perf });
                }
            }
            return stage;
        }
        /// <summary>
        /// Override TipStringExtra to show the full formatted personal name and legacy soul details.
        /// </summary>
        public override string TipStringExtra
        {
            get
            {
                // The numbers below are computed apart from CreateDynamicStage, so changing a
                // stage value needs the matching tooltip number changed too.
                StringBuilder tip = new StringBuilder();

                // Base description
                string baseTip = base.TipStringExtra;
                if (!string.IsNullOrEmpty(baseTip))
                {
                    tip.AppendLine(baseTip);
                }

                // Show legacy owner details
                WorldComponent_HaloLegacy world = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                if (world != null && world.TryGetLegacyData(targetLegacyID, out PawnSoulSnapshot snapshot))
                {
                    tip.AppendLine();
                    tip.AppendLine("AF_Tooltip_SoulInfo_Header".Translate());

                    // Uses the full name here, unlike the short name in Label.
                    string fullName = snapshot.name?.ToStringFull ?? "AF_UnknownSoul".Translate();
                    tip.AppendLine("AF_Tooltip_SoulInfo_Owner".Translate(fullName));

                    if (snapshot.isFallen)
                    {
                        tip.AppendLine("AF_Tooltip_SoulInfo_Nature_Fallen".Translate());
                    }
                    else
                    {
                        tip.AppendLine("AF_Tooltip_SoulInfo_Nature_Ascended".Translate());
                    }

                    tip.AppendLine();
                    tip.AppendLine("AF_Tooltip_SoulInfo_Manifestation".Translate());

                    float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                    switch (snapshot.haloShape)
                    {
                        case HaloShape.Circle:
                            // At factor 1 this shows 6, 30 and 15: the Circle Consciousness offset
                            // 0.06 and tend speed 0.30 as percentages, and 15 matching the aura's
                            // 0.15 tend quality.
                            tip.AppendLine("AF_Tooltip_Implant_Circle".Translate(Mathf.RoundToInt(6f * perf).ToString(), Mathf.RoundToInt(30f * perf).ToString(), Mathf.RoundToInt(15f * perf).ToString()));
                            break;
                        case HaloShape.Branch:
                            // The "F2" format prints the move speed offset with two decimals, e.g.
                            // 0.30 at factor 1, next to the dodge value 9.
                            tip.AppendLine("AF_Tooltip_Implant_Branch".Translate((0.3f * perf).ToString("F2"), Mathf.RoundToInt(9f * perf).ToString()));
                            break;
                        case HaloShape.Communication:
                            tip.AppendLine("AF_Tooltip_Implant_Communication".Translate());
                            break;
                        case HaloShape.Order:
                            tip.AppendLine("AF_Tooltip_Implant_Order".Translate(Mathf.RoundToInt(30f * perf).ToString(), Mathf.RoundToInt(15f * perf).ToString()));
                            break;
                        case HaloShape.Component:
                            tip.AppendLine("AF_Tooltip_Implant_Component".Translate());
                            break;
                        case HaloShape.Ignorance:
                            tip.AppendLine("AF_Tooltip_Implant_Ignorance".Translate((0.3f * perf).ToString("F2"), Mathf.RoundToInt(30f * perf).ToString()));
                            break;
                        default:
                            tip.AppendLine("AF_Tooltip_Implant_NoShape".Translate());
                            break;
                    }
                }

                // The factor warning is appended even when no snapshot is found; factor 0.75 shows
                // as 75.
                float perfVal = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                int perfPercent = Mathf.RoundToInt(perfVal * 100f);
                tip.AppendLine();
                tip.AppendLine("AF_Tooltip_PerformanceFactor_Warning".Translate(perfPercent));

                // TrimEnd drops the trailing line break left by the last AppendLine.
                return tip.ToString().TrimEnd();
            }
        }

        public override void Tick()
        {
            base.Tick();

            // Possession hijack Tick counter and wander watchdog
            if (isPossessed)
            {
                // Counts only while possessed, and is saved with the hediff.
                possessionTicks++;

                // Watchdog: Force psychotic wander every 10 seconds if the mental state ended
                if (pawn.IsHashIntervalTick(600))
                {
                    if (!pawn.InMentalState)
                    {
                        // Wandering restarts only when the pawn is in no mental state at all, so
                        // another mental state is left to run.
                        pawn.mindState?.mentalStateHandler?.TryStartMentalState(MentalStateDefOf.Wander_Psychotic, "possessed", false, true, false, null, false, false, false);
                    }
                }

                // Finalize possession hijack after 20,000 ticks
                if (possessionTicks >= 20000)
                {
                    // HijackFinalize clears isPossessed before anything else, so this fires once,
                    // even if it then fails to find the snapshot.
                    HijackFinalize();
                }
            }

            // Apply area auras within a 10-tile radius for Highest Order (Circle) and Boundless Threshold (Communication)
            if (pawn.Spawned && pawn.IsHashIntervalTick(180))
            {
                WorldComponent_HaloLegacy world = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                if (world != null && world.TryGetLegacyData(targetLegacyID, out PawnSoulSnapshot snapshot))
                {
                    if (snapshot.haloShape == HaloShape.Circle)
                    {
                        ApplyCircleAura();
                    }
                    else if (snapshot.haloShape == HaloShape.Communication)
                    {
                        ApplyCommunicationAura();
                    }
                }
            }
        }

        /// <summary>
        /// Performance-safe 10-tile radius area effect for Circle shape.
        /// </summary>
        private void ApplyCircleAura()
        {
            Map map = pawn.Map;
            // A host without a faction, or off a map, projects no aura.
            if (map == null || pawn.Faction == null) return;

            // The host belongs to its own faction, so it also receives the aura.
            System.Collections.Generic.List<Pawn> faction = map.mapPawns.SpawnedPawnsInFaction(pawn.Faction);
            // Squared distance skips the square root: a pawn 6 and 8 tiles away gives 36 + 64 =
            // 100 and is included, while one 7 and 8 away gives 113 and is not.
            const float RADIUS_SQUARED = 100f;
            HediffDef buffDef = CircleBuffDef;

            for (int i = 0; i < faction.Count; i++)
            {
                Pawn p = faction[i];
                if (p == null || p.Dead) continue;

                if (p.Position.DistanceToSquared(pawn.Position) <= RADIUS_SQUARED)
                {
                    // Fast inline tending of bleeding injuries
                    if (p.health?.hediffSet != null)
                    {
                        foreach (Hediff h in p.health.hediffSet.hediffs)
                        {
                            if (h is Hediff_Injury injury && injury.Bleeding)
                            {
                                float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                                // Each bleeding injury is tended with quality and maximum quality
                                // both 0.15 times the factor, with batch position 0.
                                injury.Tended(0.15f * perf, 0.15f * perf, 0);
                            }
                        }
                    }

                    // Fast direct buff addition (cached HediffDef)
                    if (buffDef != null && p.health != null)
                    {
                        // A pawn already buffed gets its existing buff reset to severity 1 instead
                        // of a second copy.
                        if (!p.health.hediffSet.HasHediff(buffDef))
                        {
                            p.health.AddHediff(buffDef);
                        }
                        else
                        {
                            Hediff existingHediff = p.health.hediffSet.GetFirstHediffOfDef(buffDef);
                            if (existingHediff != null)
                            {
                                existingHediff.Severity = 1f;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performance-safe 10-tile radius area effect for Communication shape.
        /// </summary>
        private void ApplyCommunicationAura()
        {
            Map map = pawn.Map;
            if (map == null || pawn.Faction == null) return;

            System.Collections.Generic.List<Pawn> faction = map.mapPawns.SpawnedPawnsInFaction(pawn.Faction);
            const float RADIUS_SQUARED = 100f;
            // Same range and buff refresh as the Circle aura, without the tending of injuries.
            HediffDef buffDef = CommBuffDef;

            for (int i = 0; i < faction.Count; i++)
            {
                Pawn p = faction[i];
                if (p == null || p.Dead) continue;

                if (p.Position.DistanceToSquared(pawn.Position) <= RADIUS_SQUARED)
                {
                    // Fast direct buff addition (cached HediffDef)
                    if (buffDef != null && p.health != null)
                    {
                        if (!p.health.hediffSet.HasHediff(buffDef))
                        {
                            p.health.AddHediff(buffDef);
                        }
                        else
                        {
                            Hediff existingHediff = p.health.hediffSet.GetFirstHediffOfDef(buffDef);
                            if (existingHediff != null)
                            {
                                existingHediff.Severity = 1f;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Start possession. Pawn becomes psychotic and name is temporarily modified.
        /// </summary>
        public void StartPossession()
        {
            // Resetting the counter makes the hijack finish 20,000 ticks after this call, even if
            // a possession was already running.
            isPossessed = true;
            possessionTicks = 0;

            // The question mark marks the host as possessed until HijackFinalize rewrites the
            // name.
            ChangePawnNameWithQuestionMark(pawn);

            Messages.Message("AF_Possession_Wander".Translate(), pawn, MessageTypeDefOf.ThreatBig, true);
            Log.Message($"[AscensionAndFall] {pawn.LabelShort} is possessed by legacy ID {targetLegacyID}.");

            // Wandering starts at once; the watchdog in Tick restarts it if it ends early.
            pawn.mindState?.mentalStateHandler?.TryStartMentalState(MentalStateDefOf.Wander_Psychotic, "possessed", false, true, false, null, false, false, false);
        }

        /// <summary>
        /// Appends "?" to the nickname of a three-part name, or to a single name, once: "Ann"
        /// becomes "Ann?" and "Ann?" stays as it is. Other name types are left untouched.
        /// </summary>
        private void ChangePawnNameWithQuestionMark(Pawn pawn)
        {
            if (pawn.Name is NameTriple nt)
            {
                string nick = nt.Nick;
                if (!nick.EndsWith("?"))
                {
                    pawn.Name = new NameTriple(nt.First, nick + "?", nt.Last);
                }
            }
            else if (pawn.Name is NameSingle ns)
            {
                string name = ns.Name;
                if (!name.EndsWith("?"))
                {
                    pawn.Name = new NameSingle(name + "?", ns.Numerical);
                }
            }
        }

        /// <summary>
        /// Finalize possession hijack. Reverts traits, childhood backstory and name; for the Void Paradox also restores skills and assigns its hediff.
        /// </summary>
        public void HijackFinalize()
        {
            // Cleared first, so Tick stops retrying even when the snapshot lookup below fails.
            isPossessed = false;
            // Taken before the name is rewritten, so the messages can still name the host as it
            // was.
            string hostLabel = pawn?.LabelShort ?? "AF_HostPawnFallback".Translate().ToString();

            WorldComponent_HaloLegacy world = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
            if (world == null || !world.TryGetLegacyData(targetLegacyID, out PawnSoulSnapshot snapshot))
            {
                // On this path possession has ended but the host keeps its own traits, childhood
                // and "?" name.
                Log.Error($"[AscensionAndFall] Failed to find legacy data for ID {targetLegacyID} during HijackFinalize.");
                return;
            }

            // 1. Revert Traits
            if (pawn.story?.traits != null)
            {
                // Removes traits from a copy, since RemoveTrait changes the live allTraits list
                // during the loop.
                System.Collections.Generic.List<Trait> currentTraits = new System.Collections.Generic.List<Trait>(pawn.story.traits.allTraits);
                foreach (Trait t in currentTraits)
                {
                    pawn.story.traits.RemoveTrait(t);
                }

                foreach (string defName in snapshot.traits)
                {
                    TraitDef def = DefDatabase<TraitDef>.GetNamed(defName, false);
                    if (def != null)
                    {
                        // Every restored trait gets its saved degree (0 when none was saved), and
                        // trait names with no matching def are skipped.
                        snapshot.traitDegrees.TryGetValue(defName, out int degree);
                        pawn.story.traits.GainTrait(new Trait(def, degree, true));
                    }
                }
            }

            // 2. Revert Childhood backstory
            if (pawn.story != null && !string.IsNullOrEmpty(snapshot.childhoodBackstory))
            {
                BackstoryDef def = DefDatabase<BackstoryDef>.GetNamed(snapshot.childhoodBackstory, false);
                if (def != null)
                {
                    // Only the childhood is replaced; the adulthood backstory is left as it is.
                    pawn.story.Childhood = def;
                }
            }

            // 3. Snapshot Skills vs Void Paradox
            if (snapshot.haloShape == HaloShape.Ignorance)
            {
                // Void / Ignorance Paradox: No memories, no relationships, unknown name, impaired skills.
                pawn.relations?.ClearAllRelations();
                // Both nickname and full name become "???".
                pawn.Name = new NameTriple("???", "???", "???");

                if (pawn.skills != null && snapshot.skillSnapshots != null)
                {
                    foreach (var kvp in snapshot.skillSnapshots)
                    {
                        SkillDef def = kvp.Key;
                        if (def != null)
                        {
                            SkillRecord record = pawn.skills.GetSkill(def);
                            if (record != null)
                            {
                                // Skill levels are set to the snapshot values and progress toward
                                // the next level is zeroed; skills not in the snapshot keep their
                                // levels.
                                record.Level = kvp.Value;
                                record.xpSinceLastLevel = 0f;
                            }
                        }
                    }
                }

                // Apply hypothermia counter hediff
                HediffDef hypothermiaHediff = DefDatabase<HediffDef>.GetNamed("AF_ParadoxOfVoid", false);
                if (hypothermiaHediff != null)
                {
                    // Added only if a def with this name exists.
                    pawn.health.AddHediff(hypothermiaHediff);
                }

                Messages.Message("AF_Possession_VoidVessel".Translate(hostLabel), pawn, MessageTypeDefOf.ThreatBig, true);
            }
            else
            {
                // Standard snapshot names
                if (snapshot.name is NameTriple stNt)
                {
                    string nick = stNt.Nick;
                    if (!nick.EndsWith("?")) nick += "?";
                    // The snapshot name is copied with "?" appended to its nickname or single
                    // name, so the host still shows as marked; any other name type is assigned
                    // unchanged, and a null name leaves the host's current name.
                    pawn.Name = new NameTriple(stNt.First, nick, stNt.Last);
                }
                else if (snapshot.name is NameSingle ns)
                {
                    string name = ns.Name;
                    if (!name.EndsWith("?")) name += "?";
                    pawn.Name = new NameSingle(name, ns.Numerical);
                }
                else if (snapshot.name != null)
                {
                    pawn.Name = snapshot.name;
                }

                string fullName = snapshot.name?.ToStringFull ?? "AF_PastSoul".Translate();
                Messages.Message("AF_Possession_Hijacked".Translate(hostLabel, fullName), pawn, MessageTypeDefOf.ThreatBig, true);
            }

            // 4. Reset mental state, re-evaluate work assignments/skill types, and redraw healthy heads
            pawn.mindState?.mentalStateHandler?.Reset();
            // Traits and childhood can disable work types, so the disabled work and skill lists
            // are recalculated.
            pawn.Notify_DisabledWorkTypesChanged();
            pawn.skills?.Notify_SkillDisablesChanged();
            pawn?.Drawer?.renderer?.SetAllGraphicsDirty();

            // Clear the legacy data from memory, and the stage built from it
            world.RemoveLegacyData(targetLegacyID);
            cachedStage = null;
        }
    }
}
