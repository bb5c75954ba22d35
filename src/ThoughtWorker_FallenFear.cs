/*
 * Situational thought that is active while any other spawned pawn on the same map, of any faction,
 * carries the AF_Fall hediff within 12 cells. Pawns whose ideoligion has the Abyss Followers
 * precept never get it.
 */
using UnityEngine;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class ThoughtWorker_FallenFear : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            if (ModLister.IdeologyInstalled && p.Ideo != null)
            {
                // Abyss Followers precept allows them to embrace the Fall, eliminating the fear
                if (p.Ideo.HasPrecept(PreceptDefOf_Custom.AF_AbyssFollowers))
                {
                    return ThoughtState.Inactive;
                }
            }

            // Pawns not on a map, such as those in caravans, never have this thought.
            if (p.Map == null) return ThoughtState.Inactive;

            var pawns = p.Map.mapPawns.AllPawnsSpawned;
            var fallenDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
            if (fallenDef == null) return ThoughtState.Inactive;

            for (int i = 0; i < pawns.Count; i++)
            {
                var target = pawns[i];
                // The thinker itself is skipped, so a fallen pawn does not fear itself.
                if (target != p && target.health?.hediffSet != null && target.health.hediffSet.HasHediff(fallenDef, mustBeVisible: false))
                {
                    // Check if the fallen is within 12 tiles
                    if ((p.Position - target.Position).LengthHorizontalSquared <= 12f * 12f)
                    {
                        // Squared distance is compared with 144: an x/z offset of (8, 8) gives 128
                        // and counts, while (8, 9) gives 145 and does not. The stage is 0 however
                        // many fallen pawns are near.
                        return ThoughtState.ActiveAtStage(0);
                    }
                }
            }

            return ThoughtState.Inactive;
        }
    }
}
