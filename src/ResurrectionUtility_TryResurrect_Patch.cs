/*
 * Before a pawn is resurrected, finds the soul snapshot recorded for it among the world
 * component's live and consumed legacies. It then passes that legacy id to the component's
 * world-wide invalidation, so an extracted core does not keep a second copy of a soul that comes
 * back.
 */
using HarmonyLib;
using Verse;
using RimWorld;

namespace AscensionAndFall
{
    [HarmonyPatch(typeof(ResurrectionUtility), "TryResurrect", new System.Type[] { typeof(Pawn), typeof(ResurrectionParams) })]
    public static class ResurrectionUtility_TryResurrect_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Pawn pawn)
        {
            if (pawn == null) return;

            WorldComponent_HaloLegacy legacyComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
            if (legacyComp != null)
            {
                int successfulLegacyID = -1;

                // Find if this pawn has an active extracted legacy soul record before death swap
                var allLegacies = new System.Collections.Generic.List<PawnSoulSnapshot>();
                // Live legacies are searched before consumed ones, and the first match wins.
                if (legacyComp.Legacies != null) allLegacies.AddRange(legacyComp.Legacies);
                if (legacyComp.ConsumedLegacies != null) allLegacies.AddRange(legacyComp.ConsumedLegacies);
                foreach (PawnSoulSnapshot snapshot in allLegacies)
                {
                    // A thingIDNumber match is exact. A snapshot stored with id -1 matches instead
                    // when both names exist and their full forms are equal.
                    if (snapshot.thingIDNumber == pawn.thingIDNumber)
                    {
                        successfulLegacyID = snapshot.legacyId;
                        break;
                    }
                    // Fallback name match if soul was backed up under live original pawn when thingIDNumber was -1
                    if (snapshot.thingIDNumber == -1 && snapshot.name != null && pawn.Name != null && snapshot.name.ToStringFull == pawn.Name.ToStringFull)
                    {
                        successfulLegacyID = snapshot.legacyId;
                        break;
                    }
                }

                // -1 means no snapshot matched, and the resurrection proceeds with the legacies
                // untouched.
                if (successfulLegacyID != -1)
                {
                    Log.Message($"[AscensionAndFall] Pawn {pawn.LabelShort} (ID: {pawn.thingIDNumber}) is being resurrected. Consuming and invalidating its extracted soul legacy ID {successfulLegacyID} across the world to prevent cloning.");
                    
                    // Invalidate this legacy ID across the entire world
                    legacyComp.InvalidateLegacyIdAcrossWorld(successfulLegacyID);
                }
            }
        }
    }
}
