/*
 * Defines the Ascension hediff. It turns the performance-factor setting into a stat stage,
 * announces its gain with effects and a delayed notice, and runs shape-specific auras. PostAdd
 * picks a shape if none was set, plays a visual and sound burst, and arms a 120-tick countdown
 * that Tick decrements until SendAscensionLetter fires once. CurStage builds its stage from the
 * mod settings and rebuilds it whenever the performance factor changes. On a 180-tick pulse while
 * spawned, the Circle and Communication shapes sweep same-faction pawns within ten cells to
 * refresh buff hediffs, and Circle also tends bleeding wounds.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;
using System.Text;

namespace AscensionAndFall
{
    /// <summary>
    /// Shape-driven halo hediff; the shape, legacy target ID and pending notice countdown are saved
    /// with the game.
    /// </summary>
    public class Hediff_Ascension : HediffWithComps
    {
        /// <summary>
        /// Holds the stage built by CreateDynamicStage; the null starting value forces a build on
        /// the first read.
        /// </summary>
        private HediffStage cachedStage = null;
        private float lastPerformanceFactor = -1f;

        /// <summary>
        /// Buff defs are resolved by name once and shared by all instances. A missing def leaves
        /// null and is looked up again on the next access.
        /// </summary>
        private static HediffDef cachedCircleBuffDef;
        private static HediffDef cachedCommBuffDef;

        private static HediffDef CircleBuffDef
        {
            get
            {
                if (cachedCircleBuffDef == null)
                    cachedCircleBuffDef = DefDatabase<HediffDef>.GetNamed("AF_CircleAuraBuff", false);
                return cachedCircleBuffDef;
            }
        }

        private static HediffDef CommBuffDef
        {
            get
            {
                if (cachedCommBuffDef == null)
                    cachedCommBuffDef = DefDatabase<HediffDef>.GetNamed("AF_CommunicationAuraBuff", false);
                return cachedCommBuffDef;
            }
        }

        /// <summary>
        /// Appends the translated shape in parentheses for the three Ascension shapes; any other
        /// shape shows the plain label.
        /// </summary>
        public override string Label
        {
            get
            {
                string shapeLabel = null;
                switch (shape)
                {
                    case HaloShape.Circle: shapeLabel = "AF_Shape_Circle".Translate(); break;
                    case HaloShape.Branch: shapeLabel = "AF_Shape_Branch".Translate(); break;
                    case HaloShape.Communication: shapeLabel = "AF_Shape_Communication".Translate(); break;
                }
                return shapeLabel != null ? base.Label + " (" + shapeLabel + ")" : base.Label;
            }
        }

        public HaloShape shape = HaloShape.None;
        public int targetLegacyID = -1;
        /// <summary>
        /// -1 means no notice is pending. PostAdd sets 120 and Tick counts down to 0, which fires
        /// the notice once.
        /// </summary>
        public int letterDelayTicks = -1;

        /// <summary>
        /// Saving letterDelayTicks lets a pending notice survive a save and reload made inside the
        /// 120-tick window.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref shape, "shape", HaloShape.None);
            Scribe_Values.Look(ref targetLegacyID, "targetLegacyID", -1);
            Scribe_Values.Look(ref letterDelayTicks, "letterDelayTicks", -1);
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            base.PostAdd(dinfo);
            // A shape set before AddHediff is kept; only an unset shape is drawn from enum values
            // 1 to 3.
            if (shape == HaloShape.None)
            {
                shape = (HaloShape)Rand.RangeInclusive(1, 3);
            }

            // Force immediate skin visual refresh on gain
            pawn?.Drawer?.renderer?.SetAllGraphicsDirty();

            // Instant visual & audio impact at gain
            if (pawn != null && pawn.Spawned && !pawn.Dead && pawn.Map != null)
            {
                Find.CameraDriver?.shaker?.DoShake(0.05f, 15);
                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.LightningGlow, 2.0f);
                FleckMaker.Static(pawn.Position, pawn.Map, FleckDefOf.PsycastAreaEffect, 2.2f);
                
                // Places twelve sparkles 30 degrees apart on a ring of radius 1.2 around the draw
                // position. Using sin for x and cos for z puts the first sparkle directly along
                // +z.
                int count = 12;
                float ring = 1.2f;
                for (int i = 0; i < count; i++)
                {
                    float angle = i * (360f / count);
                    float rad = angle * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * ring;
                    Vector3 sparkleWorldPos = pawn.DrawPos + offset;
                    float sparkleScale = Rand.Range(1.0f, 1.4f);
                    FleckMaker.Static(sparkleWorldPos, pawn.Map, FleckDefOf.HealingCross, sparkleScale);
                }
                
                SoundDefOf.PsycastPsychicEffect.PlayOneShot(new TargetInfo(pawn.Position, pawn.Map, false));
            }

            // Delay initial notification by 2 seconds (120 ticks)
            letterDelayTicks = 120;
        }

        /// <summary>
        /// Rebuilds the stage whenever the performance factor differs from the one it was built
        /// with, and notifies the health tracker of the change. A missing settings object counts as
        /// a factor of 1.
        /// </summary>
        public override HediffStage CurStage
        {
            get
            {
                float pf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                if (cachedStage == null || lastPerformanceFactor != pf)
                {
                    cachedStage = CreateDynamicStage();
                    lastPerformanceFactor = pf;
                    pawn?.health?.Notify_HediffChanged(this);
                }
                return cachedStage;
            }
        }

        /// <summary>
        /// Tooltip numbers use the same factor as the stage. At 0.5, the Circle line shows 10, 50
        /// and 20, and the Branch line shows 0.50 and 15.
        /// </summary>
        public override string TipStringExtra
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                string baseExtra = base.TipStringExtra;
                if (!string.IsNullOrEmpty(baseExtra))
                {
                    sb.AppendLine(baseExtra);
                }

                sb.AppendLine();
                sb.AppendLine("AF_Tooltip_HaloEffects_Header".Translate());

                float pf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;

                switch (shape)
                {
                    case HaloShape.Circle:
                        sb.AppendLine("AF_Tooltip_Circle_Desc".Translate(Mathf.RoundToInt(20 * pf).ToString(), Mathf.RoundToInt(100 * pf).ToString(), Mathf.RoundToInt(40 * pf).ToString()));
                        break;
                    case HaloShape.Branch:
                        sb.AppendLine("AF_Tooltip_Branch_Desc".Translate((1.00f * pf).ToString("F2"), Mathf.RoundToInt(30 * pf).ToString()));
                        break;
                    case HaloShape.Communication:
                        sb.AppendLine("AF_Tooltip_Communication_Desc".Translate());
                        break;
                    default:
                        sb.AppendLine("AF_Tooltip_NoShape_Desc".Translate());
                        break;
                }

                int percentage = Mathf.RoundToInt(pf * 100f);
                sb.AppendLine();
                sb.AppendLine("AF_Tooltip_PerformanceFactor_Warning".Translate(percentage));

                // TrimEnd drops the trailing newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Every shape gets the base offsets. Circle adds a second Consciousness entry, for 0.40 ×
        /// factor in total, plus tend speed. Branch adds a second MoveSpeed entry, for 2.00 ×
        /// factor in total, plus dodge chance. Communication and an unset shape get only the base.
        /// </summary>
        private HediffStage CreateDynamicStage()
        {
            HediffStage stage = new HediffStage
            {
                statOffsets = new List<StatModifier>(),
                capMods = new List<PawnCapacityModifier>()
            };

            float pf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;

            // Mathf.Lerp clamps the factor to 0..1. A factor of 1 leaves 10% of pain, 0.5 leaves
            // 55%, and 0 leaves full pain.
            stage.painFactor = Mathf.Lerp(1.0f, 0.1f, pf);

            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Sharp, value = 0.30f * pf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Blunt, value = 0.30f * pf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.ArmorRating_Heat, value = 0.30f * pf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 1.00f * pf });
            stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MentalBreakThreshold, value = -0.15f * pf });

            stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.20f * pf });
            stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = 0.20f * pf });

            if (shape == HaloShape.Circle)
            {
                stage.capMods.Add(new PawnCapacityModifier { capacity = PawnCapacityDefOf.Consciousness, offset = 0.20f * pf });
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MedicalTendSpeed, value = 1.00f * pf });
            }
            else if (shape == HaloShape.Branch)
            {
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MoveSpeed, value = 1.00f * pf });
                stage.statOffsets.Add(new StatModifier { stat = StatDefOf.MeleeDodgeChance, value = 30f * pf });
            }

            return stage;
        }

        /// <summary>
        /// The countdown does not require the pawn to be spawned; only the aura pulse below does.
        /// </summary>
        public override void Tick()
        {
            base.Tick();

            // Process delayed selection notification
            if (letterDelayTicks > 0)
            {
                letterDelayTicks--;
                if (letterDelayTicks == 0)
                {
                    SendAscensionLetter();
                }
            }

            // IsHashIntervalTick offsets the 180-tick pulse by pawn, so auras of different pawns
            // don't all fire on the same tick.
            if (pawn.Spawned && pawn.IsHashIntervalTick(180))
            {
                if (shape == HaloShape.Circle)
                {
                    ApplyCircleAura();
                }
                else if (shape == HaloShape.Communication)
                {
                    ApplyCommunicationAura();
                }
            }
        }

        /// <summary>
        /// Nothing is sent if the pawn was destroyed before the delay ran out. The settings toggle
        /// chooses a message instead of a letter.
        /// </summary>
        private void SendAscensionLetter()
        {
            if (pawn != null && !pawn.Destroyed)
            {
                string shapeLabel;
                switch (shape)
                {
                    case HaloShape.Circle: shapeLabel = "AF_Shape_Circle".Translate(); break;
                    case HaloShape.Branch: shapeLabel = "AF_Shape_Branch".Translate(); break;
                    case HaloShape.Communication: shapeLabel = "AF_Shape_Communication".Translate(); break;
                    default: shapeLabel = "AF_Shape_Unknown".Translate(); break;
                }

                string title = "AF_Ascension_LetterLabel".Translate();
                string text = "AF_Ascension_LetterText".Translate(pawn.LabelShort, shapeLabel);

                if (AscensionAndFallMod.settings != null && AscensionAndFallMod.settings.useMessageInsteadOfLetter)
                {
                    Messages.Message(text, pawn, MessageTypeDefOf.PositiveEvent, true);
                }
                else
                {
                    Find.LetterStack?.ReceiveLetter(
                        title,
                        text,
                        LetterDefOf.PositiveEvent,
                        pawn
                    );
                }
            }
        }

        /// <summary>
        /// The aura holder itself is included, at distance 0. A radiusSqr of 100 reaches ten cells:
        /// a pawn 6 across and 8 down has squared distance 100 and is inside.
        /// </summary>
        private void ApplyCircleAura()
        {
            Map map = pawn.Map;
            if (map == null || pawn.Faction == null) return;

            List<Pawn> sameFactionPawns = map.mapPawns.SpawnedPawnsInFaction(pawn.Faction);
            float radiusSqr = 100f;
            HediffDef buffDef = CircleBuffDef;

            for (int i = 0; i < sameFactionPawns.Count; i++)
            {
                Pawn p = sameFactionPawns[i];
                if (p != null && !p.Dead)
                {
                    float distSq = pawn.Position.DistanceToSquared(p.Position);
                    if (distSq <= radiusSqr)
                    {
                        if (p.health?.hediffSet != null)
                        {
                            foreach (Hediff hediff in p.health.hediffSet.hediffs)
                            {
                                Hediff_Injury injury = hediff as Hediff_Injury;
                                if (injury != null && injury.Bleeding)
                                {
                                    float pf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                                    // Each bleeding injury in range is tended on every pulse with
                                    // quality 0.4 × factor, so a factor of 0.5 gives 0.2.
                                    injury.Tended(0.4f * pf, 0.4f * pf);
                                }
                            }
                        }

                        if (buffDef != null && p.health != null)
                        {
                            // Adding the buff when absent and resetting Severity to 1 when present
                            // keeps one buff per pawn, at full severity, while it stays in range.
                            if (!p.health.hediffSet.HasHediff(buffDef))
                            {
                                p.health.AddHediff(buffDef);
                            }
                            else
                            {
                                Hediff existingBuff = p.health.hediffSet.GetFirstHediffOfDef(buffDef);
                                if (existingBuff != null)
                                {
                                    existingBuff.Severity = 1.0f;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same sweep as the Circle aura but without tending; only the communication buff
        /// is added or refreshed.
        /// </summary>
        private void ApplyCommunicationAura()
        {
            Map map = pawn.Map;
            if (map == null || pawn.Faction == null) return;

            List<Pawn> sameFactionPawns = map.mapPawns.SpawnedPawnsInFaction(pawn.Faction);
            float radiusSqr = 100f;
            HediffDef buffDef = CommBuffDef;

            for (int i = 0; i < sameFactionPawns.Count; i++)
            {
                Pawn p = sameFactionPawns[i];
                if (p != null && !p.Dead)
                {
                    float distSq = pawn.Position.DistanceToSquared(p.Position);
                    if (distSq <= radiusSqr)
                    {
                        if (buffDef != null && p.health != null)
                        {
                            if (!p.health.hediffSet.HasHediff(buffDef))
                            {
                                p.health.AddHediff(buffDef);
                            }
                            else
                            {
                                Hediff existingBuff = p.health.hediffSet.GetFirstHediffOfDef(buffDef);
                                if (existingBuff != null)
                                {
                                    existingBuff.Severity = 1.0f;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
