// Stand-in of the game executable: starts the mod, then runs the player's typed commands line by line and prints what a player would see.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace StandInGame
{
    /// <summary>
    /// Main reads options, calls Loader.Start and feeds each console line to Run until end of input
    /// or quit. Run rejects most commands while no game exists and prints any thrown exception as a
    /// line starting with '!', unwrapping reflection's TargetInvocationException. Do dispatches
    /// each command to direct calls on game objects, using P and T to find pawns and things on the
    /// current map by id or short name.
    /// </summary>
    public static class Program
    {
        public const string Help = @"Commands (a pawn is named by its short name or id, a thing by its id):
  newgame | save <file> | load <file> | tick <n> | seed <n> | roll <v> [v...] | quit
  spawn <kind> <x> <z> [faction] | generate [kind] | pawns | things | defs [prefix]
  pawn <p> | stat <p> <stat> | job <p> <job|none> | thoughts <p> | render <p> [North|East|South|West]
  gene <p> <gene> | trait <p> <trait> [degree] | skill <p> <skill> <level> | hediff <p> <hediff> [severity] [part] | unhediff <p> <hediff> | precept <precept>
  break <p> [mood] | hit <p> <damage> <amount> [instigator] | fight <a> <b> | fightchance <a> <b>
  opinion <a> <b> [value] | psyfocus <p> <offset> | kill <p> | resurrect <p>
  bill <recipe> <doer> <patient|-> [thing ids] | place <thing> <x> <z> | inspect <id>
  scan <p> <x> <z> | gestator <x> <z> [thing ids] | form <id> | complete <id>
  settings | settings click <label> | settings slide <value> | settings close
  debug | debug <n> [p | x z] | mods | mod <packageId> on|off | dlc <biotech|ideology|anomaly|royalty> on|off
  call <Type.Member> [args]";

        private static readonly Dictionary<string, string> DlcIds = new Dictionary<string, string>
        {
            ["biotech"] = "ludeon.rimworld.biotech", ["ideology"] = "ludeon.rimworld.ideology",
            ["anomaly"] = "ludeon.rimworld.anomaly", ["royalty"] = "ludeon.rimworld.royalty"
        };

        public static int Main(string[] args)
        {
            string modRoot = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mod") modRoot = args[++i];
                else if (args[i] == "--config") LoadedModManager.ConfigFolder = args[++i];
                else if (args[i].StartsWith("--no-") && DlcIds.ContainsKey(args[i].Substring(5))) SetDlc(args[i].Substring(5), false);
                else { Console.WriteLine("Options: [--mod <dir>] [--config <dir>] [--no-biotech] [--no-ideology] [--no-anomaly] [--no-royalty]"); return 1; }
            }
            Loader.Start(modRoot);
            Log.Print("Type 'help' for commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                Run(line);
            }
            return 0;
        }

        public static void SetDlc(string name, bool on)
        {
            typeof(ModsConfig).GetField(char.ToUpper(name[0]) + name.Substring(1) + "Active").SetValue(null, on);
            if (on) ModsConfig.ActiveModIds.Add(DlcIds[name]); else ModsConfig.ActiveModIds.Remove(DlcIds[name]);
        }

        /// <summary>Runs one typed command; a mistake is reported and the game goes on.</summary>
        public static void Run(string line)
        {
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            Log.Print("> " + line.Trim());
            try
            {
                if (a[0] != "help" && a[0] != "newgame" && a[0] != "load" && a[0] != "seed" && a[0] != "roll" && a[0] != "settings"
                    && a[0] != "mods" && a[0] != "mod" && a[0] != "dlc" && a[0] != "defs" && a[0] != "call" && Current.Game == null)
                    throw new InvalidOperationException("no game: type newgame or load <file>");
                Do(a);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Log.Print("! " + (e is TargetInvocationException t ? t.InnerException : e).Message);
            }
        }

        private static Map Map => Find.CurrentMap;
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static IntVec3 Cell(string x, string z) => new IntVec3(Int(x), 0, Int(z));
        private static T Def<T>(string name) where T : Def => DefDatabase<T>.GetNamedSilentFail(name) ?? throw new ArgumentException($"no {typeof(T).Name} named {name}");

        private static IEnumerable<Thing> AllThings => Map.things.Concat(Map.things.OfType<Corpse>().Select(c => (Thing)c.InnerPawn))
            .Concat(Map.things.OfType<Building>().SelectMany(b => b.HeldThings));

        public static Pawn P(string key) => Map.mapPawns.AllPawns.FirstOrDefault(p => p.thingIDNumber.ToString() == key
            || string.Equals(p.LabelShort, key, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no pawn " + key);

        public static Thing T(string id) => AllThings.FirstOrDefault(t => t?.thingIDNumber.ToString() == id) ?? throw new ArgumentException("no thing " + id);

        private static Mod SettingsMod => LoadedModManager.RunningMods.First(m => m.SettingsCategory() != "");

        private static void Do(string[] a)
        {
            switch (a[0])
            {
                case "help": Log.Print(Help); break;
                case "newgame": Verse.Game.NewGame(); Log.Print("New game: a 50x50 map, factions " + string.Join(", ", Find.FactionManager.allFactions.Select(f => f.name))); break;
                case "seed": Rand.Seed = Int(a[1]); break;
                case "roll": Rand.Queued.Clear(); foreach (string v in a.Skip(1)) Rand.Queued.Enqueue(Float(v)); break;
                case "tick":
                    for (int i = 0, n = Int(a[1]); i < n; i++) Find.TickManager.DoSingleTick();
                    Log.Print($"Tick {Find.TickManager.TicksGame} (hour {GenLocalDate.HourOfDay(Map)}).");
                    break;
                case "spawn":
                {
                    Faction faction = a.Length > 4 ? Find.FactionManager.Named(a[4]) : null;
                    PawnKindDef kind = Def<PawnKindDef>(a[1]);
                    faction ??= kind.race.race.IsMechanoid ? Find.FactionManager.Named("Mechanoids") : Find.FactionManager.OfPlayer;
                    Pawn p = PawnGenerator.GeneratePawn(new PawnGenerationRequest(kind, faction));
                    GenSpawn.Spawn(p, Cell(a[2], a[3]), Map);
                    Log.Print($"Spawned {p.Label} (id {p.thingIDNumber}) of {faction.name} at {p.Position}.");
                    break;
                }
                case "generate":
                    foreach (string l in Describe(PawnGenerator.GeneratePawn(new PawnGenerationRequest(Def<PawnKindDef>(a.Length > 1 ? a[1] : "Colonist"), Find.FactionManager.OfPlayer)))) Log.Print(l);
                    break;
                case "pawns": foreach (Pawn p in Map.mapPawns.AllPawns) Log.Print($"{p.thingIDNumber}: {p.Label} at {(p.Spawned ? p.Position : p.ParentHolder?.Position)}{(p.Dead ? " (dead)" : "")}"); break;
                case "things": foreach (Thing t in Map.things) Log.Print($"{t.thingIDNumber}: {t.LabelCap} ({t.def.defName}) at {t.Position}"); break;
                case "defs":
                    foreach (Def d in Loader.Defs.Where(d => a.Length < 2 || d.defName.StartsWith(a[1])))
                        Log.Print($"{d.GetType().Name} {d.defName}" + ClassOf(d));
                    break;
                case "pawn": foreach (string l in Describe(P(a[1]))) Log.Print(l); break;
                case "stat": Log.Print($"{P(a[1]).LabelShort} {a[2]}: {P(a[1]).GetStatValue(Def<StatDef>(a[2])).ToString("0.###", CultureInfo.InvariantCulture)}"); break;
                case "job": P(a[1]).CurJob = a[2] == "none" ? null : new Job(Def<JobDef>(a[2])); Log.Print($"{P(a[1]).LabelShort} is doing {P(a[1]).CurJob?.def.defName ?? "nothing"}."); break;
                case "gene": P(a[1]).genes.AddGene(Def<GeneDef>(a[2]), true); Log.Print($"{P(a[1]).LabelShort} has gene {a[2]}."); break;
                case "skill": P(a[1]).skills.GetSkill(Def<SkillDef>(a[2])).Level = Int(a[3]); Log.Print($"{P(a[1]).LabelShort}'s {a[2]} is {P(a[1]).skills.GetSkill(Def<SkillDef>(a[2])).Level}."); break;
                case "trait": P(a[1]).story.traits.GainTrait(new Trait(Def<TraitDef>(a[2]), a.Length > 3 ? Int(a[3]) : 0)); Log.Print($"{P(a[1]).LabelShort} has trait {a[2]}."); break;
                case "hediff":
                {
                    Hediff h = HediffMaker.MakeHediff(Def<HediffDef>(a[2]), P(a[1]), a.Length > 4 ? P(a[1]).RaceProps.body.AllParts.Find(p => p.Label == a[4]) ?? throw new ArgumentException("no such part") : null);
                    if (a.Length > 3) h.Severity = Float(a[3]);
                    P(a[1]).health.AddHediff(h);
                    break;
                }
                case "unhediff": P(a[1]).health.RemoveHediff(P(a[1]).health.hediffSet.GetFirstHediffOfDef(Def<HediffDef>(a[2])) ?? throw new ArgumentException("no such hediff")); break;
                case "precept": Find.FactionManager.OfPlayer.ideo.precepts.Add(Def<PreceptDef>(a[1])); Log.Print($"The colony's ideo holds {a[1]}."); break;
                case "break":
                {
                    // This always takes the first MentalBreakDef, while the game chooses a break
                    // by mood threshold and weighted commonality.
                    MentalBreakDef breakDef = DefDatabase<MentalBreakDef>.AllDefsListForReading.First();
                    bool started = breakDef.Worker.TryStart(P(a[1]), "mental break", a.Length > 2 && a[2] == "mood");
                    Log.Print($"{breakDef.defName} break {(started ? "started" : "did not start")}.");
                    break;
                }
                case "hit":
                    P(a[1]).TakeDamage(new DamageInfo(Def<DamageDef>(a[2]), Float(a[3]), 0f, -1f, a.Length > 4 ? P(a[4]) : null));
                    break;
                case "fight":
                {
                    MentalStateDef fight = Def<MentalStateDef>("SocialFight");
                    P(a[1]).mindState.mentalStateHandler.TryStartMentalState(fight, null, true, otherPawn: P(a[2]));
                    P(a[2]).mindState.mentalStateHandler.TryStartMentalState(fight, null, true, otherPawn: P(a[1]));
                    // The opening 5 points of blunt damage are dealt here at once, which the game
                    // does not do when a social fight starts.
                    P(a[2]).TakeDamage(new DamageInfo(DamageDefOf.Blunt, 5f, 0f, -1f, P(a[1])));
                    break;
                }
                case "fightchance": Log.Print($"Social fight chance of {P(a[2]).LabelShort} insulted by {P(a[1]).LabelShort}: {P(a[2]).interactions.SocialFightChance(Def<InteractionDef>("Insult"), P(a[1])).ToString("0.####", CultureInfo.InvariantCulture)}"); break;
                case "opinion":
                    if (a.Length > 3) P(a[1]).relations.SetOpinion(P(a[2]), Int(a[3]));
                    Log.Print($"Opinion of {P(a[1]).LabelShort} about {P(a[2]).LabelShort}: {P(a[1]).relations.OpinionOf(P(a[2]))}");
                    break;
                case "psyfocus":
                    P(a[1]).psychicEntropy.OffsetPsyfocusDirectly(Float(a[2]));
                    Log.Print($"{P(a[1]).LabelShort} psyfocus: {P(a[1]).psychicEntropy.CurrentPsyfocus.ToString("0.###", CultureInfo.InvariantCulture)}");
                    break;
                case "thoughts":
                    foreach (ThoughtDef d in DefDatabase<ThoughtDef>.AllDefs)
                    {
                        ThoughtState s = d.Worker.CurrentState(P(a[1]));
                        if (s.Active) Log.Print($"{P(a[1]).LabelShort} thinks: {d.stages[s.StageIndex].label ?? d.label} ({d.stages[s.StageIndex].baseMoodEffect:+0;-0})");
                    }
                    break;
                case "kill": P(a[1]).Kill(null); break;
                case "resurrect": Log.Print($"Resurrection {(ResurrectionUtility.TryResurrect(P(a[1])) ? "succeeded" : "failed")}."); break;
                case "bill":
                {
                    List<Thing> ingredients = a.Skip(4).Select(T).ToList();
                    new Bill(Def<RecipeDef>(a[1])).DoIteration(P(a[2]), a[3] == "-" ? null : P(a[3]), ingredients);
                    break;
                }
                case "place": GenPlace.TryPlaceThing(ThingMaker.MakeThing(Def<ThingDef>(a[1])), Cell(a[2], a[3]), Map, ThingPlaceMode.Near); break;
                case "inspect":
                {
                    Thing t = T(a[1]);
                    Log.Print($"{t.LabelCap} (id {t.thingIDNumber}) colour {t.DrawColor}");
                    foreach (string l in t.GetInspectString().Split('\n').Where(l => l.Length > 0)) Log.Print("  " + l);
                    break;
                }
                case "scan":
                {
                    var scanner = (Building_SubcoreScanner)Build("SubcoreScanner", a[2], a[3]);
                    scanner.Accept(P(a[1]));
                    Log.Print($"{P(a[1]).LabelShort} is scanned in {scanner.LabelCap} (id {scanner.thingIDNumber}).");
                    scanner.EjectContents();
                    break;
                }
                case "gestator":
                {
                    var gestator = (Building_MechGestator)Build("MechGestator", a[1], a[2]);
                    foreach (Thing t in a.Skip(3).Select(T).ToList()) gestator.GetDirectlyHeldThings().TryAdd(t);
                    Log.Print($"{gestator.LabelCap} (id {gestator.thingIDNumber}) at {gestator.Position} holds {string.Join(", ", gestator.GetDirectlyHeldThings().Select(t => t.Label))}.");
                    break;
                }
                case "form": ((Building_MechGestator)T(a[1])).Notify_StartForming(); break;
                case "complete": ((Building_MechGestator)T(a[1])).Notify_FormingCompleted(); break;
                case "render":
                    foreach (string l in P(a[1]).Drawer.renderer.renderTree.Describe(a.Length > 2 ? new Rot4(Array.IndexOf(new[] { "North", "East", "South", "West" }, a[2])) : Rot4.South)) Log.Print(l);
                    break;
                case "save": Scribe.SaveFile(a[1], "savegame", Current.Game); Log.Print($"Saved the game to {a[1]}."); break;
                case "load":
                {
                    var game = new Verse.Game { Maps = null, World = null, components = null };
                    Current.Game = game;
                    Scribe.LoadFile(a[1], game);
                    game.FillComponents();
                    Log.Print($"Loaded the game from {a[1]} at tick {Find.TickManager.TicksGame}.");
                    break;
                }
                case "settings":
                    if (a.Length > 1 && a[1] == "close") { SettingsMod.WriteSettings(); Log.Print("Settings closed and saved."); break; }
                    if (a.Length > 2 && a[1] == "click") UIInput.PendingClicks.Add(string.Join(" ", a.Skip(2)));
                    if (a.Length > 2 && a[1] == "slide") UIInput.PendingSlider = Float(a[2]);
                    // The settings window is drawn once per command, with clicks and slider values
                    // queued as text in UIInput, instead of through Unity's immediate-mode GUI
                    // every frame.
                    SettingsMod.DoSettingsWindowContents(new Rect(0f, 0f, 300f, 400f));
                    if (UIInput.PendingClicks.Count > 0) { Log.Print("! no control " + string.Join(", ", UIInput.PendingClicks)); UIInput.PendingClicks.Clear(); }
                    Log.Print($"== {SettingsMod.SettingsCategory()} ==");
                    foreach (string l in UIInput.Shown) Log.Print("  " + l);
                    break;
                case "debug":
                {
                    var actions = Loader.ModAssembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                        .Select(m => (m, attr: m.GetCustomAttribute<DebugActionAttribute>())).Where(x => x.attr != null).OrderBy(x => x.attr.category).ToList();
                    // Debug actions are listed and chosen by their number in category order, with
                    // a pawn or cell given on the line, rather than picked from the game's debug
                    // menu and clicked on the map.
                    if (a.Length == 1) { for (int i = 0; i < actions.Count; i++) Log.Print($"{i + 1}. [{actions[i].attr.category}] {actions[i].attr.name} ({actions[i].attr.actionType})"); break; }
                    var (method, attr) = actions[Int(a[1]) - 1];
                    if (attr.actionType == DebugActionType.ToolMapForPawns) method.Invoke(null, new object[] { P(a[2]) });
                    else
                    {
                        if (attr.actionType == DebugActionType.ToolMap) UI.mouseCell = Cell(a[2], a[3]);
                        method.Invoke(null, null);
                    }
                    break;
                }
                case "mods": Log.Print("Active mods: " + string.Join(", ", ModsConfig.ActiveModIds.OrderBy(x => x))); break;
                // Toggling a mod or DLC here takes effect at once, while the game changes its
                // active mods only after a restart.
                case "mod": if (a[2] == "on") ModsConfig.ActiveModIds.Add(a[1]); else ModsConfig.ActiveModIds.Remove(a[1]); goto case "mods";
                case "dlc": SetDlc(a[1], a[2] == "on"); Log.Print($"{a[1]} is {(a[2] == "on" ? "active" : "inactive")}."); break;
                case "call": Log.Print("= " + Show(Call(a[1], a.Skip(2).ToArray()))); break;
                default: throw new ArgumentException($"unknown command {a[0]} (type help)");
            }
        }

        private static string ClassOf(Def d) => d switch
        {
            HediffDef h => " class " + h.hediffClass.Name,
            ThingDef t => " class " + t.thingClass.Name + (t.comps.Count > 0 ? " comps " + string.Join(", ", t.comps.Select(c => c.GetType().Name)) : ""),
            RecipeDef r => " worker " + r.workerClass.Name,
            ThoughtDef t => " worker " + t.workerClass.Name,
            _ => ""
        };

        private static Thing Build(string defName, string x, string z)
        {
            Thing b = ThingMaker.MakeThing(Def<ThingDef>(defName));
            b.SetFaction(Find.FactionManager.OfPlayer);
            return GenSpawn.Spawn(b, Cell(x, z), Map);
        }

        /// <summary>What the pawn's inspect and health tabs show.</summary>
        public static IEnumerable<string> Describe(Pawn p)
        {
            yield return $"{p.Label} (id {p.thingIDNumber}), {p.kindDef.label ?? p.kindDef.defName} of {p.Faction?.name ?? "no faction"}" +
                         $"{(p.Spawned ? " at " + p.Position : "")}{(p.Dead ? ", dead" : "")}{(p.InMentalState ? ", mental state " + p.mindState.mentalStateHandler.CurState.def.defName : "")}";
            if (p.RaceProps.Humanlike)
            {
                yield return $"  childhood: {p.story.Childhood?.label ?? "none"}; traits: {string.Join(", ", p.story.traits.allTraits.Select(t => t.Label))}";
                yield return "  skills: " + string.Join(", ", p.skills.skills.Select(s => $"{s.def.label ?? s.def.defName} {s.Level}"));
            }
            if (p.genes != null) yield return "  genes: " + string.Join(", ", p.genes.GenesListForReading.Select(g => g.def.defName));
            yield return $"  psyfocus {p.psychicEntropy.CurrentPsyfocus.ToString("0.##", CultureInfo.InvariantCulture)}";
            foreach (Hediff h in p.health.hediffSet.hediffs)
            {
                HediffStage st = h.CurStage;
                string mods = st == null ? "" : " stage: " + string.Join(", ", (st.statOffsets ?? new List<StatModifier>()).Select(m => $"{m.stat.defName} {m.value:+0.###;-0.###}")
                    .Concat((st.statFactors ?? new List<StatModifier>()).Select(m => $"{m.stat.defName} x{m.value:0.###}"))
                    .Concat((st.capMods ?? new List<PawnCapacityModifier>()).Select(m => $"{m.capacity.defName} {m.offset:+0.###;-0.###}")));
                yield return $"  hediff: {h.LabelCap}{(h.Part != null ? " on " + h.Part.Label : "")} severity {h.Severity.ToString("0.###", CultureInfo.InvariantCulture)}{mods}";
                foreach (string l in (h.TipStringExtra ?? "").Split('\n').Where(l => l.Trim().Length > 0)) yield return "    " + l.TrimEnd();
            }
        }

        /// <summary>Calls a static member of a loaded type, or a member of the current game's or world's component of that type.</summary>
        public static object Call(string path, string[] args)
        {
            int dot = path.LastIndexOf('.');
            Type type = GenTypes.GetTypeInAnyAssembly(path.Substring(0, dot)) ?? throw new ArgumentException("no type " + path.Substring(0, dot));
            string name = path.Substring(dot + 1);
            object target = typeof(GameComponent).IsAssignableFrom(type) ? Current.Game.components.FirstOrDefault(type.IsInstanceOfType)
                : typeof(RimWorld.Planet.WorldComponent).IsAssignableFrom(type) ? Find.World.components.FirstOrDefault(type.IsInstanceOfType) : null;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
            PropertyInfo prop = type.GetProperty(name, flags);
            if (prop != null)
            {
                if (args.Length > 0) prop.SetValue(target, Arg(args[0], prop.PropertyType));
                return prop.GetValue(target);
            }
            MethodInfo method = type.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length) ?? throw new ArgumentException("no member " + path);
            return method.Invoke(target, method.GetParameters().Select((prm, i) => Arg(args[i], prm.ParameterType)).ToArray());
        }

        private static object Arg(string s, Type type) => type == typeof(Pawn) ? P(s) : typeof(Thing).IsAssignableFrom(type) ? T(s) : Scribe.FromText(s, type);

        private static string Show(object o) => o is IEnumerable e && !(o is string) ? "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]"
            : o is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : o?.ToString() ?? "null";
    }
}
