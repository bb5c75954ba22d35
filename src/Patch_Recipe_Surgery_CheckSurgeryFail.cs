/*
 * Replaces RimWorld's surgery failure roll with a skill-based chance for the halo-fragment implant
 * on a mechanoid patient, and lets every other surgery run the original check. A surgeon who is
 * not a mechanitor needs Crafting 8, or the operation is rejected and counted as failed. Otherwise
 * Medicine and Crafting set the chance, a mechanitor gets 0.1 of the deduction back, and a failed
 * roll damages the operated part.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace AscensionAndFall
{
    /// <summary>
    /// Implements the mechanitor success-rate formula:
    /// SuccessRate = (MedicineLevel / 20) * 0.5 + (CraftingLevel / 20) * 0.5
    /// - 0.2 deduction, reduced to 0.1 if the surgeon IS a mechanitor.
    /// </summary>
    [HarmonyPatch(typeof(Recipe_Surgery), "CheckSurgeryFail")]
    public static class Patch_Recipe_Surgery_CheckSurgeryFail
    {
        [HarmonyPrefix]
        public static bool Prefix(Recipe_Surgery __instance, Pawn surgeon, Pawn patient, List<Thing> ingredients, BodyPartRecord part, Bill bill, ref bool __result)
        {
            // A missing bill, recipe, surgeon or patient falls through to the original check.
            if (bill == null || bill.recipe == null || surgeon == null || patient == null) return true;

            if (bill.recipe.defName == "AF_ImplantHaloFragment" && patient.RaceProps.IsMechanoid)
            {
                bool isMechanitor = surgeon.mechanitor != null;
                int craftingLevel = surgeon.skills?.GetSkill(SkillDefOf.Crafting)?.Level ?? 0;

                // Check Crafting requirement
                if (!isMechanitor && craftingLevel < 8)
                {
                    Messages.Message("AF_Recipe_Error_SkillRequirement".Translate(surgeon.LabelShort), patient, MessageTypeDefOf.RejectInput, false);
                    // Setting __result to true and returning false skips the original method and
                    // reports the surgery as failed.
                    __result = true;
                    return false;
                }

                // Custom success formula
                float medicineNorm = (surgeon.skills?.GetSkill(SkillDefOf.Medicine)?.Level / 20f) ?? 0f;
                float craftingNorm = craftingLevel / 20f;

                // SuccessRate = (MedicineLevel/20)*0.5 + (CraftingLevel/20)*0.5
                float successChance = (medicineNorm * 0.5f) + (craftingNorm * 0.5f);

                // Deduct 20% from the success chance, partly restored for a mechanitor
                // Example: Medicine 10 and Crafting 12 give 0.25 + 0.30 = 0.55, then 0.35 after
                // the deduction, or 0.45 for a mechanitor.
                successChance -= 0.2f;
                if (isMechanitor)
                {
                    successChance += 0.1f; // Small bonus for mechanitor
                }

                // The roll below fails when Rand.Value exceeds this chance, so the clamp keeps
                // both outcomes at least 5% likely.
                successChance = Mathf.Clamp(successChance, 0.05f, 0.95f);

                if (Rand.Value > successChance)
                {
                    // Failure Outcome: Deals damage to the patient and consumes base components
                    if (part != null)
                    {
                        // A failure deals 5 Bomb damage with no armor penetration to the operated
                        // part; with no part, only the message is shown.
                        patient.TakeDamage(new DamageInfo(DamageDefOf.Bomb, 5f, 0f, -1f, surgeon, part));
                    }

                    Messages.Message("AF_Recipe_Fail_MechImplant".Translate(surgeon.LabelShort, patient.LabelShort), patient, MessageTypeDefOf.NegativeEvent, true);
                    __result = true; // Surgery failed
                    return false;
                }

                __result = false; // Success
                return false;
            }

            return true; // Execute original method for non-AF recipes
        }
    }
}
