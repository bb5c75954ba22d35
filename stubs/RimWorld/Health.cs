// Stand-in of the game (hediffs, health, stats, damage, body parts and their defs): written from the mod's callers alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public class HediffStage
    {
        public string label;
        public float minSeverity;
        public float painFactor = 1f;
        public List<StatModifier> statOffsets;
        public List<StatModifier> statFactors;
        public List<PawnCapacityModifier> capMods;
    }

    public class InjuryProps
    {
        public float bleedRate;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true;
        public float initialSeverity = 1f;
        public List<HediffStage> stages;
        public List<HediffCompProperties> comps;
        public InjuryProps injuryProps;
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        private BodyPartRecord part;
        private float severityInt;
        internal string loadedPartLabel;

        public BodyPartRecord Part { get => part; set => part = value; }
        public virtual float Severity { get => severityInt; set => severityInt = value; }
        public virtual string Label => def.label ?? def.defName;
        public string LabelCap => Label.Length > 0 ? char.ToUpper(Label[0]) + Label.Substring(1) : Label;
        public virtual int CurStageIndex
        {
            get
            {
                if (def.stages == null) return 0;
                int i = def.stages.Count - 1;
                while (i > 0 && severityInt < def.stages[i].minSeverity) i--;
                return i;
            }
        }
        public virtual HediffStage CurStage => def.stages != null && def.stages.Count > 0 ? def.stages[CurStageIndex] : null;
        public virtual string TipStringExtra => "";
        /// <summary>
        /// Fixed at false in this stub, unlike the game's Hediff, which is removed once its
        /// severity drops to 0 or below; here only a HediffWithComps that has at least one comp is
        /// removed at 0.
        /// </summary>
        public virtual bool ShouldRemove => false;

        public virtual void PostMake() => severityInt = def.initialSeverity;
        public virtual void PostAdd(DamageInfo? dinfo) { }
        public virtual void PostRemoved() { }
        public virtual void Tick() => ageTicks++;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity");
            // The part is saved only by its label, and Pawn.ExposeData matches it back by label
            // against the body's parts on load; the game saves the body part record itself.
            loadedPartLabel = part?.Label;
            Scribe_Values.Look(ref loadedPartLabel, "part");
        }
    }

    public class HediffCompProperties
    {
        public Type compClass = typeof(HediffComp);
    }

    public class HediffCompProperties_SeverityPerDay : HediffCompProperties
    {
        public float severityPerDay;
        public HediffCompProperties_SeverityPerDay() => compClass = typeof(HediffComp_SeverityPerDay);
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public Pawn Pawn => parent.pawn;
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void CompExposeData() { }
    }

    /// <summary>Severity changes by severityPerDay, spread over each tick of a day.</summary>
    public class HediffComp_SeverityPerDay : HediffComp
    {
        public override void CompPostTick(ref float severityAdjustment) => severityAdjustment += ((HediffCompProperties_SeverityPerDay)props).severityPerDay / GenDate.TicksPerDay;
    }

    /// <summary>Makes its comps from the def's comp properties and removes itself when its severity reaches 0 through them.</summary>
    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake()
        {
            base.PostMake();
            comps = (def.comps ?? new List<HediffCompProperties>()).Select(p =>
            {
                var comp = (HediffComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                return comp;
            }).ToList();
        }

        public override bool ShouldRemove => comps.Count > 0 && Severity <= 0f;

        public override void Tick()
        {
            base.Tick();
            float adjust = 0f;
            foreach (HediffComp c in comps) c.CompPostTick(ref adjust);
            if (adjust != 0f) Severity += adjust;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                float severity = Severity;
                PostMake();
                Severity = severity;
            }
            foreach (HediffComp c in comps) c.CompExposeData();
        }
    }

    public class Hediff_Injury : HediffWithComps
    {
        private float tendQuality = -1f;
        public bool Bleeding => def.injuryProps != null && def.injuryProps.bleedRate > 0f && tendQuality < 0f;
        public override string Label => base.Label + (tendQuality >= 0f ? $" (tended {tendQuality:0.00})" : "");

        public void Tended(float quality, float maxQuality, int batchPosition = 0)
        {
            tendQuality = Math.Min(quality, maxQuality);
            Log.Print($"{pawn.LabelShort}'s {Label} on {Part?.Label ?? "body"} tended.");
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref tendQuality, "tendQuality", -1f);
        }
    }

    public class Hediff_MissingPart : HediffWithComps { }
    public class Hediff_AddedPart : HediffWithComps { }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();
        /// <summary>
        /// Here and in GetFirstHediffOfDef, mustBeVisible is ignored, so hidden hediffs count too;
        /// the game checks only visible ones when it is true.
        /// </summary>
        public bool HasHediff(HediffDef def, bool mustBeVisible = false) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
        /// <summary>
        /// Looks for a part whose def is named Brain, whereas the game looks for the part tagged as
        /// the consciousness source.
        /// </summary>
        public BodyPartRecord GetBrain() => pawn.RaceProps.body.AllParts.Find(p => p.def.defName == "Brain");
    }

    public class Pawn_HealthTracker
    {
        public Pawn pawn;
        public HediffSet hediffSet;
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; hediffSet = new HediffSet { pawn = pawn }; }

        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            // Every hediff is appended as a new entry: unlike the game, it is never merged into an
            // existing one of the same def and part, and the pawn is not checked for death
            // afterwards.
            hediff.pawn = pawn;
            if (part != null) hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
            Log.Print($"{pawn.LabelShort} gained {hediff.Label}{(hediff.Part != null ? " on " + hediff.Part.Label : "")}.");
        }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part, dinfo, result);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (!hediffSet.hediffs.Remove(hediff)) return;
            hediff.PostRemoved();
            Log.Print($"{pawn.LabelShort} lost {hediff.Label}.");
        }

        /// <summary>Removes the part's missing-part and injury hediffs, keeping added parts.</summary>
        public void RestorePart(BodyPartRecord part, Hediff diffException = null, bool checkStateChange = true)
        {
            // Only hediffs on this exact record are removed, not those on its child parts as in
            // the game, and checkStateChange is ignored.
            foreach (Hediff h in hediffSet.hediffs.Where(h => h.Part == part && h != diffException && !(h is Hediff_AddedPart) && (h is Hediff_MissingPart || h is Hediff_Injury)).ToList())
                RemoveHediff(h);
        }

        /// <summary>
        /// Empty in this stub; the game refreshes the pawn's health caches and state here.
        /// </summary>
        public void Notify_HediffChanged(Hediff hediff) { }

        public void HealthTick()
        {
            foreach (Hediff h in hediffSet.hediffs.ToList())
            {
                if (!hediffSet.hediffs.Contains(h)) continue;
                h.Tick();
                if (h.ShouldRemove) RemoveHediff(h);
            }
        }
    }

    public class DamageDef : Def
    {
        public HediffDef hediff;
    }

    public struct DamageInfo
    {
        private DamageDef def;
        private float amount, armorPenetration, angle;
        private Thing instigator;
        private BodyPartRecord hitPart;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null)
        {
            this.def = def; this.amount = amount; this.armorPenetration = armorPenetration; this.angle = angle; this.instigator = instigator; this.hitPart = hitPart;
        }

        public DamageDef Def => def;
        public float Amount => amount;
        public Thing Instigator => instigator;
        public BodyPartRecord HitPart => hitPart;
        public void SetAmount(float value) => amount = value;
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
        }
    }

    public class BodyPartDef : Def { }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public string Label => customLabel ?? def.label ?? def.defName;
    }

    public class BodyDef : Def
    {
        public List<BodyPartDef> parts = new List<BodyPartDef>();
        private List<BodyPartRecord> allParts;
        public List<BodyPartRecord> AllParts => allParts ??= parts.Select(d => new BodyPartRecord { def = d }).ToList();
    }
}

namespace RimWorld
{
    using Verse;

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class PawnCapacityDef : Def { }

    public class PawnCapacityModifier
    {
        public PawnCapacityDef capacity;
        public float offset;
    }

    public static class StatExtension
    {
        /// <summary>The base value, plus every hediff stage's offsets, times every stage's factors.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            float value = stat.defaultBaseValue;
            if (thing is Pawn pawn)
            {
                var stages = pawn.health.hediffSet.hediffs.Select(h => h.CurStage).Where(s => s != null).ToList();
                value += stages.SelectMany(s => s.statOffsets ?? new List<StatModifier>()).Where(m => m.stat == stat).Sum(m => m.value);
                foreach (StatModifier m in stages.SelectMany(s => s.statFactors ?? new List<StatModifier>()).Where(m => m.stat == stat)) value *= m.value;
            }
            return value;
        }
    }

    /// <summary>Brings a dead pawn back: its corpse gives way to the living pawn on the same cell.</summary>
    public static class ResurrectionUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            if (!pawn.Dead) return false;
            pawn.Resurrect();
            Messages.Message($"{pawn.LabelShort} has been resurrected.", pawn, MessageTypeDefOf.PositiveEvent);
            return true;
        }
    }

    public class ResurrectionParams { }
}
