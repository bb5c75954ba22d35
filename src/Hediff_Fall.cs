/*
 * Runs the negative halo on a pawn. When it is added, it keeps or rolls one of three shapes, sets
 * up that shape's state, plays a burst of flecks, sound and camera shake, and arms a 120-tick
 * countdown that Tick turns into a letter or message. Stat effects come from a stage built in code
 * and cached against the mod's performanceFactor setting, so a change to that setting rebuilds the
 * stage on the next read, and the tooltip quotes the same scaled numbers. Tick then drives each
 * shape's drawback: Ignorance loses a skill level around local midnight, and Order randomly
 * strikes nearby allies or animals.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;

namespace AscensionAndFall
{
    /// <summary>
    /// Negative counterpart of Hediff_Ascension, applied to pawns whose Subcore transfer was interrupted.
    /// Features randomly assigned perks and penalties.
    /// </summary>
    public class Hediff_Fall : HediffWithComps
    {
        /// <summary>
        /// Stays None until PostAdd rolls one. A caller that sets the shape before the hediff is
        /// added keeps its value, because PostAdd only rolls, snapshots and applies the Component
        /// penalty while the shape is still None.
        /// </summary>
        public HaloShape shape = HaloShape.None;
        /// <summary>
        /// Saved with the hediff, where -1 means not linked. The mech gestator patch fills it from
        /// the inherited soul record.
        /// </summary>
        public int targetLegacyID = -1;

        /// <summary>
        /// Game tick at which the halo was first added. It is -1 until PostAdd, and PostAdd leaves
        /// an existing value alone, so a reloaded hediff keeps its tick.
        /// </summary>
        public int awakeningTick = -1;
        /// <summary>
        /// The GenDate.DaysPassed value at the last Ignorance decay. Tick compares against it so
        /// that at most one decay happens per day.
        /// </summary>
        public int lastDecayDay = -1;
        /// <summary>
        /// Countdown for the acquisition notice. -1 means idle, a positive value counts down in
        /// Tick, and on reaching 0 the notice is sent once; the value then stays 0.
        /// </summary>
        public int letterDelayTicks = -1;
        /// <summary>
        /// Maps a skill defName to its level. It is filled by SnapshotSkills and saved through
        /// ExposeData.
        /// </summary>
        public Dictionary<string, int> skillSnapshot = new Dictionary<string, int>();

        /// <summary>
        /// The built stage and the performanceFactor it was built with. Neither is saved, so the
        /// first read after a load rebuilds the stage.
        /// </summary>
        private HediffStage cachedStage;
        private float lastPerformanceFactor = -1f;

        public override string Label
        {
            get
            {
                string shapeLabel = shape switch
                {
                    HaloShape.Order => "AF_Shape_Order".Translate(),
                    HaloShape.Component => "AF_Shape_Component".Translate(),
                    HaloShape.Ignorance => "AF_Shape_Ignorance".Translate(),
                    _ => null
                };
                // With shape None the switch yields null and the plain base label is shown;
                // otherwise the translated shape name is appended in parentheses.
                return shapeLabel != null ? base.Label + " (" + shapeLabel + ")" : base.Label;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref shape, "shape", HaloShape.None);
            Scribe_Values.Look(ref targetLegacyID, "targetLegacyID", -1);
            Scribe_Values.Look(ref awakeningTick, "awakeningTick", -1);
            Scribe_Values.Look(ref lastDecayDay, "lastDecayDay", -1);
            Scribe_Values.Look(ref letterDelayTicks, "letterDelayTicks", -1);
            Scribe_Collections.Look(ref skillSnapshot, "skillSnapshot", LookMode.Value, LookMode.Value);
            // Loading a save that lacks this node can leave the dictionary null, so it is
            // recreated and SnapshotSkills can always call Clear on it.
            if (skillSnapshot == null)
            {
                skillSnapshot = new Dictionary<string, int>();
            }
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            base.PostAdd(dinfo);

            // Record awakening tick
            if (awakeningTick == -1)
            {
                // Falls back to 0 when no TickManager exists yet.
                awakeningTick = Find.TickManager != null ? Find.TickManager.TicksGame : 0;
            }

            // Initialize if not specified
            if (shape == HaloShape.None)
            {
                // Assign random Fall shape
                shape = (HaloShape)Rand.RangeInclusive(4, 6); // 4=Order, 5=Component, 6=Ignorance

                // Snapshot skills for Ignorance fallback decay
                if (shape == HaloShape.Ignorance)
                {
                    // Only Ignorance takes the per-skill snapshot. It is taken at acquisition, so
                    // it records the levels before any decay.
                    SnapshotSkills();
                }
                
                // Apply Component penalties
                if (shape == HaloShape.Component)
                {
                    // The Component penalty runs only on a fresh roll, never on a preset shape.
                    MentalBreakWorker_TryStart_Patch.ApplyComponentPenalty(pawn);
                }
            }

            // Synchronize rendering / visual graphical layer immediately
            pawn?.Drawer?.renderer?.SetAllGraphicsDirty();

            // Cinematic Entropy Burst Flecks & overload sound on fall acquisition
            if (pawn != null && pawn.Spawned && !pawn.Dead && pawn.Map != null)
            {
                // The effects need a living pawn on a map. A hediff added to an unspawned or dead
                // pawn skips them but still arms the letter countdown below.
                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.ExplosionFlash, 2.2f);
                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.EntropyPulse, 2.5f);

                // Omnidirectional circle of FireGlow motes
                int numSparks = 12;
                float ringRadius = 1.5f;
                for (int i = 0; i < numSparks; i++)
                {
                    // Twelve sparks sit 30 degrees apart on a 1.5-cell ring. For example, i = 3
                    // gives 90 degrees, where sin is 1 and cos is 0, so the offset is (1.5, 0, 0).
                    float angle = i * (360f / numSparks);
                    float angleRad = angle * Mathf.Deg2Rad;
                    Vector3 sparkOffset = new Vector3(Mathf.Sin(angleRad), 0f, Mathf.Cos(angleRad)) * ringRadius;
                    Vector3 sparkPos = pawn.DrawPos + sparkOffset;
                    float sparkScale = Rand.Range(1.0f, 1.5f);
                    FleckMaker.Static(sparkPos, pawn.Map, FleckDefOf.FireGlow, sparkScale);
                }

                // GetNamed with false returns null instead of erroring when the def is absent, and
                // the built-in entropy overload sound is used then.
                SoundDef explodeSound = DefDatabase<SoundDef>.GetNamed("VoidNode_Explode", false) ?? SoundDefOf.PsychicEntropyOverloaded;
                explodeSound.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map, false));
                Find.CameraDriver?.shaker?.DoShake(0.08f, 20);
            }

            // Delay letter by 2.0s (120 ticks) to sync with physical flash and sound bang
            letterDelayTicks = 120;
        }

        /// <summary>
        /// Replaces any earlier snapshot with each skill's current level, keyed by defName. It does
        /// nothing when the pawn has no skill tracker.
        /// </summary>
        public void SnapshotSkills()
        {
            if (pawn.skills != null)
            {
                skillSnapshot.Clear();
                foreach (var skill in pawn.skills.skills)
                {
                    skillSnapshot[skill.def.defName] = skill.Level;
                }
                Log.Message("[AscensionAndFall] Technical snapshot of " + pawn.LabelShort + " has been saved.");
            }
        }

        public override HediffStage CurStage
        {
            get
            {
                float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                // lastPerformanceFactor starts at -1, so the first read always builds the stage.
                // After that, only a change of the setting rebuilds it, and the health tracker is
                // notified so cached stat values pick up the new modifiers.
                if (cachedStage == null || lastPerformanceFactor != perf)
                {
                    cachedStage = CreateDynamicStage();
                    lastPerformanceFactor = perf;

                    // Notify caching engines to instantly re-calculate cached stat modifiers
                    pawn?.health?.Notify_HediffChanged(this);
                }
                return cachedStage;
            }
        }

        public override string TipStringExtra
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                string baseTip = base.TipStringExtra;
                if (!string.IsNullOrEmpty(baseTip))
                {
                    sb.AppendLine(baseTip);
                }

                sb.AppendLine();
                sb.AppendLine("AF_Tooltip_HaloEffects_Header".Translate());
                
                float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                // Each line shows the same scaled magnitudes the stage uses. For example,
                // performanceFactor 0.8 makes the Order line read 80 and 40, and the Ignorance
                // line read 0.80 and 80.
                switch (shape)
                {
                    case HaloShape.Order:
                        sb.AppendLine("AF_Tooltip_Order_Desc".Translate(
                            Mathf.RoundToInt(100f * perf).ToString(),
                            Mathf.RoundToInt(50f * perf).ToString()));
                        break;
                    case HaloShape.Component:
                        sb.AppendLine("AF_Tooltip_Component_Desc".Translate(
                            Mathf.RoundToInt(perf * 100f).ToString(),
                            Mathf.RoundToInt(perf * 50f).ToString()));
                        break;
                    case HaloShape.Ignorance:
                        sb.AppendLine("AF_Tooltip_Ignorance_Desc".Translate(
                            (1f * perf).ToString("F2"),
                            Mathf.RoundToInt(100f * perf).ToString()));
                        break;
                    default:
                        sb.AppendLine("AF_Tooltip_NoShape_Desc".Translate());
                        break;
                }
                
                int perfPercent = Mathf.RoundToInt(perf * 100f);
                sb.AppendLine();
                sb.AppendLine("AF_Tooltip_PerformanceFactor_Warning".Translate(perfPercent));

                // TrimEnd drops the trailing newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Builds a fresh stage on every call. Values multiplied by perf scale with the setting,
        /// while the unscaled ones, the -0.6 work speed and the -0.5 healing, stay fixed.
        /// </summary>
        private HediffStage CreateDynamicStage()
        {
            HediffStage stage = new HediffStage();
            stage.statOffsets = new List<StatModifier>();
            stage.statFactors = new List<StatModifier>();
            stage.capMods = new List<PawnCapacityModifier>();

            float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;

            // Mathf.Lerp clamps its t to 0..1. With performanceFactor 0.5 the pain factor is 0.5,
            // and any factor of 1 or more gives 0.
            stage.painFactor = Mathf.Lerp(1f, 0f, perf); // Normal pain at 0%, zero pain at 100%
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDamageFactor, value = 0.5f * perf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ShootingAccuracyPawn, value = 5f * perf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 1.5f * perf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.WorkSpeedGlobal, value = -0.6f }); // Constant 60% work penalty on Technical Fall
            
            // Universal resilience bonus (+30% Consciousness)
            stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.3f * perf });
            // Universal "Death Step" resilience bonus (+20% Moving capacity)
            stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Moving, offset = 0.2f * perf });

            // Shape-specific modifiers are appended after the shared ones; shape None adds nothing
            // further.
            if (shape == HaloShape.Order)
            {
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDamageFactor, value = 1.0f * perf });
                // Looked up by name with false, so a missing stat def skips the bonus instead of
                // throwing.
                StatDef meleePenetration = DefDatabase<StatDef>.GetNamed("MeleeArmorPenetration", false);
                if (meleePenetration != null)
                {
                    stage.statOffsets.Add(new StatModifier { stat = meleePenetration, value = 0.5f * perf });
                }
            }
            else if (shape == HaloShape.Component)
            {
                // Component on Fall: work speed bonus (up to +0.6)
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.WorkSpeedGlobal, value = 0.6f * perf });
                
                // Constant base regenerative recover rate penalty (-50%)
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.InjuryHealingFactor, value = -0.5f });
                
                // Combat cooldown bonus (up to 50% faster) and near-instant aiming
                stage.statFactors.Add(new StatModifier { stat = StatDefOf.MeleeCooldownFactor, value = Mathf.Lerp(1.0f, 0.5f, perf) });
                // Both cooldown factors lerp from 1 toward 0.5. For example, performanceFactor 0.4
                // gives 0.8, which means cooldowns run at 80% of normal.
                stage.statFactors.Add(new StatModifier { stat = StatDefOf.RangedCooldownFactor, value = Mathf.Lerp(1.0f, 0.5f, perf) });
                // At performanceFactor 1 the aiming delay factor reaches 0.
                stage.statFactors.Add(new StatModifier { stat = StatDefOf.AimingDelayFactor, value = Mathf.Lerp(1.0f, 0.0f, perf) });
            }
            else if (shape == HaloShape.Ignorance)
            {
                // Ignorance on Fall: psychic heat recovery and sensitivity (up to +1.0 each)
                StatDef psychicHeatRecovery = DefDatabase<StatDef>.GetNamed("PsychicHeatRecoveryRate", false);
                // Same guarded lookup as melee penetration, so without this stat only the psychic
                // sensitivity bonus is added.
                if (psychicHeatRecovery != null)
                {
                    stage.statOffsets.Add(new StatModifier { stat = psychicHeatRecovery, value = 1.0f * perf });
                }
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.PsychicSensitivity, value = 1.0f * perf }); // HALO upgrade: +1.0 Psy-sens
            }

            return stage;
        }

        public override void Tick()
        {
            base.Tick();

            // 1. Process delayed letter countdown
            if (letterDelayTicks > 0)
            {
                // The countdown runs whether or not the pawn is spawned, so the notice still
                // arrives for a pawn that is off the map.
                letterDelayTicks--;
                if (letterDelayTicks == 0)
                {
                    SendFallLetter();
                }
            }

            // The shape drawbacks below only run while the pawn is spawned.
            if (pawn.Spawned)
            {
                // 2. Ignorance Fallback (Snapshot decay at local midnight 00:00 hours)
                if (shape == HaloShape.Ignorance && pawn.IsHashIntervalTick(2500))
                {
                    // 2500 ticks is one in-game hour, so each pawn checks hourly at its own hash
                    // offset. Hour 0 therefore comes up once per local day, and lastDecayDay
                    // blocks a second decay within the same GenDate day.
                    int currentDay = GenDate.DaysPassed;
                    if (currentDay != lastDecayDay)
                    {
                        // Check if current local hour is 0 (local midnight)
                        Map map = pawn.MapHeld ?? pawn.Map;
                        // Uses the map's local time, or else the pawn's world tile. If neither
                        // exists the hour counts as 0, so the decay runs on the first hourly check
                        // of each day.
                        int currentHour = map != null ? GenLocalDate.HourOfDay(map) : (pawn.Tile >= 0 ? GenLocalDate.HourOfDay(pawn.Tile) : 0);
                        if (currentHour == 0)
                        {
                            lastDecayDay = currentDay;
                            DecayRandomSkill();
                        }
                    }
                }

                // 3. Order Fallback (Rage behaviors)
                if (shape == HaloShape.Order && pawn.IsHashIntervalTick(500))
                {
                    // 500-tick checks come 120 times in a 60000-tick day, so the expected rate is
                    // about 3.6 rages per day spent spawned.
                    if (Rand.Value < 0.03f) // 3% chance every 500 ticks
                    {
                        TriggerFallenRage();
                    }
                }
            }
        }

        private void SendFallLetter()
        {
            // Skips the notice when the pawn was destroyed during the countdown.
            if (pawn != null && !pawn.Destroyed)
            {
                string shapeStr = shape switch
                {
                    HaloShape.Order => "AF_Shape_Order".Translate(),
                    HaloShape.Component => "AF_Shape_Component".Translate(),
                    HaloShape.Ignorance => "AF_Shape_Ignorance".Translate(),
                    _ => "AF_Shape_Unknown".Translate()
                };
                string label = "AF_Fall_LetterLabel".Translate();
                string text = "AF_Fall_LetterText".Translate(pawn.LabelShort, shapeStr);

                // The setting swaps the ThreatBig letter for a message. When settings are missing,
                // the letter is sent.
                if (AscensionAndFallMod.settings != null && AscensionAndFallMod.settings.useMessageInsteadOfLetter)
                {
                    Messages.Message(text, pawn, MessageTypeDefOf.NegativeEvent, true);
                }
                else
                {
                    Find.LetterStack?.ReceiveLetter(label, text, LetterDefOf.ThreatBig, pawn);
                }
            }
        }

        /// <summary>
        /// Picks one skill at random among those above level 0 and not totally disabled, lowers it
        /// by one, and clears its partial progress. With no such skill, nothing changes and no
        /// message is shown.
        /// </summary>
        private void DecayRandomSkill()
        {
            if (pawn.skills == null) return;

            List<SkillRecord> playableSkills = new List<SkillRecord>();
            foreach (SkillRecord skill in pawn.skills.skills)
            {
                if (skill.Level > 0 && !skill.TotallyDisabled)
                {
                    playableSkills.Add(skill);
                }
            }

            if (playableSkills.Count > 0)
            {
                SkillRecord chosen = playableSkills.RandomElement();
                // The filter guarantees a level above 0, so Max only guards the floor; for
                // example, level 1 becomes 0.
                chosen.Level = System.Math.Max(0, chosen.Level - 1);
                chosen.xpSinceLastLevel = 0f; // Strip accumulated levelup progress on natural downgrade
                // Work priorities, skill disables and aptitudes are refreshed so the lower level
                // takes effect at once.
                pawn.workSettings?.Notify_UseWorkPrioritiesChanged();
                pawn.skills.Notify_SkillDisablesChanged();
                pawn.skills.DirtyAptitudes();

                Messages.Message("AF_Ignorance_SkillDecay".Translate(pawn.LabelShort, chosen.def.label), pawn, MessageTypeDefOf.NegativeEvent, false);
            }
        }

        /// <summary>
        /// Collects every living pawn other than this one within 8 cells that shares its faction or
        /// is an animal. It then deals 10 blunt damage to one of them at random, with this pawn as
        /// instigator; with no candidates, nothing happens.
        /// </summary>
        private void TriggerFallenRage()
        {
            // Find a target pawn in range
            Map map = pawn.Map;
            if (map == null) return;

            List<Pawn> targets = new List<Pawn>();
            IEnumerable<IntVec3> cells = GenRadial.RadialCellsAround(pawn.Position, 8f, true);
            foreach (IntVec3 cell in cells)
            {
                // Radial cells near a map edge can lie outside the map, so they are filtered out
                // before GetThingList.
                if (cell.InBounds(map))
                {
                    List<Thing> thingsInCell = cell.GetThingList(map);
                    for (int i = 0; i < thingsInCell.Count; i++)
                    {
                        if (thingsInCell[i] is Pawn p && p != pawn && !p.Dead)
                        {
                            // Attack our own faction or any animal
                            if (p.Faction == pawn.Faction || p.RaceProps.Animal)
                            {
                                targets.Add(p);
                            }
                        }
                    }
                }
            }

            if (targets.Count > 0)
            {
                Pawn victim = targets.RandomElement();
                // Irrational rage damage
                DamageInfo dinfo = new DamageInfo(DamageDefOf.Blunt, 10f, 0f, -1f, pawn);
                victim.TakeDamage(dinfo);

                Messages.Message("AF_Order_RageAttack".Translate(pawn.LabelShort, victim.LabelShort), pawn, MessageTypeDefOf.NegativeEvent, true);
                Log.Warning($"[AscensionAndFall] {pawn.Name} went into Order rage and attacked {victim.Name}!");
            }
        }
    }
}
