// Stand-in of the game (things, maps, world, game, messages and letters): written from the mod's callers alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public float DistanceToSquared(IntVec3 b) => (this - b).LengthHorizontalSquared;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public List<Thing> GetThingList(Map map) { var c = this; return map.things.Where(t => t.Position == c).ToList(); }
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, 0f, z + 0.5f);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x}, {y}, {z})";
        public static IntVec3 FromString(string s) { var p = s.Trim('(', ')').Split(','); return new IntVec3(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2])); }
    }

    public static class GenRadial
    {
        /// <summary>Cells within the radius, nearest first.</summary>
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            var cells = new List<IntVec3>();
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0)) cells.Add(center + new IntVec3(dx, 0, dz));
            return cells.OrderBy(c => c.DistanceToSquared(center));
        }
    }

    public struct Rot4
    {
        private byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(rot & 3); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public override bool Equals(object o) => o is Rot4 r && r == this;
        public override int GetHashCode() => rotInt;
        public override string ToString() => new[] { "North", "East", "South", "West" }[rotInt];
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
        public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
    }

    public enum DestroyMode { Vanish, KillFinalize }

    public class Thing : IExposable
    {
        internal static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = -1;
        internal Map mapInt;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapInt;
        public Map MapHeld => mapInt ?? ParentHolder?.MapHeld;
        public Thing ParentHolder;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        /// <summary>
        /// Any thing on a map, or held by something that is, reports tile 0 here; RimWorld gives
        /// the world tile of that map.
        /// </summary>
        public int Tile => MapHeld != null ? 0 : -1;
        public virtual string Label => def.label ?? def.defName;
        public virtual string LabelShort => Label;
        public string LabelCap => Label.Length > 0 ? char.ToUpper(Label[0]) + Label.Substring(1) : Label;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual Color DrawColor => Color.white;

        public void SetFaction(Faction f) => factionInt = f;
        public virtual void PostMake() => thingIDNumber = nextId++;
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad) { mapInt = map; if (!map.things.Contains(this)) map.things.Add(this); }
        public virtual void DeSpawn() { mapInt?.things.Remove(this); mapInt = null; }
        /// <summary>
        /// Destroying here only despawns and sets the flag; RimWorld's Destroy also notifies the
        /// thing's comps.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish) { if (Spawned) DeSpawn(); destroyed = true; }
        public virtual void Tick() { }
        public virtual string GetInspectString() => "";

        /// <summary>
        /// This stub logs an absorbed hit, which RimWorld does not, and otherwise changes the thing
        /// only through an overridden ApplyDamage, whose base body is empty; RimWorld's TakeDamage
        /// runs the damage def's worker, which takes off hit points or adds injuries.
        /// </summary>
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            PreApplyDamage(ref dinfo, out bool absorbed);
            var result = new DamageWorker.DamageResult();
            if (absorbed) { Log.Print($"{LabelShort} absorbed {dinfo.Amount} {dinfo.Def.defName} damage."); return result; }
            ApplyDamage(dinfo, result);
            return result;
        }

        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) => absorbed = false;
        protected virtual void ApplyDamage(DamageInfo dinfo, DamageWorker.DamageResult result) { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            string faction = factionInt?.name;
            Scribe_Values.Look(ref faction, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                factionInt = Find.FactionManager?.Named(faction);
                nextId = Math.Max(nextId, thingIDNumber + 1);
            }
        }

        public override string ToString() => $"{LabelShort} (id {thingIDNumber})";
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void PostExposeData() { }
        public virtual string CompInspectStringExtra() => null;
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps;
        public List<ThingComp> AllComps => comps ?? (comps = new List<ThingComp>());

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties p in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.Initialize(p);
                comps.Add(comp);
            }
        }

        public override void PostMake() { base.PostMake(); InitializeComps(); }
        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

        public override string GetInspectString() => string.Join("\n", AllComps.Select(c => c.CompInspectStringExtra()).Where(s => !string.IsNullOrEmpty(s)));

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (ThingComp c in AllComps) c.PostExposeData();
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, false);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        /// <summary>Direct puts the thing on the cell; Near takes the closest in-bounds cell holding no other item or building.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            foreach (IntVec3 c in GenRadial.RadialCellsAround(center, mode == ThingPlaceMode.Direct ? 0f : 10f, true))
            {
                if (!c.InBounds(map) || (mode == ThingPlaceMode.Near && c.GetThingList(map).Any(t => !(t is Pawn)))) continue;
                GenSpawn.Spawn(thing, c, map);
                Log.Print($"{thing.LabelCap} (id {thing.thingIDNumber}) placed at {c}.");
                return true;
            }
            return false;
        }
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        public List<Thing> innerList = new List<Thing>();
        public int Count => innerList.Count;
        public bool TryAdd(Thing t) { if (t.Spawned) t.DeSpawn(); innerList.Add(t); return true; }
        public bool Remove(Thing t) => innerList.Remove(t);
        public void Clear() => innerList.Clear();
        public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Building : ThingWithComps
    {
        public virtual IEnumerable<Thing> HeldThings => Enumerable.Empty<Thing>();
    }

    public class Corpse : ThingWithComps
    {
        private Pawn innerPawn;
        public Pawn InnerPawn { get => innerPawn; set { innerPawn = value; value.ParentHolder = this; } }
        public override string Label => "corpse of " + innerPawn?.LabelShort;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerPawn, "innerPawn");
            if (innerPawn != null) InnerPawn = innerPawn;
        }
    }

    public class Map : IExposable
    {
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public List<Thing> things = new List<Thing>();
        public MapPawns mapPawns;
        public ListerThings listerThings;
        public ListerBuildings listerBuildings;

        public Map() { mapPawns = new MapPawns(this); listerThings = new ListerThings(this); listerBuildings = new ListerBuildings(this); }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Size, "size");
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (Thing t in things.ToList()) t.SpawnSetup(this, true);
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        /// <summary>Spawned pawns and the pawns that things on the map hold (corpses, buildings).</summary>
        public List<Pawn> AllPawns => AllPawnsSpawned.Concat(map.things.OfType<Corpse>().Select(c => c.InnerPawn))
            .Concat(map.things.OfType<Building>().SelectMany(b => b.HeldThings.OfType<Pawn>())).Where(p => p != null).ToList();
        public List<Pawn> SpawnedPawnsInFaction(Faction faction) => AllPawnsSpawned.Where(p => p.Faction == faction).ToList();
    }

    public class ListerThings
    {
        private readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> AllThings => map.things;
    }

    public class ListerBuildings
    {
        private readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        public List<Building> allBuildingsColonist => map.things.OfType<Building>().Where(b => b.Faction != null && b.Faction.IsPlayer).ToList();
    }

    public class GameComponent : IExposable
    {
        public virtual void ExposeData() { }
        public virtual void GameComponentTick() { }
    }

    /// <summary>A new game builds its GameComponents, and its world the WorldComponents, by reflection.</summary>
    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public World World;
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();

        public static Game NewGame()
        {
            var game = new Game();
            Current.Game = game;
            Thing.nextId = 1;
            game.factionManager.allFactions.AddRange(new[] { new Faction("Colony", true), new Faction("Mechanoids", false), new Faction("Pirates", false) });
            game.World = new World();
            game.FillComponents();
            game.Maps.Add(new Map());
            return game;
        }

        public void FillComponents()
        {
            components ??= new List<GameComponent>();
            foreach (Type t in Components.Subclasses(typeof(GameComponent)))
                if (!components.Any(c => c.GetType() == t)) components.Add((GameComponent)Activator.CreateInstance(t, this));
            World.FillComponents();
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            tickManager.ExposeData();
            Scribe_Collections.Look(ref factionManager.allFactions, "factions", LookMode.Deep);
            Scribe_Deep.Look(ref World, "world");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }
    }

    public static class Components
    {
        public static IEnumerable<Type> Subclasses(Type baseType) => GenTypes.AllTypes
            .Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && t != baseType);
    }

    public static class Current
    {
        public static Game Game;
    }

    public class TickManager
    {
        private int ticksGame;
        public int TicksGame => ticksGame;
        /// <summary>
        /// TicksAbs equals TicksGame in this stub; in RimWorld it adds the tick at which the game
        /// started, so hours and dates derived from it differ by that offset.
        /// </summary>
        public int TicksAbs => ticksGame;

        /// <summary>
        /// Every spawned thing ticks once per game tick here; RimWorld ticks a thing only as its
        /// def's ticker type says, at normal, rare or long intervals, and many things never tick.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (Map map in Find.Maps) foreach (Thing t in map.things.ToList()) if (t.Spawned) t.Tick();
            foreach (GameComponent c in Current.Game.components) c.GameComponentTick();
            foreach (WorldComponent c in Find.World.components) c.WorldComponentTick();
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGame, "ticksGame");
    }

    public class FactionManager
    {
        public List<Faction> allFactions = new List<Faction>();
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);
        public Faction Named(string name) => allFactions.FirstOrDefault(f => f.name == name);
    }

    public class CameraShaker
    {
        public void DoShake(float mag, int duration) => Log.Print($"[camera] shake {mag} for {duration} ticks");
    }

    public class CameraDriver
    {
        public CameraShaker shaker = new CameraShaker();
    }

    public class LetterStack
    {
        /// <summary>
        /// Letters are only printed and the look targets ignored; RimWorld adds the letter to the
        /// on-screen stack.
        /// </summary>
        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
            => Log.Print($"[letter:{textLetterDef.defName}] {label}: {text}");
    }

    public static class Find
    {
        public static List<Map> Maps => Current.Game?.Maps;
        /// <summary>
        /// The first map is taken as the current one here; in RimWorld it is the map being viewed.
        /// </summary>
        public static Map CurrentMap => Maps?.FirstOrDefault();
        public static World World => Current.Game?.World;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static CameraDriver CameraDriver { get; } = new CameraDriver();
        public static LetterStack LetterStack { get; } = new LetterStack();
    }

    public static class UI
    {
        /// <summary>
        /// The mouse cell is only what a caller stores in this field; RimWorld reads it from the
        /// mouse position on screen.
        /// </summary>
        public static IntVec3 mouseCell;
        public static IntVec3 MouseCell() => mouseCell;
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Cell = cell; Map = map; }
    }

    public class LookTargets
    {
        public Thing thing;
        public static implicit operator LookTargets(Thing t) => new LookTargets { thing = t };
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Print($"[message:{def.defName}] {text}");
        /// <summary>
        /// The look targets are dropped in this stub, so the message has no target to jump to, as
        /// it would in RimWorld.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);
    }

    public static class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef def, float scale = 1f) => Static(cell.ToVector3Shifted(), map, def, scale);
        public static void Static(Vector3 loc, Map map, FleckDef def, float scale = 1f) => Log.Print($"[fleck] {def.defName} at {loc} scale {scale:0.00}");
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000, TicksPerHour = 2500;
        public static int DaysPassed => Find.TickManager.TicksGame / TicksPerDay;
    }

    public static class GenLocalDate
    {
        /// <summary>
        /// Both overloads ignore the map or tile and count hours from tick zero; RimWorld shifts
        /// the hour by the tile's longitude.
        /// </summary>
        public static int HourOfDay(Map map) => Find.TickManager.TicksAbs / GenDate.TicksPerHour % 24;
        public static int HourOfDay(int tile) => Find.TickManager.TicksAbs / GenDate.TicksPerHour % 24;
    }
}

