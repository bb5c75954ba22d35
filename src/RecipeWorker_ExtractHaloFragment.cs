/*
 * Runs the fragment-extraction surgery. After each bill iteration it finds the corpse, checks it
 * for an ascension or fall halo and rolls a Medicine-based chance. On success it backs up the soul
 * through BackupPawn and places a fragment linked to the new ID. Whether the roll passes or fails,
 * the halo hediffs are then removed from the dead pawn.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class RecipeWorker_ExtractHaloFragment : RecipeWorker
    {
        public override void Notify_IterationCompleted(Pawn billDoer, List<Thing> ingredients)
        {
            Corpse corpse = null;
            // Only the first corpse among the ingredients is used.
            foreach (var ing in ingredients)
            {
                if (ing is Corpse c)
                {
                    corpse = c;
                    break;
                }
            }

            if (corpse == null || corpse.InnerPawn == null)
            {
                Messages.Message("AF_Recipe_Error_NoCorpse".Translate(), MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            Pawn pawn = corpse.InnerPawn;
            HediffDef ascensionDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
            HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);

            bool isHaloed = (ascensionDef != null && pawn.health.hediffSet.HasHediff(ascensionDef))
                         || (fallDef != null && pawn.health.hediffSet.HasHediff(fallDef));

            if (!isHaloed)
            {
                Messages.Message("AF_Recipe_Error_NotHaloCorpse".Translate(pawn.LabelShort), billDoer, MessageTypeDefOf.RejectInput, historical: true);
                return;
            }

            // Success chance based on Medicine skill: 20% base + Medicine Level * 4%
            float medicineLevel = billDoer.skills?.GetSkill(SkillDefOf.Medicine)?.Level ?? 0f;
            // Medicine 10 gives 0.20 + 0.40 = 0.60. A doer with no skills counts as level 0,
            // giving 0.20, and level 20 reaches 1.0.
            float chance = 0.20f + (medicineLevel * 0.04f);

            if (Rand.Value < chance)
            {
                WorldComponent_HaloLegacy world = Find.World.GetComponent<WorldComponent_HaloLegacy>();
                if (world != null)
                {
                    // The snapshot is stored before the fragment def is looked up, so it stays in
                    // the registry even when no fragment is made.
                    int id = world.BackupPawn(pawn);
                    ThingDef fragmentDef = ThingDef.Named("AF_HaloFragment");
                    if (fragmentDef != null)
                    {
                        Thing fragment = ThingMaker.MakeThing(fragmentDef);
                        CompHaloFragment comp = fragment.TryGetComp<CompHaloFragment>();
                        if (comp != null)
                        {
                            comp.legacyId = id;
                        }
                        // The fragment is placed near the doctor's position on the doctor's map.
                        GenPlace.TryPlaceThing(fragment, billDoer.Position, billDoer.Map, ThingPlaceMode.Near);
                        Messages.Message("AF_Recipe_Success_Extract".Translate(billDoer.LabelShort, pawn.LabelShort), billDoer, MessageTypeDefOf.PositiveEvent, historical: true);
                    }
                }
            }
            else
            {
                Messages.Message("AF_Recipe_Fail_Extract".Translate(billDoer.LabelShort, pawn.LabelShort), billDoer, MessageTypeDefOf.NegativeEvent, historical: true);
            }


            // Stripping Hediff
            if (ascensionDef != null && pawn.health.hediffSet.HasHediff(ascensionDef))
            {
                // The halo is stripped after both success and failure, but not after the early
                // returns. A second run on the same corpse therefore ends at the not-haloed
                // message.
                Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(ascensionDef);
                if (h != null) pawn.health.RemoveHediff(h);
            }
            if (fallDef != null && pawn.health.hediffSet.HasHediff(fallDef))
            {
                Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(fallDef);
                if (h != null) pawn.health.RemoveHediff(h);
            }
        }
    }
}
