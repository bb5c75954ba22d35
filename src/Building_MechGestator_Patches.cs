/*
 * Carries a soul legacy from a subcore into a mech formed by a gestator, in three hooks that run
 * in order. When forming starts, the first linked subcore held by the gestator stamps its legacy
 * id onto the mech as a pending hediff. Just before forming completes, a prefix reads that hediff,
 * removes it, and stores the id and the mech in static fields. Afterwards, the postfix resolves
 * the id through the world legacy component and gives the mech the matching Fall or Ascension halo
 * with the stored shape, then clears the statics.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    [HarmonyPatch(typeof(Building_MechGestator))]
    public static class Building_MechGestator_Patches
    {
        /// <summary>
        /// Static hand-off from the completion prefix to its postfix. The prefix resets both fields
        /// first, so values from an earlier gestation are never reused.
        /// </summary>
        private static int pendingMechLegacyId = -1;
        private static Pawn lastGestatedMech = null;

        [HarmonyPatch("Notify_StartForming")]
        [HarmonyPostfix]
        public static void Postfix_StartForming(Building_MechGestator __instance)
        {
            Pawn mech = __instance.GestatingMech;
            if (mech == null) return;

            // Find any linked subcore inside the gestator
            ThingOwner innerContainer = __instance.GetDirectlyHeldThings();
            if (innerContainer != null)
            {
                // Only the first subcore with a legacyId other than -1 is used, and the break
                // applies even when the pending def is missing.
                foreach (Thing t in innerContainer)
                {
                    if (t.def.defName == "SubcoreRegular" || t.def.defName == "SubcoreHigh")
                    {
                        CompHaloFragment comp = t.TryGetComp<CompHaloFragment>();
                        if (comp != null && comp.legacyId != -1)
                        {
                            HediffDef pendingDef = DefDatabase<HediffDef>.GetNamed("AF_MechGestationHaloPending", false);
                            if (pendingDef != null)
                            {
                                // The pending hediff saves its id, so the link survives a reload
                                // during gestation.
                                Hediff_MechGestationHaloPending pendingHediff = (Hediff_MechGestationHaloPending)HediffMaker.MakeHediff(pendingDef, mech);
                                pendingHediff.targetLegacyID = comp.legacyId;
                                mech.health.AddHediff(pendingHediff);
                                Log.Message($"[AscensionAndFall] Transferred legacy ID {comp.legacyId} to gestating mech '{mech.LabelShort}' as pending hediff.");
                            }
                            break;
                        }
                    }
                }
            }
        }

        [HarmonyPatch("Notify_FormingCompleted")]
        [HarmonyPrefix]
        public static void Prefix_FormingCompleted(Building_MechGestator __instance)
        {
            // Cleared first, so a completion without a pending hediff leaves the postfix nothing
            // to do.
            pendingMechLegacyId = -1;
            lastGestatedMech = null;

            Pawn mech = __instance.GestatingMech;
            if (mech != null)
            {
                HediffDef pendingDef = DefDatabase<HediffDef>.GetNamed("AF_MechGestationHaloPending", false);
                if (pendingDef != null)
                {
                    Hediff_MechGestationHaloPending pendingHediff = mech.health.hediffSet.GetFirstHediffOfDef(pendingDef) as Hediff_MechGestationHaloPending;
                    if (pendingHediff != null)
                    {
                        // The marker is removed, so the finished mech carries only the halo added
                        // by the postfix.
                        pendingMechLegacyId = pendingHediff.targetLegacyID;
                        lastGestatedMech = mech;
                        
                        // Remove pending hediff
                        mech.health.RemoveHediff(pendingHediff);
                    }
                }
            }
        }

        [HarmonyPatch("Notify_FormingCompleted")]
        [HarmonyPostfix]
        public static void Postfix_FormingCompleted(Building_MechGestator __instance)
        {
            if (pendingMechLegacyId != -1 && lastGestatedMech != null)
            {
                WorldComponent_HaloLegacy legacyComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                if (legacyComp != null && legacyComp.TryGetLegacyData(pendingMechLegacyId, out PawnSoulSnapshot data))
                {
                    // isFallen picks between the two halo defs. If the lookup fails, no halo is
                    // added, but the statics are still cleared below.
                    HediffDef targetDef = DefDatabase<HediffDef>.GetNamed(data.isFallen ? "AF_Fall" : "AF_Ascension", false);
                    if (targetDef != null)
                    {
                        Hediff newHalo = HediffMaker.MakeHediff(targetDef, lastGestatedMech);
                        if (data.isFallen)
                        {
                            Hediff_Fall fallHalo = newHalo as Hediff_Fall;
                            if (fallHalo != null)
                            {
                                // Shape and id are set before AddHediff, so Hediff_Fall.PostAdd
                                // keeps the stored shape instead of rolling one and skips the
                                // snapshot and the Component penalty. If the stored shape is None,
                                // PostAdd rolls as usual.
                                fallHalo.shape = data.haloShape;
                                fallHalo.targetLegacyID = pendingMechLegacyId;
                            }
                        }
                        else
                        {
                            Hediff_Ascension ascHalo = newHalo as Hediff_Ascension;
                            if (ascHalo != null)
                            {
                                ascHalo.shape = data.haloShape;
                                ascHalo.targetLegacyID = pendingMechLegacyId;
                            }
                        }

                        BodyPartRecord brain = lastGestatedMech.health.hediffSet.GetBrain();
                        // Attached to the brain part when one exists; a null part adds the hediff
                        // to the whole body.
                        lastGestatedMech.health.AddHediff(newHalo, brain);

                        // Pop a nice message
                        string shapeStr = data.haloShape.ToString();
                        // The key is built from the enum name, so Order gives AF_Shape_Order, the
                        // same key Hediff_Fall translates. Without a translation, the raw enum
                        // name is shown.
                        if (("AF_Shape_" + data.haloShape.ToString()).CanTranslate())
                        {
                            shapeStr = ("AF_Shape_" + data.haloShape.ToString()).Translate();
                        }
                        string pawnName = data.name?.ToStringShort ?? "AF_UnknownSoul".Translate().ToString();
                        Messages.Message("AF_Gestation_MechHaloInherited".Translate(lastGestatedMech.LabelShort, pawnName, shapeStr), lastGestatedMech, MessageTypeDefOf.PositiveEvent, true);
                        
                        // Synchronize rendering
                        lastGestatedMech.Drawer?.renderer?.SetAllGraphicsDirty();
                    }
                }
                
                // Clear static state
                pendingMechLegacyId = -1;
                lastGestatedMech = null;
            }
        }
    }
}
