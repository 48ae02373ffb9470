/*
 * Runs a timed airlock cycle between two door cells on the build grid. CycleToEVA or CycleToInside
 * seals both doors and starts a countdown of cycleSeconds, which Update runs down each frame. When
 * the countdown ends, CompleteCycle leaves one door sealed and unseals the other, depending on the
 * stored direction. A request made while a cycle is running is ignored. Every door change goes
 * through the build controller, which is notified after each phase.
 */
using UnityEngine;
using Brarinix.Build;
using Brarinix.Grid;

namespace Brarinix.Sim
{
    // Very simple airlock: inner door <-> outer door cycle when toggled.
    public class AirlockController : MonoBehaviour
    {
        [SerializeField] private BuildController build;

        [Header("Airlock doors (set these in inspector for MVP)")]
        [SerializeField] private Vector3Int innerDoorCell;
        [SerializeField] private Vector3Int outerDoorCell;

        [Header("Cycle time")]
        [SerializeField] private float cycleSeconds = 2f;

        private float _timer;
        private bool _cycling;
        private bool _toEVA; // true = inside->outside, false = outside->inside

        private void Update()
        {
            if (!_cycling) return;

            _timer -= Time.deltaTime;
            // A zero or negative cycleSeconds finishes the cycle on the first frame after it
            // starts.
            if (_timer > 0) return;

            // Cleared before completing so the cycle requests are accepted again afterwards.
            _cycling = false;
            CompleteCycle();
        }

        public void CycleToEVA()
        {
            // Dropping requests mid-cycle keeps the direction fixed until the cycle settles.
            if (_cycling) return;
            _toEVA = true;
            StartCycle();
        }

        public void CycleToInside()
        {
            if (_cycling) return;
            _toEVA = false;
            StartCycle();
        }

        private void StartCycle()
        {
            // Seal both doors for the duration of the cycle.
            SetDoor(innerDoorCell, true);
            SetDoor(outerDoorCell, true);
            _timer = cycleSeconds;
            _cycling = true;
            // One notification covers both door changes.
            build.NotifyGridChanged();
        }

        private void CompleteCycle()
        {
            // settle to final state
            if (_toEVA)
            {
                // Going out keeps the inner door sealed and opens the outer one, so the inside is
                // never open to the outside.
                SetDoor(innerDoorCell, true);
                SetDoor(outerDoorCell, false);
            }
            else
            {
                SetDoor(outerDoorCell, true);
                SetDoor(innerDoorCell, false);
            }
            build.NotifyGridChanged();
        }

        private void SetDoor(Vector3Int cell, bool sealedState)
        {
            // We reuse the build controller’s door-toggle semantics:
            var before = build.Grid.GetCell(cell);
            // A cell without a door is skipped, so the cycle still runs its timer but changes
            // nothing there.
            if (before.Object != ObjectType.Door) return;

            // Toggling only on a mismatch means asking for a state the door already has does
            // nothing.
            if (before.DoorSealed != sealedState)
                build.ToggleDoorAt(cell);
        }
    }
}
