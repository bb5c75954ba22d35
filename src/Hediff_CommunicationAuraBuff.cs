/*
 * Gives a pawn an aura buff whose stage lowers aiming delay and ranged cooldown by offsets scaled
 * with the mod's performanceFactor.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using RimWorld;

namespace AscensionAndFall
{
    public class Hediff_CommunicationAuraBuff : HediffWithComps
    {
        private HediffStage cachedStage;

        public override HediffStage CurStage
        {
            get
            {
                // Built on the first read and then kept, so the factor in effect at that moment
                // holds for this instance. The field is not saved, so a reload rebuilds it; at
                // factor 1 the offsets are -0.5 and -0.3.
                if (cachedStage == null)
                {
                    cachedStage = new HediffStage();
                    cachedStage.statOffsets = new List<StatModifier>();
                    float perf = AscensionAndFallMod.settings != null ? AscensionAndFallMod.settings.performanceFactor : 1f;
                    cachedStage.statOffsets.Add(new StatModifier
                    {
                        stat = StatDefOf.AimingDelayFactor,
                        value = -0.5f * perf
                    });
                    cachedStage.statOffsets.Add(new StatModifier
                    {
                        stat = StatDefOf.RangedCooldownFactor,
                        value = -0.3f * perf
                    });
                }
                return cachedStage;
            }
        }
    }
}
