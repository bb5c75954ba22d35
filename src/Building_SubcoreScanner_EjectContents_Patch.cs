/*
 * Links a soul backup to the subcore a scanner produces. Before the scanner ejects its occupant,
 * the prefix backs up a pawn carrying either halo hediff and keeps the returned legacy id in a
 * static field. After ejection, the postfix looks within 2 cells of the scanner for an unlinked
 * subcore, writes the id into its fragment component and announces the link. The static id is
 * reset at both ends, so each prefix pairs only with the postfix of the same eject call.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using System.Collections.Generic;

namespace AscensionAndFall
{
    [HarmonyPatch(typeof(Building_SubcoreScanner), "EjectContents")]
    public static class Building_SubcoreScanner_EjectContents_Patch
    {
        /// <summary>
        /// -1 means nothing to link. Only the prefix sets it, and the postfix clears it whether or
        /// not a subcore was found.
        /// </summary>
        private static int lastScannedLegacyId = -1;

        [HarmonyPrefix]
        public static void Prefix(Building_SubcoreScanner __instance)
        {
            lastScannedLegacyId = -1;
            Pawn occupant = __instance.Occupant;
            if (occupant != null)
            {
                // The halo defs are fetched by name without error, so a missing def simply counts
                // as absent.
                HediffDef ascDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
                HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);

                bool hasHalo = (ascDef != null && occupant.health.hediffSet.HasHediff(ascDef, false)) ||
                               (fallDef != null && occupant.health.hediffSet.HasHediff(fallDef, false));

                if (hasHalo)
                {
                    WorldComponent_HaloLegacy legacyComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (legacyComp != null)
                    {
                        lastScannedLegacyId = legacyComp.BackupPawn(occupant);
                    }
                }
            }
        }

        [HarmonyPostfix]
        public static void Postfix(Building_SubcoreScanner __instance)
        {
            if (lastScannedLegacyId != -1)
            {
                Map map = __instance.Map;
                if (map != null)
                {
                    // Scan for the extracted subcore in range R: 2.0f
                    IEnumerable<IntVec3> cells = GenRadial.RadialCellsAround(__instance.Position, 2.0f, true);
                    foreach (IntVec3 cell in cells)
                    {
                        if (cell.InBounds(map))
                        {
                            List<Thing> things = cell.GetThingList(map);
                            foreach (Thing t in things)
                            {
                                // Only the two subcore defs qualify. Cells are walked outward from
                                // the scanner's position, so the first unlinked subcore met gets
                                // the id, and already linked ones are skipped.
                                if (t.def.defName == "SubcoreRegular" || t.def.defName == "SubcoreHigh")
                                {
                                    CompHaloFragment comp = t.TryGetComp<CompHaloFragment>();
                                    if (comp != null && comp.legacyId == -1)
                                    {
                                        // Found matching unlinked subcore! Link it.
                                        comp.legacyId = lastScannedLegacyId;
                                        
                                        WorldComponent_HaloLegacy legacyComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                                        // The message appears only when the component can resolve
                                        // the id; the link is written either way.
                                        if (legacyComp != null && legacyComp.TryGetLegacyData(lastScannedLegacyId, out PawnSoulSnapshot data))
                                        {
                                            string pawnName = data.name?.ToStringShort ?? "AF_UnknownSoul".Translate().ToString();
                                            Messages.Message("AF_Subcore_SoulEncoded".Translate(pawnName, t.Label), t, MessageTypeDefOf.PositiveEvent, true);
                                        }
                                        
                                        lastScannedLegacyId = -1;
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached when no unlinked subcore was nearby or the scanner had no map, in which
                // case the backup id is dropped.
                lastScannedLegacyId = -1;
            }
        }
    }
}
