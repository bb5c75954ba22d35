/*
 * Holds two Harmony postfixes. One is attached to the play-settings control row. The other runs
 * after a pawn is generated and, when the pawn is humanlike and Biotech is active, gives it
 * AF_AptitudeGene with a 2% chance.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace AscensionAndFall
{

    [HarmonyPatch(typeof(PlaySettings), "DoPlaySettingsGlobalControls")]
    public static class PlaySettingsPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
        }
    }



    [HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new System.Type[] { typeof(PawnGenerationRequest) })]
    public static class PawnGenerator_GeneratePawn_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Pawn __result)
        {
            if (__result == null || !__result.RaceProps.Humanlike) return;
            if (ModsConfig.BiotechActive && __result.genes != null)
            {
                GeneDef aptitudeGene = DefDatabase<GeneDef>.GetNamed("AF_AptitudeGene", false);
                // Returns early if the gene def is missing or the pawn already carries the gene,
                // so the gene is never added twice.
                if (aptitudeGene == null || __result.genes.GetGene(aptitudeGene) != null) return;
                // Passes for about 1 pawn in 50.
                if (Rand.Value < 0.02f) // 2%
                {
                    // The false argument adds it as an endogene rather than a xenogene.
                    __result.genes.AddGene(aptitudeGene, false);
                    Log.Message($"[AscensionAndFall] Added AF_AptitudeGene to newly generated pawn '{__result.LabelShort}' by natural chance (2%).");
                }
            }
        }
    }
}
