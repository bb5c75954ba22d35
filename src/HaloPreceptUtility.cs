/*
 * Ideology thought workers that switch on when an ascended or fallen pawn is in the thinking
 * pawn's faction, detected by the AF_Ascension and AF_Fall hediffs. HaloPresenceUtility searches
 * every loaded map and counts only spawned pawns of that faction. Each worker picks which search
 * applies, and its bool result converts to an active or inactive ThoughtState.
 */
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public static class HaloPresenceUtility
    {
        /// <summary>
        /// Stops at the first spawned faction pawn carrying AF_Ascension. Hidden hediffs count
        /// because mustBeVisible is false, and pawns that are not spawned, such as those in
        /// caravans, are never seen.
        /// </summary>
        public static bool IsAscendedPresent(Faction faction)
        {
            if (faction == null) return false;

            foreach (var map in Find.Maps)
            {
                var pawns = map.mapPawns.SpawnedPawnsInFaction(faction);
                for (int i = 0; i < pawns.Count; i++)
                {
                    if (pawns[i].health?.hediffSet != null)
                    {
                        // The def is looked up again for each pawn checked; if it is missing, the
                        // search finds nothing and returns false.
                        var ascendDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
                        if (ascendDef != null && pawns[i].health.hediffSet.HasHediff(ascendDef, mustBeVisible: false))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same search as IsAscendedPresent, for the AF_Fall hediff.
        /// </summary>
        public static bool IsFallenPresent(Faction faction)
        {
            if (faction == null) return false;

            foreach (var map in Find.Maps)
            {
                var pawns = map.mapPawns.SpawnedPawnsInFaction(faction);
                for (int i = 0; i < pawns.Count; i++)
                {
                    if (pawns[i].health?.hediffSet != null)
                    {
                        var fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
                        if (fallDef != null && pawns[i].health.hediffSet.HasHediff(fallDef, mustBeVisible: false))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }

    public class ThoughtWorker_Precept_AscensionWorship_AscendedPresent : ThoughtWorker_Precept
    {
        protected override ThoughtState ShouldHaveThought(Pawn p)
        {
            // Without Ideology or a faction, the thought stays off and no map search runs.
            if (!ModLister.IdeologyInstalled || p.Faction == null) 
            {
                return ThoughtState.Inactive;
            }

            // A true result converts to a thought active at stage 0, and false converts to
            // inactive.
            return HaloPresenceUtility.IsAscendedPresent(p.Faction);
        }
    }

    public class ThoughtWorker_Precept_AscensionWorship_FallenPresent : ThoughtWorker_Precept
    {
        protected override ThoughtState ShouldHaveThought(Pawn p)
        {
            if (!ModLister.IdeologyInstalled || p.Faction == null) 
            {
                return ThoughtState.Inactive;
            }

            // The same test as ThoughtWorker_Precept_AbyssFollowers_FallenPresent; only the def
            // that names each worker differs.
            return HaloPresenceUtility.IsFallenPresent(p.Faction);
        }
    }

    public class ThoughtWorker_Precept_AbyssFollowers_FallenPresent : ThoughtWorker_Precept
    {
        protected override ThoughtState ShouldHaveThought(Pawn p)
        {
            if (!ModLister.IdeologyInstalled || p.Faction == null) 
            {
                return ThoughtState.Inactive;
            }

            return HaloPresenceUtility.IsFallenPresent(p.Faction);
        }
    }

    public class ThoughtWorker_Precept_TranscendenceRejection_HaloPresent : ThoughtWorker_Precept
    {
        protected override ThoughtState ShouldHaveThought(Pawn p)
        {
            if (!ModLister.IdeologyInstalled || p.Faction == null) 
            {
                return ThoughtState.Inactive;
            }

            // Either kind of presence triggers the thought; the fallen search runs only when no
            // ascended pawn is found, because || short-circuits.
            return HaloPresenceUtility.IsAscendedPresent(p.Faction) || HaloPresenceUtility.IsFallenPresent(p.Faction);
        }
    }
}
