// Stand-in of the game (pawns and their trackers, mental states, thoughts, surgery, generation): written from the mod's callers alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class RaceProperties
    {
        public bool humanlike, mechanoid, animal;
        public BodyDef body;
        public bool Humanlike => humanlike;
        public bool IsMechanoid => mechanoid;
        public bool Animal => animal;
    }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = Vector2.one;
    }

    public class PawnKindLifeStage
    {
        public GraphicData bodyGraphicData = new GraphicData();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public PawnKindLifeStage lifeStage = new PawnKindLifeStage();
    }

    public class Pawn_AgeTracker
    {
        public Pawn pawn;
        public PawnKindLifeStage CurKindLifeStage => pawn.kindDef.lifeStage;
    }

    /// <summary>Lives while its pawn does; a dead pawn lies in a Corpse on the map until resurrected.</summary>
    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        private Name nameInt;
        private bool dead;
        public Pawn_HealthTracker health;
        public Pawn_StoryTracker story;
        public Pawn_SkillTracker skills;
        public Pawn_GeneTracker genes;
        public Pawn_RelationsTracker relations;
        public Pawn_InteractionsTracker interactions;
        public Pawn_MindState mindState;
        public Pawn_PsychicEntropyTracker psychicEntropy;
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_CarryTracker carryTracker = new Pawn_CarryTracker();
        public Pawn_MechanitorTracker mechanitor;
        public Pawn_WorkSettings workSettings = new Pawn_WorkSettings();
        public Pawn_AgeTracker ageTracker;
        public Pawn_DrawTracker Drawer;
        public Job CurJob { get; set; }

        public Name Name { get => nameInt; set => nameInt = value; }
        public RaceProperties RaceProps => def.race;
        /// <summary>
        /// Taken from the faction's ideo when Ideology is active, while in the game each pawn holds
        /// its own ideo through its ideo tracker.
        /// </summary>
        public Ideo Ideo => ModsConfig.IdeologyActive ? Faction?.ideo : null;
        public bool Dead => dead;
        public bool InMentalState => mindState.mentalStateHandler.CurState != null;
        public Corpse Corpse => ParentHolder as Corpse;
        public override string Label => nameInt?.ToStringFull ?? kindDef?.label ?? def.label;
        public override string LabelShort => nameInt?.ToStringShort ?? kindDef?.label ?? def.label;

        public Pawn() { MakeTrackers(); }

        private void MakeTrackers()
        {
            health = new Pawn_HealthTracker(this);
            story = new Pawn_StoryTracker();
            skills = new Pawn_SkillTracker();
            relations = new Pawn_RelationsTracker(this);
            interactions = new Pawn_InteractionsTracker(this);
            mindState = new Pawn_MindState(this);
            psychicEntropy = new Pawn_PsychicEntropyTracker(this);
            ageTracker = new Pawn_AgeTracker { pawn = this };
            Drawer = new Pawn_DrawTracker(this);
        }

        /// <summary>Offset by the pawn id, so pawns do not all run their interval work on the same tick.</summary>
        public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + thingIDNumber) % interval == 0;

        public override void Tick()
        {
            if (dead) return;
            health.HealthTick();
            mindState.mentalStateHandler.MentalStateTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) => absorbed = false;

        /// <summary>Damage becomes an injury of the damage def's hediff; 100 severity of injuries kills.</summary>
        protected override void ApplyDamage(DamageInfo dinfo, DamageWorker.DamageResult result)
        {
            if (dead || dinfo.Def.hediff == null) return;
            BodyPartRecord part = dinfo.HitPart ?? RaceProps.body.AllParts.RandomElement();
            Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, this, part);
            injury.Severity = dinfo.Amount;
            result.totalDamageDealt = dinfo.Amount;
            Log.Print($"{LabelShort} took {dinfo.Amount} {dinfo.Def.defName} damage{(dinfo.Instigator != null ? " from " + dinfo.Instigator.LabelShort : "")}.");
            health.AddHediff(injury, part, dinfo);
            if (health.hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity) >= 100f) Kill(dinfo);
        }

        /// <summary>
        /// exactCulprit is ignored, and the corpse is always made from the def named Corpse rather
        /// than from the race's own corpse def as in the game.
        /// </summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (dead) return;
            dead = true;
            mindState.mentalStateHandler.Reset();
            Map map = Map;
            IntVec3 cell = Position;
            Corpse corpse = null;
            if (map != null)
            {
                DeSpawn();
                corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
                corpse.InnerPawn = this;
                GenSpawn.Spawn(corpse, cell, map);
            }
            Messages.Message($"{LabelShort} has died.", (Thing)corpse ?? this, MessageTypeDefOf.NegativeEvent);
        }

        public void Resurrect()
        {
            dead = false;
            if (Corpse is Corpse corpse)
            {
                IntVec3 cell = corpse.Position;
                Map map = corpse.MapHeld;
                corpse.Destroy();
                ParentHolder = null;
                if (map != null) GenSpawn.Spawn(this, cell, map);
            }
        }

        public void Notify_DisabledWorkTypesChanged() { }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Deep.Look(ref nameInt, "name");
            Scribe_Values.Look(ref dead, "dead");
            if (Scribe.mode == LoadSaveMode.LoadingVars) MakeTrackers();
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            health.hediffSet.hediffs ??= new List<Hediff>();
            foreach (Hediff h in health.hediffSet.hediffs) { h.pawn = this; h.Part = RaceProps.body.AllParts.Find(p => p.Label == h.loadedPartLabel) ?? h.Part; }
            story.ExposeData();
            skills.ExposeData();
            bool hasGenes = genes != null;
            Scribe_Values.Look(ref hasGenes, "hasGenes");
            if (hasGenes) { genes ??= new Pawn_GeneTracker(); genes.ExposeData(); }
            bool isMechanitor = mechanitor != null;
            Scribe_Values.Look(ref isMechanitor, "mechanitor");
            if (isMechanitor) mechanitor ??= new Pawn_MechanitorTracker();
            relations.ExposeData();
            mindState.mentalStateHandler.ExposeData();
            psychicEntropy.ExposeData();
            JobDef jobDef = CurJob?.def;
            Scribe_Defs.Look(ref jobDef, "curJob");
            if (Scribe.mode == LoadSaveMode.LoadingVars) CurJob = jobDef == null ? null : new Job(jobDef);
        }
    }

    public class Pawn_MechanitorTracker { }
    public class Pawn_WorkSettings { public void Notify_UseWorkPrioritiesChanged() { } }
    public class Pawn_InventoryTracker { public ThingOwner innerContainer = new ThingOwner(); }
    public class Pawn_CarryTracker { public Thing CarriedThing; }
}

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
        public Job(JobDef def) { this.def = def; }
    }

    public class MentalState
    {
        public MentalStateDef def;
        public Pawn pawn;
        public int age;
    }

    /// <summary>Holds one mental state, which ends by itself after its def's durationTicks.</summary>
    public class MentalStateHandler
    {
        private readonly Pawn pawn;
        private MentalState curStateInt;
        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }
        public MentalState CurState => curStateInt;

        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false, bool causedByMood = false,
            Pawn otherPawn = null, bool transitionSilently = false, bool causedByDamage = false, bool causedByPsycast = false)
        {
            if (pawn.Dead || (curStateInt != null && !forced)) return false;
            curStateInt = new MentalState { def = stateDef, pawn = pawn };
            if (!transitionSilently) Messages.Message($"{pawn.LabelShort} is in a mental state: {stateDef.label ?? stateDef.defName}{(reason != null ? " (" + reason + ")" : "")}.", pawn, MessageTypeDefOf.NegativeEvent);
            return true;
        }

        public void Reset() => curStateInt = null;

        public void MentalStateTick()
        {
            // The state ends exactly at durationTicks, and one with 0 or less lasts until Reset;
            // the game's mental states recover between minimum and maximum tick bounds instead.
            if (curStateInt == null || curStateInt.def.durationTicks <= 0 || ++curStateInt.age < curStateInt.def.durationTicks) return;
            Messages.Message($"{pawn.LabelShort} is no longer in a mental state: {curStateInt.def.label ?? curStateInt.def.defName}.", pawn, MessageTypeDefOf.NeutralEvent);
            curStateInt = null;
        }

        public void ExposeData()
        {
            MentalStateDef def = curStateInt?.def;
            int age = curStateInt?.age ?? 0;
            Scribe_Defs.Look(ref def, "mentalState");
            Scribe_Values.Look(ref age, "mentalStateAge");
            if (Scribe.mode == LoadSaveMode.LoadingVars) curStateInt = def == null ? null : new MentalState { def = def, pawn = pawn, age = age };
        }
    }

    public class Pawn_MindState
    {
        public MentalStateHandler mentalStateHandler;
        public Pawn_MindState(Pawn pawn) { mentalStateHandler = new MentalStateHandler(pawn); }
    }
}

