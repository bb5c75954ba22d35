/*
 * Performs the surgery that implants a halo fragment. Like the game's surgeries it begins with
 * CheckSurgeryFail, which Patch_Recipe_Surgery_CheckSurgeryFail replaces for mechanoid patients,
 * and stops there on a failure. It targets the brain, or the head if there
 * is no brain, and reads the fragment's legacy id from CompHaloFragment. For mechanoids it looks
 * that id up in WorldComponent_HaloLegacy and adds an AF_Ascension or AF_Fall condition rebuilt
 * from the stored snapshot. Every other pawn gets AF_ImplantedHalo carrying only the id. The
 * fragment is destroyed only after a condition has been added, and each early return leaves the
 * fragment in place.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class RecipeWorker_ImplantHaloFragment : Recipe_Surgery
    {
        /// <summary>
        /// Offers at most one part: the brain if the pawn has one, otherwise the first Head in the
        /// body definition, and nothing if neither exists.
        /// </summary>
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            BodyPartRecord brain = pawn.health.hediffSet.GetBrain();
            if (brain != null)
            {
                yield return brain;
                // Stops here so the head is never offered alongside the brain.
                yield break;
            }

            BodyPartRecord head = pawn.RaceProps.body.AllParts.Find(x => x.def == BodyPartDefOf.Head);
            if (head != null)
            {
                yield return head;
            }
        }

        public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
        {
            if (pawn == null) return;
            if (billDoer != null && CheckSurgeryFail(billDoer, pawn, ingredients, part, bill)) return;

            // The first ingredient whose def is AF_HaloFragment is the one used; every other
            // ingredient is ignored.
            Thing fragmentThing = null;
            foreach (var ingredient in ingredients)
            {
                if (ingredient.def.defName == "AF_HaloFragment")
                {
                    fragmentThing = ingredient;
                    break;
                }
            }

            if (fragmentThing == null) return;

            var comp = fragmentThing.TryGetComp<CompHaloFragment>();
            // A missing component is treated like an id of -1, and both are rejected below as a
            // damaged fragment.
            int legacyId = comp != null ? comp.legacyId : -1;

            if (legacyId == -1)
            {
                Messages.Message("AF_Recipe_Error_DamagedFragment".Translate(), pawn, MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Repeats the brain-then-head order of GetPartsToApplyOn in case the bill passes no
            // part.
            BodyPartRecord bodyPart = part;
            if (bodyPart == null)
            {
                bodyPart = pawn.health.hediffSet.GetBrain();
            }
            if (bodyPart == null)
            {
                bodyPart = pawn.RaceProps.body.AllParts.Find(x => x.def == BodyPartDefOf.Head);
            }

            if (bodyPart == null)
            {
                Messages.Message("AF_Recipe_Error_NoSurgeryPart".Translate(), pawn, MessageTypeDefOf.RejectInput, false);
                return;
            }

            if (pawn.RaceProps.IsMechanoid)
            {
                // If the world component or the snapshot for this id is missing, the method ends
                // with no message and the fragment is kept.
                WorldComponent_HaloLegacy worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();

                if (worldComp != null && worldComp.TryGetLegacyData(legacyId, out PawnSoulSnapshot snapshot))
                {
                    // The snapshot's fallen flag picks the condition: isFallen true gives AF_Fall,
                    // false gives AF_Ascension.
                    var mechHediffDef = snapshot.isFallen ? DefDatabase<HediffDef>.GetNamed("AF_Fall", false) : DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);

                    if (mechHediffDef != null)
                    {
                        Hediff hediff = HediffMaker.MakeHediff(mechHediffDef, pawn, bodyPart);

                        if (snapshot.isFallen)
                        {
                            Hediff_Fall fall = hediff as Hediff_Fall;
                            if (fall != null)
                            {
                                fall.shape = snapshot.haloShape;
                                fall.targetLegacyID = legacyId;
                            }
                        }
                        else
                        {
                            Hediff_Ascension asc = hediff as Hediff_Ascension;
                            if (asc != null)
                            {
                                asc.shape = snapshot.haloShape;
                                asc.targetLegacyID = legacyId;
                            }
                        }

                        // The condition is added before the fragment is destroyed, so a fragment
                        // is consumed only once something has been implanted.
                        pawn.health.AddHediff(hediff, bodyPart, null, null);
                        fragmentThing.Destroy();

                        string shapeText = snapshot.haloShape.ToString();
                        // Uses the translated AF_Shape_ label for the shape when a translation
                        // exists, otherwise the raw enum name.
                        string labelKey = "AF_Shape_" + snapshot.haloShape.ToString();
                        if (Translator.CanTranslate(labelKey))
                        {
                            shapeText = labelKey.Translate();
                        }

                        Messages.Message("AF_Recipe_Success_MechImplant_Done".Translate(pawn.LabelShort, bodyPart.Label, shapeText), pawn, MessageTypeDefOf.PositiveEvent, true);
                        // Marks the pawn's graphics dirty so the render tree picks up the new
                        // halo.
                        pawn.Drawer?.renderer?.SetAllGraphicsDirty();
                    }
                }
            }
            else
            {
                HediffDef implantDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", false);
                if (implantDef != null)
                {
                    Hediff_ImplantedHalo hediff = (Hediff_ImplantedHalo)HediffMaker.MakeHediff(implantDef, pawn, bodyPart);
                    // Non-mechanoids store only the id; their shape and ascended or fallen state
                    // are read from the world record whenever they are needed.
                    hediff.targetLegacyID = legacyId;

                    pawn.health.AddHediff(hediff, bodyPart, null, null);
                    fragmentThing.Destroy();

                    Messages.Message("AF_Recipe_Success_Implant".Translate(pawn.LabelShort, bodyPart.Label), pawn, MessageTypeDefOf.PositiveEvent, true);
                }
            }
        }
    }
}
