/*
 * Reports whether RimWorld expansions, or other mods by package ID, are active. Each package
 * lookup is kept in a static dictionary until ClearCache empties it.
 */
using System.Collections.Generic;
using Verse;

namespace AscensionAndFall
{
    /// <summary>
    /// Utility static class to check dynamic modular dependencies (Biotech, Ideology, Anomaly, etc.)
    /// and loads of other mods safely during or after static module instantiation.
    /// </summary>
    public static class ModCheckUtil
    {
        // Static cached states
        private static readonly Dictionary<string, bool> cachedModStates = new Dictionary<string, bool>();

        // RimWorld Expansion shortcuts
        public static bool IsBiotechActive => ModsConfig.BiotechActive;
        public static bool IsIdeologyActive => ModsConfig.IdeologyActive;
        public static bool IsAnomalyActive => ModsConfig.AnomalyActive;
        public static bool IsRoyaltyActive => ModsConfig.RoyaltyActive;

        /// <summary>
        /// Check whether a mod is active via its packageId. Cached for performance.
        /// </summary>
        public static bool IsModActive(string packageId)
        {
            // Null or empty IDs count as inactive and are never cached.
            if (string.IsNullOrEmpty(packageId)) return false;

            // Keys are lowercased, so IDs that differ only in case share one cache entry, while
            // the lookup itself uses the ID as given.
            string key = packageId.ToLowerInvariant();
            if (cachedModStates.TryGetValue(key, out bool cachedValue))
            {
                return cachedValue;
            }

            bool isActive = ModsConfig.IsActive(packageId);
            // The stored result lasts for the session, so later changes to the mod list go unseen
            // until ClearCache runs.
            cachedModStates[key] = isActive;
            return isActive;
        }

        /// <summary>
        /// Clears cached mod states if needed after mod configuration changes.
        /// </summary>
        public static void ClearCache()
        {
            cachedModStates.Clear();
        }
    }
}
