/*
 * Stores on a halo fragment the ID of the soul snapshot it is linked to, with -1 meaning unlinked,
 * and builds the fragment's inspect text from that snapshot.
 */
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class CompHaloFragment : ThingComp
    {
        public int legacyId = -1;

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref legacyId, "legacyId", -1);
        }

        public override string CompInspectStringExtra()
        {
            // Shows the owner's name and traits only while the ID is still in the active registry.
            // Unlinked fragments and consumed or invalidated IDs fall through to the lost-fragment
            // text.
            if (legacyId != -1)
            {
                WorldComponent_HaloLegacy world = Find.World.GetComponent<WorldComponent_HaloLegacy>();
                if (world != null && world.TryGetLegacyData(legacyId, out PawnSoulSnapshot data))
                {
                    string traitsStr = data.traits.Count > 0 ? string.Join(", ", data.traits) : "AF_None".Translate().ToString();
                    string nameStr = data.name?.ToStringFull ?? "AF_UnknownSoul".Translate().ToString();
                    return "AF_Inspect_SoulOwner".Translate(nameStr, traitsStr);
                }
            }
            return "AF_Inspect_LostFragment".Translate();
        }
    }

    public class CompProperties_HaloFragment : CompProperties
    {
        public CompProperties_HaloFragment()
        {
            compClass = typeof(CompHaloFragment);
        }
    }
}
