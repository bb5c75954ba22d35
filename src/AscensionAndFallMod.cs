/*
 * Sets up the mod at load time: it keeps the settings in a static field, applies the assembly's
 * Harmony patches and logs which DLCs are present. It also draws the settings window, where a
 * checkbox sets the message style and a slider plus three preset buttons set the performance
 * factor. Each time settings are written, every pawn on every map gets a health-change
 * notification.
 */
using RimWorld;
using HarmonyLib;
using Verse;
using UnityEngine;

namespace AscensionAndFall
{
    public class AscensionAndFallMod : Mod
    {
        /// <summary>
        /// Static and filled once by the constructor, so other code reads the settings through the
        /// class rather than through a mod instance.
        /// </summary>
        public static AscensionAndFallSettings settings;

        public AscensionAndFallMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<AscensionAndFallSettings>();
            var harmony = new Harmony("com.ascensionandfall.rimworld.mod");
            // Applies every class marked with HarmonyPatch in this assembly, including both
            // postfixes in PlaySettingsPatch.cs.
            harmony.PatchAll();
            Log.Message("[AscensionAndFall] Ascension or Fall Mod has been initialized!");
            CheckActiveDLCs();
        }



        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);
            listingStandard.CheckboxLabeled("AF_Settings_UseMessageInsteadOfLetter_Label".Translate(), ref settings.useMessageInsteadOfLetter, "AF_Settings_UseMessageInsteadOfLetter_Desc".Translate());
            listingStandard.Gap(12f);
            
            // The label shows the factor as a whole percent; for example, 0.37 is shown as "37".
            string percentText = Mathf.RoundToInt(settings.performanceFactor * 100f).ToString();
            listingStandard.Label("AF_Settings_PerformanceFactor_Label".Translate(percentText), -1f, "AF_Settings_PerformanceFactor_Desc".Translate());
            // The slider is bounded to 0 to 1, so a value set from this window stays in that
            // range; the presets below set 1.0, 0.5 and 0.2.
            settings.performanceFactor = listingStandard.Slider(settings.performanceFactor, 0f, 1f);
            
            listingStandard.Gap(8f);
            listingStandard.Label("AF_Settings_Preset_Label".Translate());
            Rect rect = listingStandard.GetRect(30f, 1f);
            // Three buttons share the row with 6-pixel gaps. For a 300-pixel row each button is 96
            // wide, starting at 0, 102 and 204, so the last one ends at the row's right edge.
            float buttonWidth = rect.width / 3f - 4f;
            
            if (Widgets.ButtonText(new Rect(rect.x, rect.y, buttonWidth, rect.height), "AF_Settings_Preset_High".Translate()))
            {
                settings.performanceFactor = 1.0f;
            }
            if (Widgets.ButtonText(new Rect(rect.x + buttonWidth + 6f, rect.y, buttonWidth, rect.height), "AF_Settings_Preset_Medium".Translate()))
            {
                settings.performanceFactor = 0.5f;
            }
            if (Widgets.ButtonText(new Rect(rect.x + (buttonWidth + 6f) * 2f, rect.y, buttonWidth, rect.height), "AF_Settings_Preset_Low".Translate()))
            {
                settings.performanceFactor = 0.2f;
            }
            
            listingStandard.End();
        }

        public override string SettingsCategory()
        {
            return "Ascension or Fall";
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
            // Runs after the base class saves the settings, so every pawn is notified once per
            // settings write.
            UpdateAllPawnsStats();
        }

        /// <summary>
        /// Iterates through all maps and pawns to recalculate stats
        /// across all pawns when performance factor setting changes.
        /// </summary>
        public static void UpdateAllPawnsStats()
        {
            if (Find.Maps == null) return;
            for (int i = 0; i < Find.Maps.Count; i++)
            {
                Map map = Find.Maps[i];
                if (map?.mapPawns == null) continue;
                var pawns = map.mapPawns.AllPawns;
                for (int j = 0; j < pawns.Count; j++)
                {
                    Pawn pawn = pawns[j];
                    if (pawn == null || pawn.Destroyed) continue;
                    // Passing null reports a health change without naming a specific hediff. Null
                    // and destroyed pawns are skipped above.
                    pawn.health?.Notify_HediffChanged(null);
                }
            }
        }

        /// <summary>
        /// Only writes log lines and changes no state. All three checks use ModsConfig flags.
        /// </summary>
        private void CheckActiveDLCs()
        {
            // Biotech DLC check
            if (ModsConfig.BiotechActive)
            {
                Log.Message("[AscensionAndFall] Biotech DLC is active.");
            }
            else
            {
                Log.Warning("[AscensionAndFall] Biotech DLC is inactive! Related features will not work.");
            }

            // Anomaly DLC check
            if (ModsConfig.AnomalyActive)
            {
                Log.Message("[AscensionAndFall] Anomaly DLC is active.");
            }
            else
            {
                Log.Warning("[AscensionAndFall] Anomaly DLC is inactive! Anomaly-specific features will be locked.");
            }

            // Ideology DLC check
            if (ModsConfig.IdeologyActive)
            {
                Log.Message("[AscensionAndFall] Ideology DLC is active. Precept and meme integration is enabled.");
            }
            else
            {
                Log.Message("[AscensionAndFall] Ideology DLC is inactive. Precept and meme integration is on standby.");
            }
        }


    }
}
