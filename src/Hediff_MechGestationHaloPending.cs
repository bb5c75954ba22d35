/*
 * Carries a saved legacy id on a gestating mech from the start of forming until completion.
 */
using Verse;
using RimWorld;

namespace AscensionAndFall
{
    public class Hediff_MechGestationHaloPending : Hediff
    {
        public int targetLegacyID = -1;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref targetLegacyID, "targetLegacyID", -1);
        }
    }
}
