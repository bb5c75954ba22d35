/*
 * Halves each psyfocus loss for a pawn with the AF_ParadoxOfVoid condition by scaling the offset
 * before OffsetPsyfocusDirectly applies it.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace AscensionAndFall
{
    [HarmonyPatch(typeof(Pawn_PsychicEntropyTracker), "OffsetPsyfocusDirectly")]
    public static class Pawn_PsychicEntropyTracker_OffsetPsyfocusDirectly_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Pawn_PsychicEntropyTracker __instance, ref float offset)
        {
            if (offset < 0f && __instance.Pawn != null)
            {
                HediffDef paradoxDef = DefDatabase<HediffDef>.GetNamed("AF_ParadoxOfVoid", false);
                if (paradoxDef != null && __instance.Pawn.health?.hediffSet != null &&
                    __instance.Pawn.health.hediffSet.HasHediff(paradoxDef))
                {
                    // Only losses reach this line: an offset of -0.2 becomes -0.1, and gains pass
                    // through unchanged.
                    offset *= 0.5f;
                }
            }
        }
    }
}
