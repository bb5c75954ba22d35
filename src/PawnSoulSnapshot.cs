/*
 * Saved record of a pawn's identity, kept as a legacy soul: name, traits with their degrees,
 * backstory string, alignment, halo shape and skill levels. ExposeData writes and reads it as part
 * of whatever object owns it.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class PawnSoulSnapshot : IExposable
    {
        public int legacyId;
        /// <summary>
        /// Defaults to -1 when it is not set or not found in a save.
        /// </summary>
        public int thingIDNumber = -1;
        public Name name;
        public List<string> traits = new List<string>();
        /// <summary>
        /// Each trait's degree by defName; a trait missing here is restored at degree 0.
        /// </summary>
        public Dictionary<string, int> traitDegrees = new Dictionary<string, int>();
        public string childhoodBackstory;
        public bool isFallen = false;
        public HaloShape haloShape = HaloShape.None;
        public Dictionary<SkillDef, int> skillSnapshots = new Dictionary<SkillDef, int>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref legacyId, "legacyId", -1);
            Scribe_Values.Look(ref thingIDNumber, "thingIDNumber", -1);
            // Scribe_Deep stores the concrete Name class, so a NameTriple comes back as a
            // NameTriple.
            Scribe_Deep.Look(ref name, "name");
            Scribe_Values.Look(ref childhoodBackstory, "childhoodBackstory");
            Scribe_Collections.Look(ref traits, "traits", LookMode.Value);
            Scribe_Collections.Look(ref traitDegrees, "traitDegrees", LookMode.Value, LookMode.Value);
            Scribe_Values.Look(ref isFallen, "isFallen", false);
            Scribe_Values.Look(ref haloShape, "haloShape", HaloShape.None);
            // Skills are keyed by def and saved by defName, with plain int values.
            Scribe_Collections.Look(ref skillSnapshots, "skillSnapshots", LookMode.Def, LookMode.Value);
            
            // Scribe_Collections leaves collections null when the save has no node for them, so
            // they are rebuilt empty after loading.
            if (skillSnapshots == null) 
            {
                skillSnapshots = new Dictionary<SkillDef, int>();
            }
            if (traits == null)
            {
                traits = new List<string>();
            }
            if (traitDegrees == null)
            {
                traitDegrees = new Dictionary<string, int>();
            }
        }
    }
}