namespace RimWorld
{
    using Verse;

    public class TraitDef : Def { public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>(); }
    public class TraitDegreeData { public int degree; public string label; }
    public class BackstoryDef : Def { }
    public class SkillDef : Def { }
    public class GeneDef : Def { }
    public class JobDef : Def { }
    public class PreceptDef : Def
    {
        public List<PreceptComp> comps = new List<PreceptComp>();
    }

    public class PreceptComp { }

    public class PreceptComp_SituationalThought : PreceptComp
    {
        public ThoughtDef thought;
    }

    public class InteractionDef : Def
    {
        public float socialFightBaseChance;
    }

    public class MentalStateDef : Def
    {
        public int durationTicks;
    }

    public class Trait : IExposable
    {
        public TraitDef def;
        public int degree;
        public bool forced;
        public Trait() { }
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; this.forced = forced; }
        public string Label => def.degreeDatas.Find(d => d.degree == degree)?.label ?? def.label ?? def.defName;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref degree, "degree");
            Scribe_Values.Look(ref forced, "forced");
        }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public void GainTrait(Trait trait, bool suppressConflicts = false) { if (!HasTrait(trait.def)) allTraits.Add(trait); }
        public void RemoveTrait(Trait trait, bool unsuppressConflicts = false) => allTraits.Remove(trait);
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
    }

    public class Pawn_StoryTracker
    {
        private BackstoryDef childhood;
        public TraitSet traits = new TraitSet();
        public BackstoryDef Childhood { get => childhood; set => childhood = value; }
        public void ExposeData()
        {
            Scribe_Defs.Look(ref childhood, "childhood");
            Scribe_Collections.Look(ref traits.allTraits, "traits", LookMode.Deep);
            traits.allTraits ??= new List<Trait>();
        }
    }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        private int levelInt;
        public float xpSinceLastLevel;
        public bool disabled;
        public int Level { get => levelInt; set => levelInt = Mathf.RoundToInt(Mathf.Clamp(value, 0, 20)); }
        public bool TotallyDisabled => disabled;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref xpSinceLastLevel, "xpSinceLastLevel");
            Scribe_Values.Look(ref disabled, "disabled");
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList();
        public SkillRecord GetSkill(SkillDef def) => skills.Find(s => s.def == def);
        public void Notify_SkillDisablesChanged() { }
        public void DirtyAptitudes() { }
        public void ExposeData()
        {
            Scribe_Collections.Look(ref skills, "skills", LookMode.Deep);
            skills ??= new List<SkillRecord>();
        }
    }

    public class Gene
    {
        public GeneDef def;
        public bool xenogene;
    }

    public class Pawn_GeneTracker
    {
        private List<Gene> genes = new List<Gene>();
        public List<Gene> GenesListForReading => genes;
        public Gene GetGene(GeneDef def) => genes.Find(g => g.def == def);
        /// <summary>
        /// Gene has no active flag here, so any added gene counts while Biotech is on; the game
        /// skips genes that are overridden.
        /// </summary>
        public bool HasActiveGene(GeneDef def) => ModsConfig.BiotechActive && GetGene(def) != null;
        public Gene AddGene(GeneDef def, bool xenogene)
        {
            var gene = new Gene { def = def, xenogene = xenogene };
            genes.Add(gene);
            return gene;
        }
        public void ExposeData()
        {
            List<GeneDef> defs = genes.Select(g => g.def).ToList();
            Scribe_Collections.Look(ref defs, "genes", LookMode.Def);
            // Only the defs are saved, so every loaded gene comes back with xenogene false, unlike
            // the game, which saves whole genes.
            if (Scribe.mode == LoadSaveMode.LoadingVars) genes = (defs ?? new List<GeneDef>()).Select(d => new Gene { def = d }).ToList();
        }
    }

    /// <summary>Opinions are set by the player per other pawn; unset opinions are 0.</summary>
    public class Pawn_RelationsTracker
    {
        private Pawn pawn;
        private Dictionary<int, int> opinions = new Dictionary<int, int>();
        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OpinionOf(Pawn other) => opinions.TryGetValue(other.thingIDNumber, out int o) ? o : 0;

        public void SetOpinion(Pawn other, int value) => opinions[other.thingIDNumber] = value;

        public void ClearAllRelations()
        {
            opinions.Clear();
            Log.Print($"{pawn.LabelShort} has no relations left.");
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref opinions, "opinions", LookMode.Value, LookMode.Value);
            opinions ??= new Dictionary<int, int>();
        }
    }

    public class Pawn_InteractionsTracker
    {
        private Pawn pawn;
        public Pawn_InteractionsTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>The interaction's base chance, up to three times that as this pawn's opinion of the initiator falls to -100.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float SocialFightChance(InteractionDef interaction, Pawn initiator)
        {
            if (!pawn.RaceProps.Humanlike || !initiator.RaceProps.Humanlike || pawn.Dead || initiator.Dead) return 0f;
            return interaction.socialFightBaseChance * Mathf.Lerp(1f, 3f, -pawn.relations.OpinionOf(initiator) / 100f);
        }
    }

    public class Pawn_PsychicEntropyTracker
    {
        private float currentPsyfocus = 0.5f;
        public Pawn Pawn { get; }
        public Pawn_PsychicEntropyTracker(Pawn pawn) { Pawn = pawn; }
        public float CurrentPsyfocus => currentPsyfocus;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OffsetPsyfocusDirectly(float offset) => currentPsyfocus = Mathf.Clamp01(currentPsyfocus + offset);

        public void ExposeData() => Scribe_Values.Look(ref currentPsyfocus, "psyfocus", 0.5f);
    }

    public class MentalBreakDef : Def
    {
        public MentalStateDef mentalState;
        public Type workerClass = typeof(MentalBreakWorker);
        private MentalBreakWorker worker;
        public MentalBreakWorker Worker => worker ??= MakeWorker();
        private MentalBreakWorker MakeWorker() { var w = (MentalBreakWorker)Activator.CreateInstance(workerClass); w.def = this; return w; }
    }

    public class MentalBreakWorker
    {
        public MentalBreakDef def;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStart(Pawn pawn, string reason, bool causedByMood)
            => pawn.mindState.mentalStateHandler.TryStartMentalState(def.mentalState, reason, false, false, causedByMood);
    }

    public class ThoughtStage
    {
        public string label;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type workerClass = typeof(ThoughtWorker);
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;
        public ThoughtWorker Worker => worker ??= MakeWorker();
        private ThoughtWorker MakeWorker() { var w = (ThoughtWorker)Activator.CreateInstance(workerClass); w.def = this; return w; }
    }

    public struct ThoughtState
    {
        private int stageIndex;
        public bool Active => stageIndex >= 0;
        public int StageIndex => stageIndex;
        public static ThoughtState Inactive => new ThoughtState { stageIndex = -1 };
        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { stageIndex = stageIndex };
        public static implicit operator ThoughtState(bool value) => value ? ActiveAtStage(0) : Inactive;
    }

    public class ThoughtWorker
    {
        public ThoughtDef def;
        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);
        protected virtual ThoughtState CurrentStateInternal(Pawn p) => ThoughtState.Inactive;
    }

    /// <summary>Only a pawn whose ideo holds a precept that lists this thought among its comps can have it.</summary>
    public abstract class ThoughtWorker_Precept : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p) =>
            p.Ideo != null && p.Ideo.precepts.Any(pr => pr.comps.OfType<PreceptComp_SituationalThought>().Any(c => c.thought == def)) ? ShouldHaveThought(p) : ThoughtState.Inactive;
        protected abstract ThoughtState ShouldHaveThought(Pawn p);
    }

    public class Ideo
    {
        public List<PreceptDef> precepts = new List<PreceptDef>();
        public bool HasPrecept(PreceptDef precept) => precepts.Contains(precept);
    }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public List<ThingDef> recipeUsers;
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public ThingFilter fixedIngredientFilter;
        public float workAmount;
        public SkillDef workSkill;
        public bool targetsBodyPart;
        public List<BodyPartDef> appliedOnFixedBodyParts = new List<BodyPartDef>();
        private RecipeWorker worker;
        public RecipeWorker Worker => worker ??= MakeWorker();
        private RecipeWorker MakeWorker() { var w = (RecipeWorker)Activator.CreateInstance(workerClass); w.recipe = this; return w; }
    }

    public class ThingCategoryDef : Def { }

    public class ThingFilter
    {
        public List<ThingDef> thingDefs;
        public List<ThingCategoryDef> categories;
    }

    public class IngredientCount
    {
        public ThingFilter filter;
        public float count;
    }

    public class RecipeWorker
    {
        public RecipeDef recipe;
        public virtual IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
            => pawn.RaceProps.body.AllParts.Where(p => recipe.appliedOnFixedBodyParts.Contains(p.def));
        public virtual void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }
        public virtual void Notify_IterationCompleted(Pawn billDoer, List<Thing> ingredients) { }
    }

    public class Recipe_Surgery : RecipeWorker
    {
        /// <summary>Succeeds with 50% plus 2.5% per Medicine level; a failure is announced and reported as true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal bool CheckSurgeryFail(Pawn surgeon, Pawn patient, List<Thing> ingredients, BodyPartRecord part, Bill bill)
        {
            float success = Mathf.Clamp01(0.5f + 0.025f * (surgeon.skills.GetSkill(SkillDefOf.Medicine)?.Level ?? 0));
            if (Rand.Value <= success) return false;
            Messages.Message($"{surgeon.LabelShort} failed the {recipe.label ?? recipe.defName} on {patient.LabelShort}.", patient, MessageTypeDefOf.NegativeEvent);
            return true;
        }
    }

    /// <summary>A bill runs one iteration: a surgery on a patient's first allowed part, or a work iteration on the ingredients.</summary>
    public class Bill
    {
        public RecipeDef recipe;
        public Bill(RecipeDef recipe) { this.recipe = recipe; }

        public void DoIteration(Pawn billDoer, Pawn patient, List<Thing> ingredients)
        {
            RecipeWorker worker = recipe.Worker;
            if (patient == null) { worker.Notify_IterationCompleted(billDoer, ingredients); return; }
            worker.ApplyOnPawn(patient, worker.GetPartsToApplyOn(patient, recipe).FirstOrDefault(), billDoer, ingredients, this);
        }
    }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null) { KindDef = kind; Faction = faction; }
    }

    /// <summary>Humanlikes get a name, a childhood, random skills and a trait; mechanoids a numbered name.</summary>
    public static class PawnGenerator
    {
        private static readonly string[] First = { "Ada", "Bram", "Cora", "Dmitri", "Esme", "Finn", "Greta", "Hugo", "Iris", "Jonas" };
        private static readonly string[] Last = { "Vale", "Marsh", "Kestrel", "Holt", "Brandt" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.SetFaction(request.Faction);
            if (pawn.RaceProps.Humanlike)
            {
                string first = First.RandomElement();
                pawn.Name = new NameTriple(first, first, Last.RandomElement());
                pawn.story.Childhood = DefDatabase<BackstoryDef>.AllDefsListForReading.RandomElement();
                foreach (SkillRecord s in pawn.skills.skills) s.Level = Rand.RangeInclusive(0, 10);
                TraitDef trait = DefDatabase<TraitDef>.AllDefsListForReading.Where(t => t != TraitDefOf.Psychopath && t != TraitDefOf.Bloodlust).ToList().RandomElement();
                if (trait != null) pawn.story.traits.GainTrait(new Trait(trait));
                pawn.genes = new Pawn_GeneTracker();
            }
            else pawn.Name = new NameSingle($"{request.KindDef.label ?? request.KindDef.defName} {pawn.thingIDNumber}", true);
            return pawn;
        }
    }

    public class PlaySettings
    {
        /// <summary>The toggles row under the map; the stand-in draws nothing of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPlaySettingsGlobalControls(WidgetRow row, bool worldView) { }
    }

    public class WidgetRow { }
}
