// Stand-in of the game (the DefOf classes that src/ names), filled by the loader from the loaded defs.
using Verse;

namespace RimWorld
{
    [DefOf]
    public static class StatDefOf
    {
        public static StatDef AimingDelayFactor;
        public static StatDef ArmorRating_Blunt;
        public static StatDef ArmorRating_Heat;
        public static StatDef ArmorRating_Sharp;
        public static StatDef InjuryHealingFactor;
        public static StatDef MedicalTendSpeed;
        public static StatDef MeleeCooldownFactor;
        public static StatDef MeleeDamageFactor;
        public static StatDef MeleeDodgeChance;
        public static StatDef MentalBreakThreshold;
        public static StatDef MiningSpeed;
        public static StatDef MoveSpeed;
        public static StatDef PsychicSensitivity;
        public static StatDef RangedCooldownFactor;
        public static StatDef ShootingAccuracyPawn;
        public static StatDef WorkSpeedGlobal;
        static StatDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(StatDefOf));
    }

    [DefOf]
    public static class PawnCapacityDefOf
    {
        public static PawnCapacityDef Consciousness;
        public static PawnCapacityDef Manipulation;
        public static PawnCapacityDef Moving;
        static PawnCapacityDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(PawnCapacityDefOf));
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Crafting;
        public static SkillDef Medicine;
        static SkillDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SkillDefOf));
    }

    [DefOf]
    public static class TraitDefOf
    {
        public static TraitDef Bloodlust;
        public static TraitDef Psychopath;
        static TraitDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(TraitDefOf));
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NegativeEvent;
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef PositiveEvent;
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef ThreatBig;
        static MessageTypeDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(MessageTypeDefOf));
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent;
        public static LetterDef ThreatBig;
        static LetterDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(LetterDefOf));
    }

    [DefOf]
    public static class FleckDefOf
    {
        public static FleckDef EntropyPulse;
        public static FleckDef ExplosionFlash;
        public static FleckDef FireGlow;
        public static FleckDef HealingCross;
        public static FleckDef LightningGlow;
        public static FleckDef PsycastAreaEffect;
        static FleckDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(FleckDefOf));
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef PsycastPsychicEffect;
        public static SoundDef PsychicEntropyOverloaded;
        static SoundDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SoundDefOf));
    }

    [DefOf]
    public static class HediffDefOf
    {
        public static HediffDef Anesthetic;
        public static HediffDef PsychicShock;
        static HediffDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(HediffDefOf));
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Blunt;
        public static DamageDef Bomb;
        static DamageDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(DamageDefOf));
    }

    [DefOf]
    public static class MentalStateDefOf
    {
        public static MentalStateDef Wander_Psychotic;
        static MentalStateDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(MentalStateDefOf));
    }

    [DefOf]
    public static class BodyPartDefOf
    {
        public static BodyPartDef Head;
        static BodyPartDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(BodyPartDefOf));
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Clean;
        public static JobDef GiveToPackAnimal;
        public static JobDef HaulToCell;
        public static JobDef HaulToContainer;
        public static JobDef PrepareCaravan_GatherItems;
        static JobDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(JobDefOf));
    }

    [DefOf]
    public static class PawnRenderNodeTagDefOf
    {
        public static PawnRenderNodeTagDef Body;
        public static PawnRenderNodeTagDef Head;
        static PawnRenderNodeTagDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(PawnRenderNodeTagDefOf));
    }
}
