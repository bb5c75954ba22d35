/*
 * Adds two glowing halo layers, a pale outer outline and a stronger inner core, to the render tree
 * of humanlike and mechanoid pawns that carry a halo. A Harmony postfix on
 * PawnRenderTree.SetupDynamicNodes attaches both nodes under the head, body or root node. Every
 * later decision about whether to draw, which texture to use and which tint to apply goes through
 * GetHaloShapeAndState, which reads the pawn's Ascension, Fall or implanted-halo condition. The
 * two node and worker pairs differ only in alpha, tint strength, scale and a tiny altitude gap, so
 * changes to placement or lookup usually have to be made in both.
 */
using UnityEngine;
using RimWorld;
using Verse;
using System.Reflection;
using HarmonyLib;

namespace AscensionAndFall
{
    // --- 1. 外部渲染节点（光晕外轮廓） ---
    public class PawnRenderNode_HaloOutline : PawnRenderNode
    {
        public PawnRenderNode_HaloOutline(Pawn pawn, PawnRenderNodeProperties props, PawnRenderTree tree)
            : base(pawn, props, tree)
        {
        }

        /// <summary>
        /// Mirrors the texture when the pawn faces north; all other facings use the base behaviour.
        /// </summary>
        public override bool FlipGraphic(PawnDrawParms parms)
        {
            if (parms.facing == Rot4.North) return true;
            return base.FlipGraphic(parms);
        }

        /// <summary>
        /// The texture path is Things/Halo/ plus the shape's enum name, so each drawable shape
        /// needs a matching texture. None, or a pawn with no halo, falls back to the Circle
        /// texture.
        /// </summary>
        protected override string TexPathFor(Pawn pawn)
        {
            HaloShape shape;
            bool isAsc;
            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                if (shape == HaloShape.None)
                {
                    return "Things/Halo/Circle";
                }
                return "Things/Halo/" + shape.ToString();
            }
            return "Things/Halo/Circle";
        }

        protected override Shader DefaultShader => ShaderDatabase.MoteGlow;

