/*
 * Holds the mod's two user settings, a message-instead-of-letter switch and a performance factor,
 * and saves both with defaults that match their field initializers.
 */
using UnityEngine;
using Verse;

namespace AscensionAndFall
{
    public class AscensionAndFallSettings : ModSettings
    {
        public bool useMessageInsteadOfLetter = false;
        /// <summary>
        /// Global performance factor (0.0f to 1.0f).
        /// </summary>
        public float performanceFactor = 1.0f;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref useMessageInsteadOfLetter, "useMessageInsteadOfLetter", false);
            Scribe_Values.Look(ref performanceFactor, "performanceFactor", 1.0f);
        }
    }
}
