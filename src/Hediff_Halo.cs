/*
 * Declares the halo bearer contract and the halo shapes; None is the shape the render workers
 * treat as no visible halo.
 */
using RimWorld;
using Verse;
using UnityEngine;

namespace AscensionAndFall
{
    public interface IHaloBearer
    {
        bool HasHalo { get; }
        HaloShape Shape { get; }
        Thing Parent { get; }
        void Notify_HaloStateChanged();
    }

    public enum HaloShape
    {
        None,
        Circle,
        Branch,
        Communication,
        Order,
        Component,
        Ignorance
    }
}
