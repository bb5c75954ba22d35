/*
 * Game-wide component that keeps a resonance value clamped to 0–1 and a list of pawns marked
 * Awakened, both saved with the game. Other code reaches it through the static Instance, registers
 * pawns with Notify_PawnAwakened and checks them with IsPawnAwakened. Pawns are tracked by
 * thingIDNumber, not by reference.
 */
using System.Collections.Generic;
using UnityEngine;
using RimWorld;
using Verse;

namespace AscensionAndFall
{
    public class GameComponent_MachineGodManager : GameComponent
    {
        /// <summary>
        /// Null when no game is loaded.
        /// </summary>
        public static GameComponent_MachineGodManager Instance => Current.Game?.GetComponent<GameComponent_MachineGodManager>();

        /// <summary>
        /// RimWorld creates game components through a constructor that takes the Game.
        /// </summary>
        public GameComponent_MachineGodManager(Game game)
        {
        }

        private float resonance = 0f;
        private List<int> awakenedPawnIds = new List<int>();

        public float Resonance
        {
            get => resonance;
            // Writes are clamped, so 1.3 is stored as 1 and -0.2 as 0.
            set => resonance = Mathf.Clamp01(value);
        }

        public List<int> AwakenedPawnIds => awakenedPawnIds;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref resonance, "AF_resonance", 0f);
            Scribe_Collections.Look(ref awakenedPawnIds, "AF_awakenedPawnIds", LookMode.Value);
            
            // Scribe_Collections leaves the list null when the save has no such node, so an empty
            // list replaces it.
            if (awakenedPawnIds == null)
            {
                awakenedPawnIds = new List<int>();
            }
        }

        public void Notify_PawnAwakened(Pawn pawn)
        {
            if (pawn == null) return;
            // Registering the same pawn twice adds no duplicate and logs nothing.
            if (!awakenedPawnIds.Contains(pawn.thingIDNumber))
            {
                awakenedPawnIds.Add(pawn.thingIDNumber);
                Log.Message($"[AscensionAndFall] Pawn '{pawn.LabelShort}' (ID: {pawn.thingIDNumber}) registered as Awakened to the global MachineGod manager.");
            }
        }

        public bool IsPawnAwakened(Pawn pawn)
        {
            if (pawn == null) return false;
            return awakenedPawnIds.Contains(pawn.thingIDNumber);
        }
    }
}
