/*
 * Registers developer actions under the "Ascension or Fall" category of RimWorld's debug menu.
 * Each static method runs when the developer picks it and, for the map tools, clicks a pawn or a
 * cell. Defs are looked up by name at run time, and a missing def is reported as an in-game
 * message instead of throwing. The legacy tools create PawnSoulSnapshot records through
 * WorldComponent_HaloLegacy.AddLegacyData and store the returned ID on a fragment comp or an
 * implanted halo hediff, which is what ties those objects to a stored soul. The two forced-outcome
 * tools share HealPawnHelper, which clears bad conditions before the outcome hediff is added.
 */
using System.Linq;
using RimWorld;
using Verse;
using LudeonTK;

namespace AscensionAndFall
{
    public static class ModDebugActions
    {
        // --- Combat & Limit Break ---
        [DebugAction("Ascension or Fall", "Add Aptitude Gene", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void AddAptitudeGene(Pawn p)
        {
            // Biotech is a hard dependency for this. If it's off, genes can't be added or checked.
            if (!ModsConfig.BiotechActive)
            {
                // historical: false keeps this rejection out of the message history; the action
                // stops here even when a pawn was clicked.
                Messages.Message("Error: Biotech DLC is not active. Genes cannot be added.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            if (p == null) return;

            // Some animals, mechanoids, or gene-less races have no gene tracker.
            if (p.genes == null)
            {
                Messages.Message("Error: " + p.LabelShort + " has no gene system (e.g. animal, mechanoid, or gene-less race).", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // errorOnFail: false makes GetNamed return null instead of logging an error, so the
            // check below can report the missing def itself.
            GeneDef aptitudeDef = DefDatabase<GeneDef>.GetNamed("AF_AptitudeGene", errorOnFail: false);
            if (aptitudeDef == null)
            {
                Messages.Message("Error: Could not find GeneDef AF_AptitudeGene in DefDatabase. Check XML errors.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // The true argument adds the gene as a xenogene rather than an endogene.
            p.genes.AddGene(aptitudeDef, true);
            Messages.Message("Successfully added AF_AptitudeGene to " + p.LabelShort + "!", p, MessageTypeDefOf.PositiveEvent);
        }

        [DebugAction("Ascension or Fall", "Force Limit Break (Ascension)", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ForceAscension(Pawn p)
        {
            if (p != null)
            {
                HediffDef hediffDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", errorOnFail: false);
                if (hediffDef == null)
                {
                    Messages.Message("Error: Could not find HediffDef AF_Ascension in DefDatabase.", MessageTypeDefOf.RejectInput, historical: false);
                    return;
                }

                // Any current mental state is ended first, so the outcome is not applied on top of
                // a running break; the null-conditionals cover pawns without a mind state.
                p.mindState?.mentalStateHandler?.Reset();
                // Healing runs before AddHediff, so the outcome hediff cannot be stripped by the
                // heal's removal of bad hediffs.
                HealPawnHelper(p);

                p.health.AddHediff(hediffDef, null, null, null);
                Messages.Message("Forced Ascension on " + p.LabelShort + ". Healed injuries, preserved bionics.", p, MessageTypeDefOf.PositiveEvent);
            }
        }

        [DebugAction("Ascension or Fall", "Force Limit Break (Fall)", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ForceFall(Pawn p)
        {
            if (p != null)
            {
                HediffDef hediffDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", errorOnFail: false);
                if (hediffDef == null)
                {
                    Messages.Message("Error: Could not find HediffDef AF_Fall in DefDatabase.", MessageTypeDefOf.RejectInput, historical: false);
                    return;
                }

                // Same order as ForceAscension: end the mental state, heal, then add the outcome
                // hediff.
                p.mindState?.mentalStateHandler?.Reset();
                HealPawnHelper(p);

                p.health.AddHediff(hediffDef, null, null, null);
                Messages.Message("Forced Fall on " + p.LabelShort + ". Healed injuries, preserved bionics.", p, MessageTypeDefOf.PositiveEvent);
            }
        }

        [DebugAction("Ascension or Fall", "Simulate Mental Break TryStart", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void SimulateMentalBreak(Pawn p)
        {
            if (p != null)
            {
                // Wander_Psychotic is used as a sample break, so the break goes through
                // MentalBreakWorker.TryStart just as a mood break would.
                MentalBreakDef wanderDef = DefDatabase<MentalBreakDef>.GetNamed("Wander_Psychotic", errorOnFail: false);
                if (wanderDef != null && wanderDef.Worker != null)
                {
                    // causedByMood: true makes the call match a mood-driven break rather than a
                    // forced one.
                    bool triggered = wanderDef.Worker.TryStart(p, "Debug simulation", causedByMood: true);
                    
                    if (triggered)
                    {
                        Messages.Message("Mental break started normally (Did not trigger Limit Break)", p, MessageTypeDefOf.NeutralEvent);
                    }
                    else
                    {
                        // Any false return from TryStart lands here, so this message only hints at
                        // an interception.
                        Messages.Message("Mental break intercepted (Likely triggered Limit Break/Possession!)", p, MessageTypeDefOf.PositiveEvent);
                    }
                }
            }
        }

        [DebugAction("Ascension or Fall", "Register Dummy Legacy Ace", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void RegisterDummyLegacy()
        {
            // With no world or no component, the action does nothing and shows no message.
            var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
            if (worldComp != null)
            {
                // No haloShape is set here, so the record keeps HaloShape.None; isFallen is true
                // about half the time.
                var snapshot = new PawnSoulSnapshot
                {
                    name = new NameTriple("Legacy", "Tester", ""),
                    traits = new System.Collections.Generic.List<string> { "Kind", "Tough", "Brawler" },
                    childhoodBackstory = "Colonist10",
                    isFallen = Rand.Value < 0.5f
                };

                // The ID comes back from AddLegacyData; the snapshot is built without setting
                // legacyId.
                int id = worldComp.AddLegacyData(snapshot);
                Messages.Message($"Registered Dummy Legacy Ace (ID: {id})", MessageTypeDefOf.PositiveEvent);
            }
        }

        [DebugAction("Ascension or Fall", "Spawn Halo Fragment", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void SpawnHaloFragment()
        {
            // The cell under the mouse at click time becomes the placement target.
            var cell = UI.MouseCell();
            var map = Find.CurrentMap;
            if (map != null)
            {
                ThingDef fragmentDef = DefDatabase<ThingDef>.GetNamed("AF_HaloFragment", errorOnFail: false);
                if (fragmentDef == null)
                {
                    Log.Error("[AscensionAndFall] Could not find ThingDef AF_HaloFragment! Check XML loading errors.");
                    Messages.Message("Error: Could not find Fragment Def. Check logs.", MessageTypeDefOf.RejectInput, historical: false);
                    return;
                }

                var fragment = ThingMaker.MakeThing(fragmentDef);
                // If the def has no CompHaloFragment, the fragment is still placed below, but with
                // no legacy link.
                var comp = fragment.TryGetComp<CompHaloFragment>();
                if (comp != null)
                {
                    var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null)
                    {
                        // A roll of 0.3 gives isFallen true and a shape cast from 4 to 6
                        // inclusive; a roll of 0.7 gives a shape from 1 to 3.
                        bool isFallen = Rand.Value < 0.5f;

                        // Assign randomized Tiers based on alignment
                        HaloShape randomShape = isFallen ? (HaloShape)Rand.RangeInclusive(4, 6) : (HaloShape)Rand.RangeInclusive(1, 3);

                        // The name's middle part is "Fall-" or "Asc-" plus the shape's enum name,
                        // so the record can be told apart in logs.
                        var mockAce = new PawnSoulSnapshot
                        {
                            name = new NameTriple("Legacy", isFallen ? $"Fall-{randomShape}" : $"Asc-{randomShape}", ""),
                            traits = new System.Collections.Generic.List<string> { "Kind", "Tough", "Brawler" },
                            childhoodBackstory = "Colonist10",
                            isFallen = isFallen,
                            haloShape = randomShape
                        };
                        int id = worldComp.AddLegacyData(mockAce);
                        // This ID is the only link between the placed fragment and its stored
                        // soul.
                        comp.legacyId = id;
                    }
                }
                
                // ThingPlaceMode.Near puts the thing on a nearby valid cell when the clicked cell
                // is blocked.
                GenPlace.TryPlaceThing(fragment, cell, map, ThingPlaceMode.Near);
                Messages.Message("Spawned Halo Fragment near mouse cursor.", MessageTypeDefOf.PositiveEvent);
            }
        }

        [DebugAction("Ascension or Fall", "Implant Halo (ID 1) on Pawn", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ImplantHaloDummy(Pawn p)
        {
            if (p != null)
            {
                // GetBrain returns null when the pawn has no brain part left, and the action then
                // stops.
                BodyPartRecord brain = p.health.hediffSet.GetBrain();
                if (brain == null)
                {
                    Messages.Message("Pawn has no brain to implant into.", p, MessageTypeDefOf.RejectInput);
                    return;
                }

                HediffDef haloDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", errorOnFail: false);
                if (haloDef != null)
                {
                    // Get the first legacy ace
                    int targetId = -1;
                    var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null)
                    {
                        var list = worldComp.Legacies;
                        // Takes the ID of the first stored record in list order; a new record is
                        // only created when the list is empty.
                        if (list.Count > 0) targetId = list[0].legacyId;
                        else 
                        {
                            // If no legacies exist, create one just for this debug action
                            var mockAce = new PawnSoulSnapshot
                            {
                                name = new NameTriple("Legacy", "Tester", ""),
                                traits = new System.Collections.Generic.List<string> { "Kind", "Tough", "Brawler" },
                                childhoodBackstory = "Colonist10",
                                isFallen = false
                            };
                            // If the world component is missing, targetId stays -1 and the halo is
                            // still implanted with that ID.
                            targetId = worldComp.AddLegacyData(mockAce);
                        }
                    }

                    // The cast assumes the AF_ImplantedHalo def uses Hediff_ImplantedHalo as its
                    // class; any other class throws InvalidCastException here.
                    var halo = (Hediff_ImplantedHalo)HediffMaker.MakeHediff(haloDef, p, brain);
                    halo.targetLegacyID = targetId;
                    p.health.AddHediff(halo, brain, null, null);
                    Messages.Message($"Implanted Halo (Legacy ID: {targetId}) on {p.LabelShort}", p, MessageTypeDefOf.PositiveEvent);
                }
            }
        }

        [DebugAction("Ascension or Fall", "Spawn Encoded Subcore", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void SpawnEncodedSubcore()
        {
            var cell = UI.MouseCell();
            var map = Find.CurrentMap;
            if (map != null)
            {
                // The subcore only becomes an encoded soul if its def carries CompHaloFragment,
                // which is checked below.
                ThingDef subcoreDef = DefDatabase<ThingDef>.GetNamed("SubcoreRegular", errorOnFail: false);
                if (subcoreDef == null)
                {
                    Messages.Message("Error: Could not find SubcoreRegular Def.", MessageTypeDefOf.RejectInput, historical: false);
                    return;
                }

                Thing subcore = ThingMaker.MakeThing(subcoreDef);
                var comp = subcore.TryGetComp<CompHaloFragment>();
                if (comp != null)
                {
                    var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null)
                    {
                        bool isFallen = Rand.Value < 0.5f;

                        // Assign randomized Tiers based on alignment
                        HaloShape randomShape = isFallen ? (HaloShape)Rand.RangeInclusive(4, 6) : (HaloShape)Rand.RangeInclusive(1, 3);

                        var snapshot = new PawnSoulSnapshot
                        {
                            name = new NameTriple("Subcore", isFallen ? $"Fall-{randomShape}" : $"Asc-{randomShape}", "Soul"),
                            traits = new System.Collections.Generic.List<string> { "Kind", "Tough", "Brawler" },
                            childhoodBackstory = "Colonist10",
                            isFallen = isFallen,
                            haloShape = randomShape
                        };
                        int id = worldComp.AddLegacyData(snapshot);
                        comp.legacyId = id;
                        // ToStringShort of a NameTriple gives its nick, here the "Asc-" or "Fall-"
                        // tag.
                        string fullName = snapshot.name.ToStringShort;
                        string shapeStr = randomShape.ToString();
                        // Placement happens only on this success path; the return below skips the
                        // error message.
                        GenPlace.TryPlaceThing(subcore, cell, map, ThingPlaceMode.Near);
                        Messages.Message($"Spawned Encoded Subcore ({fullName} - {shapeStr}) near cursor.", MessageTypeDefOf.PositiveEvent);
                        return;
                    }
                }

                // Reached when either the comp or the world component is missing; the subcore was
                // made but is never placed.
                Messages.Message("Error: Could not find CompHaloFragment on Subcore.", MessageTypeDefOf.RejectInput, historical: false);
            }
        }

        [DebugAction("Ascension or Fall", "Implant Random Halo (Targeted)", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void ImplantRandomHalo(Pawn p)
        {
            if (p != null)
            {
                BodyPartRecord brain = p.health.hediffSet.GetBrain();
                if (brain == null)
                {
                    // Falls back to the Head part from the race's body definition; List.Find
                    // returns null when there is none, which is handled next.
                    brain = p.RaceProps.body.AllParts.Find(x => x.def == BodyPartDefOf.Head);
                }
                if (brain == null)
                {
                    Messages.Message("Pawn has no brain or head to implant into.", p, MessageTypeDefOf.RejectInput);
                    return;
                }
                
                HediffDef haloDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", errorOnFail: false);
                if (haloDef != null)
                {
                    var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null)
                    {
                        bool isFallen = Rand.Value < 0.5f;
                        // Same alignment split as the spawn tools: fallen records get shapes 4 to
                        // 6, ascended ones 1 to 3.
                        HaloShape randomShape = isFallen ? (HaloShape)Rand.RangeInclusive(4, 6) : (HaloShape)Rand.RangeInclusive(1, 3);
                        
                        // This record has two traits and the first name "Implanted", which sets it
                        // apart from records made by the other tools.
                        var mockAce = new PawnSoulSnapshot
                        {
                            name = new NameTriple("Implanted", isFallen ? $"Fall-{randomShape}" : $"Asc-{randomShape}", "Soul"),
                            traits = new System.Collections.Generic.List<string> { "Kind", "Tough" },
                            childhoodBackstory = "Colonist10",
                            isFallen = isFallen,
                            haloShape = randomShape
                        };
                        // Unlike ImplantHaloDummy, a fresh record is created on every use, so
                        // repeated clicks add new legacy entries.
                        int targetId = worldComp.AddLegacyData(mockAce);

                        var halo = (Hediff_ImplantedHalo)HediffMaker.MakeHediff(haloDef, p, brain);
                        halo.targetLegacyID = targetId;
                        p.health.AddHediff(halo, brain, null, null);
                        
                        // Marking the graphics dirty makes the renderer rebuild the pawn's look;
                        // the null-conditionals skip pawns with no drawer.
                        p.Drawer?.renderer?.SetAllGraphicsDirty();
                        Messages.Message($"Successfully implanted random halo ({randomShape}) on {p.LabelShort}.", p, MessageTypeDefOf.PositiveEvent);
                    }
                }
            }
        }

        [DebugAction("Ascension or Fall", "Log All Legacy Souls", actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        public static void LogAllLegacySouls()
        {
            var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
            if (worldComp != null)
            {
                var list = worldComp.Legacies;
                // Both a null list and an empty list log the same message.
                if (list == null || list.Count == 0)
                {
                    Log.Message("[AscensionAndFall] No legacy souls in world database.");
                    return;
                }

                Log.Message($"[AscensionAndFall] Total legacy souls: {list.Count}");
                foreach (var entry in list)
                {
                    // name is read with ?. because a loaded record may have no name.
                    Log.Message($" - ID: {entry.legacyId}, Name: {entry.name?.ToStringFull}, Fallen: {entry.isFallen}, Shape: {entry.haloShape}");
                }
            }
        }

        /// <summary>
        /// Restores missing body parts and removes bad hediffs, while keeping Hediff_AddedPart
        /// entries and any hediff whose def is not marked isBad.
        /// </summary>
        private static void HealPawnHelper(Pawn pawn)
        {
            if (pawn == null || pawn.health == null || pawn.health.hediffSet == null) return;

            // Iterate a COPY to avoid modifying the list while looping
            var hediffsCopy = new System.Collections.Generic.List<Hediff>(pawn.health.hediffSet.hediffs);
            var missingPartsToRestore = new System.Collections.Generic.List<BodyPartRecord>();
            var injuriesToRemove = new System.Collections.Generic.List<Hediff>();

            // First pass: collect everything we need to restore/remove
            foreach (var hediff in hediffsCopy)
            {
                // Each part is collected once, even if several missing-part hediffs name it, so
                // RestorePart runs once per part.
                if (hediff is Hediff_MissingPart mp)
                {
                    if (mp.Part != null && !missingPartsToRestore.Contains(mp.Part))
                    {
                        missingPartsToRestore.Add(mp.Part);
                    }
                }
                else if (hediff.def.isBad && !(hediff is Hediff_AddedPart))
                {
                    // Keep all added parts/bionics via the Hediff_AddedPart class instead of def names just to be safe across mods
                    injuriesToRemove.Add(hediff);
                }
            }

            // Second pass: execute restorations
            // This safely removes Hediff_MissingPart but keeps the Hediff_AddedPart (Bionics)
            foreach (var part in missingPartsToRestore)
            {
                // Parts are restored before injuries are removed, so some collected injuries on
                // restored parts may already be gone, which the check below allows for.
                pawn.health.RestorePart(part, null, true);
            }

            // Third pass: execute removals
            foreach (var hediff in injuriesToRemove)
            {
                if (pawn.health.hediffSet.hediffs.Contains(hediff)) // Double check it wasn't removed by RestorePart cascade
                {
                    pawn.health.RemoveHediff(hediff);
                }
            }
        }
    }
}