        /// <summary>
        /// Outline tints are paler versions of the core's colours at a lower alpha of 0.45. None
        /// and the no-halo case give white.
        /// </summary>
        public override Color ColorFor(Pawn pawn)
        {
            // 外轮廓 0.45
            float alpha = 0.45f;

            HaloShape shape;
            bool isAsc;
            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                switch (shape)
                {
                    case HaloShape.Branch:
                        return new Color(1f, 0.95f, 0.5f, alpha);
                    case HaloShape.Circle:
                        return new Color(1f, 1f, 1f, alpha);
                    case HaloShape.Communication:
                        return new Color(0.6f, 0.98f, 1f, alpha);
                    case HaloShape.Order:
                        return new Color(1f, 0.5f, 0.5f, alpha);
                    case HaloShape.Component:
                        return new Color(0.7f, 1f, 0.6f, alpha);
                    case HaloShape.Ignorance:
                        return new Color(0.85f, 0.6f, 1f, alpha);
                }
            }
            return new Color(1f, 1f, 1f, alpha);
        }

        public override Graphic GraphicFor(Pawn pawn)
        {
            // Combines texture, shader and tint into one Graphic_Single at unit size; the size on
            // screen comes from ScaleFor in the worker.
            return GraphicDatabase.Get<Graphic_Single>(TexPathFor(pawn), ShaderFor(pawn), Vector2.one, ColorFor(pawn));
        }
    }

    public class PawnRenderNodeWorker_HaloOutline : PawnRenderNodeWorker
    {
        /// <summary>
        /// Hides the node when the pawn has no halo or its shape is None, even though the node
        /// stays in the tree. This check runs each time the node is drawn, so removing the
        /// condition hides the halo without rebuilding the tree.
        /// </summary>
        public override bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            if (!base.CanDrawNow(node, parms)) return false;
            Pawn pawn = node.tree.pawn;
            HaloShape shape;
            bool isAsc;
            if (pawn != null && PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                return shape != HaloShape.None;
            }
            return false;
        }

        public override Vector3 OffsetFor(PawnRenderNode node, PawnDrawParms parms, out Vector3 pivot)
        {
            Vector3 offset = base.OffsetFor(node, parms, out pivot);

            Pawn pawn = node.tree.pawn;
            // A halo under a head node sits 0.45 above it. For mechanoids, or for body or root
            // anchors, the height comes from the life stage's body draw size: a drawSize.y of 2
            // gives 2 * 0.5 + 0.15 = 1.15, and no body graphic data gives 1 * 0.5 + 0.15 = 0.65.
            float bodyHeightOffset = 0.45f;

            if (pawn != null && (pawn.RaceProps.IsMechanoid || node.Props.parentTagDef != PawnRenderNodeTagDefOf.Head))
            {
                float size = 1f;
                var lifeStage = pawn.ageTracker?.CurKindLifeStage;
                if (lifeStage?.bodyGraphicData != null)
                {
                    size = lifeStage.bodyGraphicData.drawSize.y;
                }
                bodyHeightOffset = (size * 0.5f) + 0.15f;
            }

            offset.z += bodyHeightOffset;
            // The outline's y offset is 0.001 more than the core's 0.05, which keeps the two
            // layers on distinct altitudes so their draw order is fixed.
            offset.y += 0.051f;

            // Shifts 0.18 toward +x when facing south or east, and 0.18 toward -x when facing
            // north or west.
            float horizontalShift = 0.18f;
            if (parms.facing == Rot4.North || parms.facing == Rot4.West)
            {
                horizontalShift *= -1f;
            }
            offset.x += horizontalShift;

            return offset;
        }

        public override Vector3 ScaleFor(PawnRenderNode node, PawnDrawParms parms)
        {
            // Scales x and z to 0.84 and leaves y, the altitude axis, at 1. The core uses 0.75, so
            // the outline's rim shows around it.
            return new Vector3(0.84f, 1f, 0.84f);
        }

        public override Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms)
        {
            return base.RotationFor(node, parms);
        }
    }

    // --- 2. 内部渲染节点（光晕核心） ---
    public class PawnRenderNode_HaloCore : PawnRenderNode
    {
        public PawnRenderNode_HaloCore(Pawn pawn, PawnRenderNodeProperties props, PawnRenderTree tree)
            : base(pawn, props, tree)
        {
        }

        public override bool FlipGraphic(PawnDrawParms parms)
        {
            if (parms.facing == Rot4.North) return true;
            return base.FlipGraphic(parms);
        }

        protected override string TexPathFor(Pawn pawn)
        {
            HaloShape shape;
            bool isAsc;
            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                if (shape == HaloShape.None)
                {
                    return "Things/Halo/Circle";
                }
                return "Things/Halo/" + shape.ToString();
            }
            return "Things/Halo/Circle";
        }

        protected override Shader DefaultShader => ShaderDatabase.MoteGlow;

        /// <summary>
        /// The core uses stronger, more saturated tints at alpha 0.7; each shape keeps the same hue
        /// as in the outline node.
        /// </summary>
        public override Color ColorFor(Pawn pawn)
        {
            // 内部核心 0.7
            float alpha = 0.7f;

            HaloShape shape;
            bool isAsc;
            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                switch (shape)
                {
                    case HaloShape.Branch:
                        return new Color(1f, 0.88f, 0.2f, alpha);
                    case HaloShape.Circle:
                        return new Color(1f, 1f, 1f, alpha);
                    case HaloShape.Communication:
                        return new Color(0.2f, 0.95f, 1f, alpha);
                    case HaloShape.Order:
                        return new Color(1f, 0.2f, 0.2f, alpha);
                    case HaloShape.Component:
                        return new Color(0.35f, 1f, 0.2f, alpha);
                    case HaloShape.Ignorance:
                        return new Color(0.7f, 0.25f, 1f, alpha);
                }
            }
            return new Color(1f, 1f, 1f, alpha);
        }

        public override Graphic GraphicFor(Pawn pawn)
        {
            return GraphicDatabase.Get<Graphic_Single>(TexPathFor(pawn), ShaderFor(pawn), Vector2.one, ColorFor(pawn));
        }
    }

    public class PawnRenderNodeWorker_HaloCore : PawnRenderNodeWorker
    {
        /// <summary>
        /// Uses the same visibility rule as the outline worker, so the two layers appear and
        /// disappear together.
        /// </summary>
        public override bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            if (!base.CanDrawNow(node, parms)) return false;
            Pawn pawn = node.tree.pawn;
            HaloShape shape;
            bool isAsc;
            if (pawn != null && PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                return shape != HaloShape.None;
            }
            return false;
        }

        public override Vector3 OffsetFor(PawnRenderNode node, PawnDrawParms parms, out Vector3 pivot)
        {
            Vector3 offset = base.OffsetFor(node, parms, out pivot);

            Pawn pawn = node.tree.pawn;
            float bodyHeightOffset = 0.45f;

            // Uses the same height rule as the outline worker; keep the two in step or the core
            // drifts off the centre of its outline.
            if (pawn != null && (pawn.RaceProps.IsMechanoid || node.Props.parentTagDef != PawnRenderNodeTagDefOf.Head))
            {
                float size = 1f;
                var lifeStage = pawn.ageTracker?.CurKindLifeStage;
                if (lifeStage?.bodyGraphicData != null)
                {
                    size = lifeStage.bodyGraphicData.drawSize.y;
                }
                bodyHeightOffset = (size * 0.5f) + 0.15f;
            }

            offset.z += bodyHeightOffset;
            offset.y += 0.05f;

            float horizontalShift = 0.18f;
            if (parms.facing == Rot4.North || parms.facing == Rot4.West)
            {
                horizontalShift *= -1f;
            }
            offset.x += horizontalShift;

            return offset;
        }

        public override Vector3 ScaleFor(PawnRenderNode node, PawnDrawParms parms)
        {
            return new Vector3(0.75f, 1f, 0.75f);
        }

        public override Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms)
        {
            return base.RotationFor(node, parms);
        }
    }

    [HarmonyPatch(typeof(PawnRenderTree), "SetupDynamicNodes")]
    public static class PawnRenderTree_SetupDynamicNodes_Patch
    {
        /// <summary>
        /// AddChild is non-public, so it is looked up once by reflection. If the lookup fails, the
        /// Invoke calls below do nothing and no halo nodes are added.
        /// </summary>
        private static readonly MethodInfo AddChildMethod = typeof(PawnRenderTree).GetMethod("AddChild",
            BindingFlags.NonPublic | BindingFlags.Instance);

        [HarmonyPostfix]
        public static void Postfix(PawnRenderTree __instance)
        {
            Pawn pawn = __instance.pawn;

            // Pawns that are neither humanlike nor mechanoid never get halo nodes. HasHalo is
            // tested only when the tree is set up, so a halo gained later appears after the next
            // setup.
            if (pawn == null || (!pawn.RaceProps.Humanlike && !pawn.RaceProps.IsMechanoid))
                return;

            if (HasHalo(pawn))
            {
                PawnRenderNodeTagDef parentTag = PawnRenderNodeTagDefOf.Head;
                PawnRenderNode parentNode = null;

                // Picks the anchor in order: head node first, then body node, then the root node
                // with its own tag. parentTag is stored in the props and later selects the height
                // rule in OffsetFor.
                if (__instance.TryGetNodeByTag(PawnRenderNodeTagDefOf.Head, out parentNode))
                {
                    parentTag = PawnRenderNodeTagDefOf.Head;
                }
                else if (__instance.TryGetNodeByTag(PawnRenderNodeTagDefOf.Body, out parentNode))
                {
                    parentTag = PawnRenderNodeTagDefOf.Body;
                }
                else if (__instance.rootNode != null)
                {
                    parentNode = __instance.rootNode;
                    parentTag = parentNode.Props.tagDef;
                }

                if (parentNode != null)
                {
                    // Checks debugLabel across the whole tree so that running setup again on the
                    // same tree doesn't add a second outline or core.
                    if (!TreeContainsNodeWithLabel(__instance, "HaloOutline"))
                    {
                        var outlineProps = new PawnRenderNodeProperties
                        {
                            nodeClass = typeof(PawnRenderNode_HaloOutline),
                            workerClass = typeof(PawnRenderNodeWorker_HaloOutline),
                            parentTagDef = parentTag,
                            debugLabel = "HaloOutline"
                        };
                        var outlineNode = new PawnRenderNode_HaloOutline(pawn, outlineProps, __instance);
                        AddChildMethod?.Invoke(__instance, new object[] { outlineNode, parentNode });
                    }

                    if (!TreeContainsNodeWithLabel(__instance, "HaloCore"))
                    {
                        var coreProps = new PawnRenderNodeProperties
                        {
                            nodeClass = typeof(PawnRenderNode_HaloCore),
                            workerClass = typeof(PawnRenderNodeWorker_HaloCore),
                            parentTagDef = parentTag,
                            debugLabel = "HaloCore"
                        };
                        var coreNode = new PawnRenderNode_HaloCore(pawn, coreProps, __instance);
                        AddChildMethod?.Invoke(__instance, new object[] { coreNode, parentNode });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a missing tree or root, which lets the caller add the nodes.
        /// </summary>
        private static bool TreeContainsNodeWithLabel(PawnRenderTree tree, string label)
        {
            if (tree == null || tree.rootNode == null) return false;
            return ContainsNodeWithLabelRecursive(tree.rootNode, label);
        }

        /// <summary>
        /// Depth-first search over the node and all its descendants, stopping at the first
        /// debugLabel match.
        /// </summary>
        private static bool ContainsNodeWithLabelRecursive(PawnRenderNode node, string label)
        {
            if (node.Props?.debugLabel == label) return true;

            if (node.children != null)
            {
                foreach (var child in node.children)
                {
                    if (child != null && ContainsNodeWithLabelRecursive(child, label))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool HasHalo(Pawn pawn)
        {
            HaloShape shape;
            bool isAsc;
            return GetHaloShapeAndState(pawn, out shape, out isAsc);
        }

        /// <summary>
        /// On a false result the outputs are left at Circle and ascended. The checks run in a fixed
        /// priority: Ascension before Fall, and Fall before an implanted halo. A pawn with both
        /// Ascension and Fall therefore shows the Ascension shape.
        /// </summary>
        public static bool GetHaloShapeAndState(Pawn pawn, out HaloShape shape, out bool isAscension)
        {
            shape = HaloShape.Circle;
            isAscension = true;

            if (pawn?.health?.hediffSet == null)
                return false;

            HediffDef ascDef = DefDatabase<HediffDef>.GetNamed("AF_Ascension", false);
            if (ascDef != null)
            {
                var ascHediff = pawn.health.hediffSet.GetFirstHediffOfDef(ascDef) as Hediff_Ascension;
                if (ascHediff != null)
                {
                    shape = ascHediff.shape;
                    isAscension = true;
                    return true;
                }
            }

            HediffDef fallDef = DefDatabase<HediffDef>.GetNamed("AF_Fall", false);
            if (fallDef != null)
            {
                var fallHediff = pawn.health.hediffSet.GetFirstHediffOfDef(fallDef) as Hediff_Fall;
                if (fallHediff != null)
                {
                    shape = fallHediff.shape;
                    isAscension = false;
                    return true;
                }
            }

            HediffDef implantDef = DefDatabase<HediffDef>.GetNamed("AF_ImplantedHalo", false);
            if (implantDef != null)
            {
                var implantHediff = pawn.health.hediffSet.GetFirstHediffOfDef(implantDef) as Hediff_ImplantedHalo;
                // An implanted halo counts only if its id is not -1 and the world still holds a
                // snapshot for it; its ascended state is the inverse of the snapshot's fallen
                // flag.
                if (implantHediff != null && implantHediff.targetLegacyID != -1)
                {
                    WorldComponent_HaloLegacy worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null && worldComp.TryGetLegacyData(implantHediff.targetLegacyID, out PawnSoulSnapshot snapshot))
                    {
                        shape = snapshot.haloShape;
                        isAscension = !snapshot.isFallen;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
