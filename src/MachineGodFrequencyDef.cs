/*
 * Declares an XML-loadable def holding a resonance gain, a resonance threshold and lists of hediff
 * defs and pawn kind names, with defaults used when the XML omits them.
 */
using System.Collections.Generic;
using Verse;

namespace AscensionAndFall
{
    /// <summary>
    /// Machine God Frequency Definition.
    /// </summary>
    public class MachineGodFrequencyDef : Def
    {
        public float baseResonanceGain = 0.05f;

        public float resonanceThreshold = 0.8f;

        public List<HediffDef> associatedHediffs = new List<HediffDef>();

        public List<string> targetPawnKinds = new List<string>();
    }
}
