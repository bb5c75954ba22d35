/*
 * Two abstract bases let a hediff comp or a thing comp act as an IHaloBearer. Subclasses supply
 * Shape, and the bases supply the owning thing and decide when the halo counts.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AscensionAndFall
{
    public abstract class HediffComp_HaloBase : HediffComp, IHaloBearer
    {
        public Thing Parent => (parent as Hediff)?.pawn as Thing;

        public abstract HaloShape Shape { get; }
        
        /// <summary>
        /// A hediff-based halo counts while the carrying pawn is alive.
        /// </summary>
        public virtual bool HasHalo => parent != null && !parent.pawn.Dead;
        
        public virtual void Notify_HaloStateChanged() { }
    }

    public abstract class ThingComp_HaloBase : ThingComp, IHaloBearer
    {
        public Thing Parent => parent;

        public abstract HaloShape Shape { get; }
        
        // Must be spawned to give an in-game aura
        public virtual bool HasHalo => parent != null && parent.Spawned;

        public virtual void Notify_HaloStateChanged() { }
    }
}
