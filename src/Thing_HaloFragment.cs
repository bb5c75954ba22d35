/*
 * Tints a halo fragment by the shape stored in its world snapshot, so fragments of different
 * shapes can be told apart.
 */
using RimWorld;
using Verse;
using UnityEngine;

namespace AscensionAndFall
{
    public class Thing_HaloFragment : ThingWithComps
    {
        public override Color DrawColor
        {
            get
            {
                var comp = this.GetComp<CompHaloFragment>();
                // The base draw colour is kept when the component is missing, the id is -1, there
                // is no world record, or the shape is None. Otherwise the tints are opaque and
                // stronger than the render-node tints.
                if (comp != null && comp.legacyId != -1)
                {
                    var worldComp = Find.World?.GetComponent<WorldComponent_HaloLegacy>();
                    if (worldComp != null && worldComp.TryGetLegacyData(comp.legacyId, out PawnSoulSnapshot snapshot))
                    {
                        switch (snapshot.haloShape)
                        {
                            case HaloShape.Branch: return new Color(1f, 0.84f, 0f);
                            case HaloShape.Circle: return Color.white;
                            case HaloShape.Communication: return new Color(0f, 1f, 1f);
                            case HaloShape.Order: return new Color(0.55f, 0f, 0f);
                            case HaloShape.Component: return new Color(0.22f, 1f, 0.08f);
                            case HaloShape.Ignorance: return new Color(0.29f, 0f, 0.51f);
                        }
                    }
                }
                return base.DrawColor;
            }
        }
    }
}
