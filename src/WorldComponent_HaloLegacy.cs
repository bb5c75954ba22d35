/*
 * Keeps a saved, world-wide registry of soul snapshots taken from haloed pawns, and hands out
 * increasing integer IDs that fragments and halo hediffs store as links. BackupPawn creates
 * snapshots, or AddLegacyData stores ready-made ones. TryGetLegacyData looks them up, and
 * RemoveLegacyData moves them to a consumed list. InvalidateLegacyIdAcrossWorld erases one ID from
 * both lists, then walks every map: it resets fragment links to -1, removes linked implanted,
 * ascension and fall hediffs, and clears pending IDs on gestating mechs. All of these methods
 * share the ID counter and both lists, which ExposeData saves and loads.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AscensionAndFall
{
    public class WorldComponent_HaloLegacy : WorldComponent
    {
        /// <summary>
        /// Active snapshots. TryGetLegacyData searches only this list, so a snapshot counts as live
        /// only while it sits here.
        /// </summary>
        private List<PawnSoulSnapshot> legacyDataList = new List<PawnSoulSnapshot>();
        /// <summary>
        /// Holds the snapshots that RemoveLegacyData moves out. No lookup in this class reads from
        /// it, and InvalidateLegacyIdAcrossWorld deletes entries from it too.
        /// </summary>
        private List<PawnSoulSnapshot> consumedLegacyDataList = new List<PawnSoulSnapshot>();
        /// <summary>
        /// The next ID to hand out. It is only ever incremented, so within one save no two
        /// snapshots share an ID, and -1 stays free as the "no link" value that fragments and
        /// hediffs use.
        /// </summary>
        private int nextLegacyId = 1;

        /// <summary>
        /// Returns the list itself rather than a copy, so any change a caller makes acts on the
        /// registry directly.
        /// </summary>
        public List<PawnSoulSnapshot> Legacies => legacyDataList;
        public List<PawnSoulSnapshot> ConsumedLegacies => consumedLegacyDataList;

        public WorldComponent_HaloLegacy(World world) : base(world)
        {
        }


        /// <summary>
        /// Gives a ready-made snapshot the next ID, overwriting any legacyId it already carried,
        /// and stores it as active. For example, with nextLegacyId at 4 the snapshot gets 4 and the
        /// counter moves to 5.
        /// </summary>
        public int AddLegacyData(PawnSoulSnapshot data)
        {
            data.legacyId = nextLegacyId++;
            legacyDataList.Add(data);
            return data.legacyId;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The default of 1 applies when a save has no stored counter, and it matches the field
            // initializer.
            Scribe_Values.Look(ref nextLegacyId, "nextLegacyId", 1);
            Scribe_Collections.Look(ref legacyDataList, "legacyDataList", LookMode.Deep);
            Scribe_Collections.Look(ref consumedLegacyDataList, "consumedLegacyDataList", LookMode.Deep);
            // Loading a save that lacks one of these nodes can leave the list null, so both lists
            // are recreated empty to keep later Add and search calls from failing.
            if (legacyDataList == null)
            {
                legacyDataList = new List<PawnSoulSnapshot>();
            }
            if (consumedLegacyDataList == null)
            {
                consumedLegacyDataList = new List<PawnSoulSnapshot>();
            }
        }

        /// <summary>
        /// Snapshots a pawn's name, childhood backstory defName, skills, trait defNames and halo
        /// shape, stores the snapshot as active and returns its new ID. A null pawn returns -1
        /// without using up an ID.
        /// </summary>
        public int BackupPawn(Pawn pawn)
        {
            if (pawn == null) return -1;

            // The ID is taken here, before the rest of the data is gathered, so the counter
            // advances on every non-null call.
            PawnSoulSnapshot data = new PawnSoulSnapshot
            {
                legacyId = nextLegacyId++,
                thingIDNumber = pawn.thingIDNumber,
                name = pawn.Name,
                childhoodBackstory = pawn.story?.Childhood?.defName ?? "",
                isFallen = pawn.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("AF_Fall", false))
            };

            HediffDef ascensionDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
            HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);

            if (ascensionDef != null)
            {
                Hediff_Ascension ascensionHediff = pawn.health.hediffSet.GetFirstHediffOfDef(ascensionDef) as Hediff_Ascension;
                if (ascensionHediff != null)
                {
                    // The ascension shape is written first so that a fall hediff, read further
                    // down, overwrites it when the pawn has both.
                    data.haloShape = ascensionHediff.shape;
                }
            }

            if (pawn.skills != null)
            {
                foreach (SkillRecord skill in pawn.skills.skills)
                {
                    if (skill?.def != null)
                    {
                        // Records the current level of each skill, keyed by its SkillDef.
                        data.skillSnapshots[skill.def] = skill.Level;
                    }
                }
            }

            if (fallDef != null)
            {
                Hediff_Fall fallHediff = pawn.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                if (fallHediff != null)
                {
                    data.haloShape = fallHediff.shape;
                    // For an Ignorance-shaped fall, levels stored on the hediff (keyed by skill
                    // defName) replace the current levels just recorded. A name with no matching
                    // SkillDef is skipped and keeps the current level.
                    if (fallHediff.shape == HaloShape.Ignorance && fallHediff.skillSnapshot != null && fallHediff.skillSnapshot.Count > 0)
                    {
                        foreach (var kvp in fallHediff.skillSnapshot)
                        {
                            SkillDef skillDef = DefDatabase<SkillDef>.GetNamed(kvp.Key, false);
                            if (skillDef != null)
                            {
                                data.skillSnapshots[skillDef] = kvp.Value;
                            }
                        }
                    }
                }
            }

            if (pawn.story?.traits?.allTraits != null)
            {
                foreach (Trait trait in pawn.story.traits.allTraits)
                {
                    if (trait.def != null)
                    {
                        // Traits are stored by defName, which HijackFinalize looks up again, with
                        // their degrees; the fragment inspect string joins the names with commas.
                        data.traits.Add(trait.def.defName);
                        data.traitDegrees[trait.def.defName] = trait.degree;
                    }
                }
            }

            // The ID was already taken when the snapshot was built, so this step only appends it,
            // unlike AddLegacyData.
            legacyDataList.Add(data);

            string pawnNameStr = data.name?.ToStringFull ?? pawn.LabelShort;
            Log.Message($"[AscensionAndFall] Soul data of {pawnNameStr} successfully backed up with unique ID {data.legacyId} (Shape: {data.haloShape})");
            return data.legacyId;
        }

        /// <summary>
        /// Linear search of the active list that returns the first match. A consumed or invalidated
        /// ID returns false with data set to null.
        /// </summary>
        public bool TryGetLegacyData(int id, out PawnSoulSnapshot data)
        {
            foreach (PawnSoulSnapshot d in legacyDataList)
            {
                if (d.legacyId == id)
                {
                    data = d;
                    return true;
                }
            }
            data = null;
            return false;
        }

        /// <summary>
        /// Moves the first snapshot with this ID from the active list to the consumed list and
        /// returns true. Returns false when the ID is not active, for example when it was already
        /// consumed.
        /// </summary>
        public bool RemoveLegacyData(int id)
        {
            for (int i = 0; i < legacyDataList.Count; i++)
            {
                if (legacyDataList[i].legacyId == id)
                {
                    PawnSoulSnapshot data = legacyDataList[i];
                    legacyDataList.RemoveAt(i);
                    consumedLegacyDataList.Add(data);
                    Log.Message($"[AscensionAndFall] Soul snapshot data for unique ID {id} has been consumed and registered to historical registry.");
                    return true;
                }
            }
            return false;
        }

        public void InvalidateLegacyIdAcrossWorld(int id)
        {
            // 1. Clean up WorldComponent registry
            RemoveLegacyData(id);
            // RemoveLegacyData has just moved the snapshot into the consumed list, so this line
            // takes it out again and leaves no record of the ID in either list.
            consumedLegacyDataList.RemoveAll(x => x.legacyId == id);

            // 2. Remove any matching halo fragments from maps
            if (Find.Maps != null)
            {
                foreach (Map map in Find.Maps)
                {
                    // A. Things on map (ground, storage)
                    if (map.listerThings != null && map.listerThings.AllThings != null)
                    {
                        // Iterates over a copy of the lister's list rather than the list itself.
                        var allThings = map.listerThings.AllThings.ToList();
                        foreach (Thing thing in allThings)
                        {
                            // Covers things on the ground and in storage. The whole pass reaches
                            // things listed on maps, pawn inventories, carried things and colonist
                            // mech gestators.
                            InvalidateIfFragment(thing, id);
                        }
                    }

                    // B. Pawn inventories and carried things
                    if (map.mapPawns != null && map.mapPawns.AllPawns != null)
                    {
                        foreach (Pawn p in map.mapPawns.AllPawns)
                        {
                            if (p == null) continue;
                            
                            // Inventory
                            if (p.inventory != null && p.inventory.innerContainer != null)
                            {
                                foreach (Thing invThing in p.inventory.innerContainer)
                                {
                                    InvalidateIfFragment(invThing, id);
                                }
                            }

                            // Carried thing
                            if (p.carryTracker != null && p.carryTracker.CarriedThing != null)
                            {
                                InvalidateIfFragment(p.carryTracker.CarriedThing, id);
                            }

                            // C. Pawn implants and hediffs
                            if (p.health != null && p.health.hediffSet != null)
                            {
                                HediffDef implantedDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", false);
                                if (implantedDef != null)
                                {
                                    // Only the first implanted halo hediff of this def is checked.
                                    // A matching one is removed and replaced with psychic shock,
                                    // and a historical message is posted.
                                    Hediff_ImplantedHalo implantedHediff = p.health.hediffSet.GetFirstHediffOfDef(implantedDef) as Hediff_ImplantedHalo;
                                    if (implantedHediff != null && implantedHediff.targetLegacyID == id)
                                    {
                                        p.health.RemoveHediff(implantedHediff);
                                        p.health.AddHediff(HediffDefOf.PsychicShock);
                                        Messages.Message("AF_ImplantedHalo_Collapsed_Msg".Translate(p.LabelShort), p, MessageTypeDefOf.NegativeEvent, historical: true);
                                        Log.Warning($"[AscensionAndFall] Pawn {p.LabelShort}'s implanted halo collapsed because the original soul was resurrected. Brain shock applied.");
                                    }
                                }

                                HediffDef ascensionDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
                                if (ascensionDef != null)
                                {
                                    Hediff_Ascension ascensionHediff = p.health.hediffSet.GetFirstHediffOfDef(ascensionDef) as Hediff_Ascension;
                                    // A matching ascension halo is removed from any pawn. Only
                                    // mechanoids then get a shutdown hediff and a message; other
                                    // pawns just lose the halo.
                                    if (ascensionHediff != null && ascensionHediff.targetLegacyID == id)
                                    {
                                        p.health.RemoveHediff(ascensionHediff);
                                        if (p.RaceProps.IsMechanoid)
                                        {
                                            // Falls back to EmpAnesthetic when no MechShutdown def
                                            // exists, and to psychic shock when neither def is
                                            // found.
                                            HediffDef shutdownDef = DefDatabase<HediffDef>.GetNamed("MechShutdown", false) ?? DefDatabase<HediffDef>.GetNamed("EmpAnesthetic", false);
                                            if (shutdownDef != null)
                                            {
                                                p.health.AddHediff(shutdownDef);
                                            }
                                            else
                                            {
                                                p.health.AddHediff(HediffDefOf.PsychicShock);
                                            }
                                            Messages.Message("AF_MechHalo_Collapsed_Msg".Translate(p.LabelShort), p, MessageTypeDefOf.NegativeEvent, historical: true);
                                            Log.Warning($"[AscensionAndFall] Mechanoid {p.LabelShort}'s ascension halo collapsed. Shutdown/EMP applied.");
                                        }
                                    }
                                }

                                HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
                                if (fallDef != null)
                                {
                                    Hediff_Fall fallHediff = p.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                                    // Handled the same way as the ascension branch above, for a
                                    // fall halo carrying the matching link.
                                    if (fallHediff != null && fallHediff.targetLegacyID == id)
                                    {
                                        p.health.RemoveHediff(fallHediff);
                                        if (p.RaceProps.IsMechanoid)
                                        {
                                            HediffDef shutdownDef = DefDatabase<HediffDef>.GetNamed("MechShutdown", false) ?? DefDatabase<HediffDef>.GetNamed("EmpAnesthetic", false);
                                            if (shutdownDef != null)
                                            {
                                                p.health.AddHediff(shutdownDef);
                                            }
                                            else
                                            {
                                                p.health.AddHediff(HediffDefOf.PsychicShock);
                                            }
                                            Messages.Message("AF_MechHalo_Collapsed_Msg".Translate(p.LabelShort), p, MessageTypeDefOf.NegativeEvent, historical: true);
                                            Log.Warning($"[AscensionAndFall] Mechanoid {p.LabelShort}'s fall halo collapsed. Shutdown/EMP applied.");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // D. Gestating mechanoids in MechGestators
                    if (map.listerBuildings != null && map.listerBuildings.allBuildingsColonist != null)
                    {
                        foreach (Building building in map.listerBuildings.allBuildingsColonist)
                        {
                            // Only colonist-owned buildings are scanned, and only gestators with a
                            // mech currently inside.
                            if (building is Building_MechGestator gestator)
                            {
                                var gestatingPawn = gestator.GestatingMech;
                                if (gestatingPawn != null && gestatingPawn.health?.hediffSet != null)
                                {
                                    HediffDef pendingDef = DefDatabase<HediffDef>.GetNamed("AF_MechGestationHaloPending", false);
                                    if (pendingDef != null)
                                    {
                                        Hediff_MechGestationHaloPending pendingHediff = gestatingPawn.health.hediffSet.GetFirstHediffOfDef(pendingDef) as Hediff_MechGestationHaloPending;
                                        if (pendingHediff != null && pendingHediff.targetLegacyID == id)
                                        {
                                            // The pending hediff is kept but unlinked by setting
                                            // its ID to -1, rather than removed.
                                            pendingHediff.targetLegacyID = -1;
                                            Log.Warning($"[AscensionAndFall] Gestating mech {gestatingPawn.LabelShort}'s pending legacy ID invalidated because the original soul was resurrected.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets a matching fragment's link to -1, which makes its inspect text show it as lost.
        /// Things without the fragment comp, or linked to another ID, are left unchanged.
        /// </summary>
        private void InvalidateIfFragment(Thing thing, int id)
        {
            if (thing == null) return;
            CompHaloFragment comp = thing.TryGetComp<CompHaloFragment>();
            if (comp != null && comp.legacyId == id)
            {
                comp.legacyId = -1;
            }
        }
    }
}
