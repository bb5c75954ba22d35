/*
 * Static references to the add-on's precept defs, filled by RimWorld's DefOf loader, which matches
 * each field name to a defName.
 */
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    [DefOf]
    public static class PreceptDefOf_Custom
    {
        public static PreceptDef AF_AscensionWorship;
        public static PreceptDef AF_AbyssFollowers;
        public static PreceptDef AF_TranscendenceRejection;

        static PreceptDefOf_Custom()
        {
            // Flags any use of these fields before the DefOf loader has filled them.
            DefOfHelper.EnsureInitializedInCtor(typeof(PreceptDefOf_Custom));
        }
    }
}