namespace RimWorld.Planet
{
    using Verse;

    public class WorldComponent : IExposable
    {
        public World world;
        public WorldComponent(World world) { this.world = world; }
        public virtual void ExposeData() { }
        public virtual void WorldComponentTick() { }
    }

    public class World : IExposable
    {
        public List<WorldComponent> components = new List<WorldComponent>();

        public void FillComponents()
        {
            components ??= new List<WorldComponent>();
            foreach (Type t in Components.Subclasses(typeof(WorldComponent)))
                if (!components.Any(c => c.GetType() == t)) components.Add((WorldComponent)Activator.CreateInstance(t, this));
        }

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
        public void ExposeData() => Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
    }
}

namespace RimWorld
{
    using Verse;

    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }
    public class FleckDef : Def { }
    public class SoundDef : Def { }

    public class Faction : IExposable
    {
        public string name;
        private bool isPlayer;
        public Ideo ideo = new Ideo();
        public Faction() { }
        public Faction(string name, bool isPlayer) { this.name = name; this.isPlayer = isPlayer; }
        public bool IsPlayer => isPlayer;
        public void ExposeData()
        {
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref isPlayer, "isPlayer");
            Scribe_Collections.Look(ref ideo.precepts, "precepts", LookMode.Def);
            ideo.precepts ??= new List<PreceptDef>();
        }
    }

    /// <summary>Holds a pawn during a scan; EjectContents leaves a subcore and the pawn beside it.</summary>
    public class Building_SubcoreScanner : Building
    {
        private Pawn occupant;
        public Pawn Occupant => occupant;
        public override IEnumerable<Thing> HeldThings => occupant != null ? new[] { occupant } : Enumerable.Empty<Thing>();

        public void Accept(Pawn pawn) { pawn.DeSpawn(); pawn.ParentHolder = this; occupant = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectContents()
        {
            if (occupant == null) return;
            GenPlace.TryPlaceThing(ThingMaker.MakeThing(ThingDef.Named("SubcoreRegular")), Position, Map, ThingPlaceMode.Near);
            occupant.ParentHolder = null;
            GenSpawn.Spawn(occupant, Position, Map);
            occupant = null;
        }

        public override void ExposeData() { base.ExposeData(); Scribe_Deep.Look(ref occupant, "occupant"); }
    }

    /// <summary>Holds its ingredients; forming makes a mechanoid that completing spawns beside it.</summary>
    public class Building_MechGestator : Building
    {
        private ThingOwner innerContainer = new ThingOwner();
        private Pawn gestatingMech;
        public Pawn GestatingMech => gestatingMech;
        public override IEnumerable<Thing> HeldThings => gestatingMech != null ? innerContainer.Append(gestatingMech) : innerContainer;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_StartForming()
        {
            gestatingMech = PawnGenerator.GeneratePawn(new PawnGenerationRequest(DefDatabase<PawnKindDef>.GetNamed("Mech_Lancer"), Faction));
            gestatingMech.ParentHolder = this;
            Log.Print($"{LabelCap} started forming {gestatingMech}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_FormingCompleted()
        {
            if (gestatingMech == null) return;
            innerContainer.Clear();
            gestatingMech.ParentHolder = null;
            GenSpawn.Spawn(gestatingMech, Position, Map);
            Log.Print($"{LabelCap} finished forming {gestatingMech}.");
            gestatingMech = null;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref innerContainer.innerList, "innerContainer", LookMode.Deep);
            innerContainer.innerList ??= new List<Thing>();
            Scribe_Deep.Look(ref gestatingMech, "gestatingMech");
        }
    }
}
