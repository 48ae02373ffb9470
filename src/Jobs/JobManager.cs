/*
 * Keeps the ship's task list and hands tasks to pawns. Closed tasks are pruned every frame and
 * before each add. RequestTask filters by sleep timer, holder, personal owner and skill, picks the
 * highest priority with Manhattan distance as the tiebreak, and marks the winner as held.
 * WakeTasksNear clears sleep timers in a square around a cell, so pawns that backed off may try
 * those tasks again.
 */
using System.Collections.Generic;
using Brarinix.Agents;
using UnityEngine;

namespace Brarinix.Jobs
{
    /// <summary>The open tasks of the ship and the rules by which a free pawn gets one.</summary>
    public class JobManager : MonoBehaviour
    {
        private readonly List<JobTask> _tasks = new List<JobTask>();

        public IReadOnlyList<JobTask> Tasks => _tasks;

        private void Update() => DropClosed();

        public void AddTask(JobTask task)
        {
            DropClosed();
            _tasks.Add(task);
        }

        private void DropClosed() => _tasks.RemoveAll(t => !t.IsOpen);

        public void SetPriorityAtCell(Vector3Int cell, int priority)
        {
            foreach (var t in _tasks)
                if (t.IsOpen && t.Cell == cell) t.Priority = priority;
        }

        /// <summary>
        /// The area is a square: radius 1 covers the 3x3 block around the cell. Every pawn's timer
        /// is cleared, closed tasks included.
        /// </summary>
        public void WakeTasksNear(Vector3Int cell, int radius)
        {
            foreach (var t in _tasks)
                if (Mathf.Abs(t.Cell.x - cell.x) <= radius && Mathf.Abs(t.Cell.y - cell.y) <= radius)
                    t.SleepUntil.Clear();
        }

        /// <summary>The best task this pawn may take (highest priority, then nearest), now held by it; null if none.</summary>
        public JobTask RequestTask(int pawnId, CrewMember crew, Vector3Int from)
        {
            JobTask best = null;
            int bestDistance = 0;
            foreach (var t in _tasks)
            {
                if (!t.IsOpen || (t.SleepUntil.TryGetValue(pawnId, out var until) && until > Time.time)) continue;
                // A task held by another pawn is skipped, but the pawn's own held task stays
                // eligible and can be handed back to it.
                if (t.HolderPawnId != 0 && t.HolderPawnId != pawnId) continue;
                if (t.IsPersonal && t.OwnerPawnId != pawnId) continue;
                // Task types without a mapped skill give int.MaxValue, so they pass any
                // RequiredSkill.
                if (t.RequiredSkill > SkillFor(t.Type, crew)) continue;

                int distance = Mathf.Abs(t.Cell.x - from.x) + Mathf.Abs(t.Cell.y - from.y);
                // Priority always wins: P5 at distance 7 beats P4 at distance 1. A tie on both
                // priority and distance keeps the earlier task in the list.
                if (best == null || t.Priority > best.Priority || (t.Priority == best.Priority && distance < bestDistance))
                {
                    best = t;
                    bestDistance = distance;
                }
            }

            if (best != null) best.HolderPawnId = pawnId;
            return best;
        }

        public static bool IsBuildKind(TaskType type) =>
            type == TaskType.BuildScaffold || type == TaskType.BuildFloor || type == TaskType.BuildWall ||
            type == TaskType.BuildObject || type == TaskType.BuildUtility;

        private static int SkillFor(TaskType type, CrewMember crew)
        {
            if (IsBuildKind(type) || type == TaskType.Deconstruct) return crew.Construction;
            if (type == TaskType.PlantCrop || type == TaskType.MaintainHydro || type == TaskType.HarvestCrop) return crew.Agriculture;
            return int.MaxValue;
        }
    }
}
