/*
 * Draws a tinted halo above a pawn through a custom render node and its worker. The node picks the
 * texture path and tint from the shape returned by
 * PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState, and GraphicFor combines path,
 * shader and colour into one graphic. The worker decides whether the halo shows, then lifts it
 * above the head or body and shifts it sideways by facing. Each method calls that lookup on its
 * own, and the classes keep no shared state.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace AscensionAndFall
{
    public class PawnRenderNode_Halo : PawnRenderNode
    {
        public PawnRenderNode_Halo(Pawn pawn, PawnRenderNodeProperties props, PawnRenderTree tree) : base(pawn, props, tree)
        {
        }

        /// <summary>
        /// A north-facing halo is always mirrored, matching the leftward x shift the worker applies
        /// for North; other facings keep the base behaviour.
        /// </summary>
        public override bool FlipGraphic(PawnDrawParms parms)
        {
            if (parms.facing == Rot4.North)
            {
                return true;
            }
            return base.FlipGraphic(parms);
        }

        protected override string TexPathFor(Pawn pawn)
        {
            HaloShape shape;
            bool isAsc;

            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                // The texture name is the enum name, so each HaloShape needs a texture of the same
                // name under Things/Halo; a failed lookup falls back to Circle.
                return "Things/Halo/" + shape.ToString(); 
            }
            return "Things/Halo/Circle";
        }

        protected override Shader DefaultShader => ShaderDatabase.MoteGlow;

        public override Color ColorFor(Pawn pawn)
        {
            // Every tint, fallback included, uses the same 0.7 alpha.
            float alpha = 0.7f;

            HaloShape shape;
            bool isAsc;
            if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
            {
                switch (shape)
                {
                    case HaloShape.Branch:
                        return new Color(1.0f, 0.88f, 0.2f, alpha); // Gold
                    case HaloShape.Circle:
                        return new Color(1.0f, 1.0f, 1.0f, alpha); // White
                    case HaloShape.Communication:
                        return new Color(0.2f, 0.95f, 1.0f, alpha); // Blue
                    case HaloShape.Order:
                        return new Color(1.0f, 0.2f, 0.2f, alpha); // Red
                    case HaloShape.Component:
                        return new Color(0.35f, 1.0f, 0.2f, alpha); // Green
                    case HaloShape.Ignorance:
                        return new Color(0.7f, 0.25f, 1.0f, alpha); // Purple
                }
            }
            // Reached when the lookup fails or the shape has no case above.
            return new Color(1.0f, 1.0f, 1.0f, alpha);
        }

        public override Graphic GraphicFor(Pawn pawn)
        {
            // The graphic is built at unit draw size and is shrunk later by the worker's ScaleFor.
            return GraphicDatabase.Get<Graphic_Single>(TexPathFor(pawn), ShaderFor(pawn), Vector2.one, ColorFor(pawn));
        }
    }

    public class PawnRenderNodeWorker_Halo : PawnRenderNodeWorker
    {
        public override bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            // A null pawn or a failed lookup also returns false further down.
            if (!base.CanDrawNow(node, parms))
            {
                return false;
            }

            Pawn pawn = node.tree.pawn;

            if (pawn != null)
            {
                HaloShape shape;
                bool isAsc;

                // Hide the halo in specific cases
                if (PawnRenderTree_SetupDynamicNodes_Patch.GetHaloShapeAndState(pawn, out shape, out isAsc))
                {
                    // Branch still gets a colour in ColorFor but is never drawn.
                    if (shape == HaloShape.Branch)
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        public override Vector3 OffsetFor(PawnRenderNode node, PawnDrawParms parms, out Vector3 pivot)
        {
            Vector3 offset = base.OffsetFor(node, parms, out pivot);
            Pawn pawn = node.tree.pawn;

            float height = 0.45f;
            if (pawn != null)
            {
                // Mechanoids, and nodes not parented to the head, get a height from the body's
                // draw size. For example, a drawSize.y of 1.5 gives 1.5 × 0.5 + 0.15 = 0.9, and
                // the default of 1 gives 0.65, instead of the fixed 0.45.
                if (pawn.RaceProps.IsMechanoid || node.Props.parentTagDef != PawnRenderNodeTagDefOf.Head)
                {
                    // Elevation modifier by body size
                    float bodySize = 1f;
                    var lifeStage = pawn.ageTracker?.CurKindLifeStage;
                    if (lifeStage?.bodyGraphicData != null)
                    {
                        bodySize = lifeStage.bodyGraphicData.drawSize.y;
                    }
                    height = bodySize * 0.5f + 0.15f;
                }
            }
            offset.z += height;
            // Raising y slightly moves the halo up in draw order.
            offset.y += 0.05f;

            float xMod = 0.18f;
            // The halo sits 0.18 to the right for South and East, and 0.18 to the left for North
            // and West.
            if (parms.facing == Rot4.North || parms.facing == Rot4.West)
            {
                xMod *= -1;
            }
            offset.x += xMod;

            return offset;
        }
        public override Vector3 ScaleFor(PawnRenderNode node, PawnDrawParms parms)
        {
            // Width and depth are scaled to 0.75; the y axis is left at 1.
            return new Vector3(0.75f, 1f, 0.75f);
        }
        public override Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms)
        {
            return base.RotationFor(node, parms);
        }
    }
}
