// Stand-in of the game (pawn render tree, graphics, settings window widgets): written from the mod's callers alone. Nothing is drawn; nodes and controls are listed as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class PawnRenderNodeTagDef : Def { }

    public struct PawnDrawParms
    {
        public Rot4 facing;
    }

    public class PawnRenderNodeProperties
    {
        public Type nodeClass = typeof(PawnRenderNode);
        public Type workerClass = typeof(PawnRenderNodeWorker);
        public PawnRenderNodeTagDef tagDef;
        public PawnRenderNodeTagDef parentTagDef;
        public string debugLabel;
        public string texPath;
    }

    public class PawnRenderNodeWorker
    {
        public virtual bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms) => true;
        public virtual Vector3 OffsetFor(PawnRenderNode node, PawnDrawParms parms, out Vector3 pivot) { pivot = Vector3.zero; return Vector3.zero; }
        public virtual Vector3 ScaleFor(PawnRenderNode node, PawnDrawParms parms) => new Vector3(1f, 1f, 1f);
        public virtual Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms) => Quaternion.identity;
    }

    public class PawnRenderNode
    {
        public PawnRenderTree tree;
        private readonly PawnRenderNodeProperties props;
        public List<PawnRenderNode> children = new List<PawnRenderNode>();
        private PawnRenderNodeWorker worker;

        public PawnRenderNode(Pawn pawn, PawnRenderNodeProperties props, PawnRenderTree tree) { this.props = props; this.tree = tree; }

        public PawnRenderNodeProperties Props => props;
        public PawnRenderNodeWorker Worker => worker ??= (PawnRenderNodeWorker)Activator.CreateInstance(props.workerClass);
        public virtual bool FlipGraphic(PawnDrawParms parms) => false;
        protected virtual string TexPathFor(Pawn pawn) => props.texPath;
        protected virtual Shader DefaultShader => ShaderDatabase.Cutout;
        public Shader ShaderFor(Pawn pawn) => DefaultShader;
        public virtual Color ColorFor(Pawn pawn) => Color.white;
        public virtual Graphic GraphicFor(Pawn pawn) => TexPathFor(pawn) == null ? null : GraphicDatabase.Get<Graphic_Single>(TexPathFor(pawn), ShaderFor(pawn), Vector2.one, ColorFor(pawn));
    }

    /// <summary>Built when first asked for after the pawn's graphics were set dirty: a root with body and head, then the dynamic nodes.</summary>
    public class PawnRenderTree
    {
        public Pawn pawn;
        public PawnRenderNode rootNode;
        private readonly Dictionary<PawnRenderNodeTagDef, PawnRenderNode> nodesByTag = new Dictionary<PawnRenderNodeTagDef, PawnRenderNode>();

        public PawnRenderTree(Pawn pawn) { this.pawn = pawn; }

        public void SetupCompleteTree()
        {
            nodesByTag.Clear();
            rootNode = new PawnRenderNode(pawn, new PawnRenderNodeProperties { debugLabel = "Root" }, this);
            var body = new PawnRenderNode(pawn, new PawnRenderNodeProperties { debugLabel = "Body", tagDef = PawnRenderNodeTagDefOf.Body }, this);
            AddChild(body, rootNode);
            if (pawn.RaceProps.Humanlike) AddChild(new PawnRenderNode(pawn, new PawnRenderNodeProperties { debugLabel = "Head", tagDef = PawnRenderNodeTagDefOf.Head, parentTagDef = PawnRenderNodeTagDefOf.Body }, this), body);
            SetupDynamicNodes();
        }

        /// <summary>
        /// The body is empty in this stub, so the tree holds only the root, body and head nodes;
        /// RimWorld's version attaches further nodes here, such as those for apparel, genes and
        /// hediffs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupDynamicNodes() { }

        private void AddChild(PawnRenderNode child, PawnRenderNode parent)
        {
            parent.children.Add(child);
            if (child.Props.tagDef != null) nodesByTag[child.Props.tagDef] = child;
        }

        public bool TryGetNodeByTag(PawnRenderNodeTagDef tag, out PawnRenderNode node) => nodesByTag.TryGetValue(tag, out node);

        /// <summary>One line per node, children indented, with what each worker would draw from the given facing.</summary>
        public IEnumerable<string> Describe(Rot4 facing)
        {
            var parms = new PawnDrawParms { facing = facing };
            IEnumerable<string> Walk(PawnRenderNode node, string indent)
            {
                PawnRenderNodeWorker w = node.Worker;
                Graphic g = node.GraphicFor(pawn);
                Vector3 offset = w.OffsetFor(node, parms, out _);
                yield return $"{indent}{node.Props.debugLabel ?? node.GetType().Name} [{node.GetType().Name}/{w.GetType().Name}] tex={g?.path ?? "-"} color={g?.color.ToString() ?? "-"} shader={g?.shader?.name ?? "-"} " +
                             $"offset={offset} scale={w.ScaleFor(node, parms)} flip={node.FlipGraphic(parms)} canDraw={w.CanDrawNow(node, parms)}";
                foreach (PawnRenderNode c in node.children) foreach (string line in Walk(c, indent + "  ")) yield return line;
            }
            return Walk(rootNode, "");
        }
    }

    public class PawnRenderer
    {
        private readonly Pawn pawn;
        private PawnRenderTree tree;
        public PawnRenderer(Pawn pawn) { this.pawn = pawn; }
        public PawnRenderTree renderTree { get { if (tree == null) { tree = new PawnRenderTree(pawn); tree.SetupCompleteTree(); } return tree; } }
        public void SetAllGraphicsDirty() => tree = null;
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer;
        public Pawn_DrawTracker(Pawn pawn) { renderer = new PawnRenderer(pawn); }
    }

    public class Graphic
    {
        public string path;
        public Shader shader;
        public Color color;
        public Vector2 drawSize;
    }

    public class Graphic_Single : Graphic { }

    public static class ShaderDatabase
    {
        public static readonly Shader Cutout = new Shader("Cutout");
        public static readonly Shader MoteGlow = new Shader("MoteGlow");
    }

    /// <summary>Textures are looked up as Textures/path.png in each running mod's folder; a missing one is an error.</summary>
    public static class GraphicDatabase
    {
        /// <summary>
        /// Each call builds a new Graphic here and nothing is cached; RimWorld's GraphicDatabase
        /// hands back one shared Graphic for the same path, shader, size and color.
        /// </summary>
        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new()
        {
            if (!LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.Content.RootDir, "Textures", path + ".png"))))
                Log.Error($"Could not load texture at {path}.");
            return new T { path = path, shader = shader, drawSize = drawSize, color = color };
        }
    }

    /// <summary>Simulated input for the settings window: the next drawing takes the pending clicks and values.</summary>
    public static class UIInput
    {
        public static readonly HashSet<string> PendingClicks = new HashSet<string>();
        public static float? PendingSlider;
        public static readonly List<string> Shown = new List<string>();
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect) { this.rect = rect; curY = rect.y; UIInput.Shown.Clear(); }
        public void End() { }
        public void Gap(float height = 12f) => curY += height;

        public Rect GetRect(float height, float widthPct = 1f)
        {
            var r = new Rect(rect.x, curY, rect.width * widthPct, height);
            curY += height;
            return r;
        }

        /// <summary>
        /// The tooltip is ignored here, whereas RimWorld shows it while the mouse is over the row;
        /// the box flips only when a pending click is keyed by this exact label.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            GetRect(24f);
            if (UIInput.PendingClicks.Remove(label)) checkOn = !checkOn;
            UIInput.Shown.Add($"[{(checkOn ? "x" : " ")}] {label}");
        }

        /// <summary>
        /// Both the maximum height and the tooltip are ignored, and every label takes a fixed 24
        /// units; RimWorld sizes the row from the height of the text.
        /// </summary>
        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            GetRect(24f);
            UIInput.Shown.Add(label);
        }

        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            if (UIInput.PendingSlider is float v) { val = Mathf.Clamp(v, min, max); UIInput.PendingSlider = null; }
            UIInput.Shown.Add($"<slider {min}..{max}: {val:0.00}>");
            return val;
        }
    }

    public static class Widgets
    {
        public static bool ButtonText(Rect rect, string label)
        {
            UIInput.Shown.Add($"[button: {label}]");
            return UIInput.PendingClicks.Remove(label);
        }
    }
}
