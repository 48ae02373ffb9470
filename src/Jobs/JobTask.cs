using System.Collections.Generic;
using Brarinix.Core;
using Brarinix.Sim;
using UnityEngine;

namespace Brarinix.Jobs
{
    public enum TaskType
    {
        BuildScaffold,
        BuildFloor,
        BuildWall,
        BuildObject,
        BuildUtility,
        Deconstruct,
        PlantCrop,
        MaintainHydro,
        HarvestCrop,
        LaunchMission
    }

    /// <summary>A unit of work on a cell, done by one pawn standing on one of its work cells.</summary>
    public class JobTask
    {
        public TaskType Type { get; }
        public Vector3Int Cell { get; }
        public List<Vector3Int> WorkCells { get; }
        public int Priority { get; set; }
        public float WorkSeconds { get; }
        public int RequiredSkill { get; }
        public Dictionary<ResourceType, int> Materials { get; } = new Dictionary<ResourceType, int>();

        /// <summary>Instance id of the holding pawn's GameObject; 0 = free (Unity ids are never 0, and may be negative).</summary>
        public int HolderPawnId { get; set; }
        public float Progress { get; set; }
        /// <summary>Per pawn id: the time until which that pawn, which could not reach or supply the task, leaves it.</summary>
        public Dictionary<int, float> SleepUntil { get; } = new Dictionary<int, float>();
        public bool Cancelled { get; private set; }
        public bool IsComplete { get; private set; }

        public int OwnerPawnId { get; set; } = -1;
        public bool IsPersonal { get; set; }
        public int MissionDurationDays { get; set; }
        public MissionFocus MissionFocus { get; set; }
        public int MissionPlanId { get; set; } = -1;

        public JobTask(TaskType type, Vector3Int cell, List<Vector3Int> workCells, int priority, float workSeconds = 1f, int requiredSkill = 0)
        {
            Type = type;
            Cell = cell;
            WorkCells = workCells ?? new List<Vector3Int> { cell };
            Priority = priority;
            WorkSeconds = workSeconds;
            RequiredSkill = requiredSkill;
        }

        public bool IsOpen => !Cancelled && !IsComplete;

        public void Cancel() => Cancelled = true;
        public void Complete() => IsComplete = true;

        public string DebugString()
        {
            string holder = HolderPawnId != 0 ? $"pawn {HolderPawnId}" : "free";
            return $"{Type} @ ({Cell.x},{Cell.y}) P{Priority} {holder} {Progress:0.0}/{WorkSeconds:0.0}s";
        }
    }
}
