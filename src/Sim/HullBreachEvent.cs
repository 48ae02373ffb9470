/*
 * On each new day, rolls a chance that grows with collapse. On a hit, it removes a random wall,
 * places a BuildWall blueprint on that same cell with repairCost and an empty item id, and pushes
 * a hull breach alert.
 */
using System.Collections.Generic;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Jobs;
using Brarinix.UI.Alerts;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>A daily chance, growing with collapse, that a wall gives way; a repair blueprint is placed at once.</summary>
    public class HullBreachEvent : MonoBehaviour
    {
        [SerializeField] private BuildController build;
        [SerializeField] private AlertStackUI alerts;

        [SerializeField] private float baseChance = 0.01f;
        [SerializeField] private float chanceAtFullCollapse = 0.25f;
        [SerializeField] private int repairCost = 2;

        public void OnNewDay(float collapse)
        {
            // The chance is 0.01 + 0.25 * collapse, so full collapse (1) gives 0.26.
            if (Random.value >= baseChance + chanceAtFullCollapse * collapse) return;

            var walls = new List<Vector3Int>();
            foreach (var p in build.Grid.AllCellsInBounds())
                if (build.Grid.GetCell(p).Type == CellType.Wall) walls.Add(p);
            // With no walls on the grid, the event does nothing even after a successful roll.
            if (walls.Count == 0) return;

            var cell = walls[Random.Range(0, walls.Count)];
            build.RemoveWallAt(cell);
            build.CreateBlueprintForTask(cell, TaskType.BuildWall, repairCost, "");

            alerts?.Push(new AlertData
            {
                Type = AlertType.HullBreach,
                Message = $"Hull breach at {cell.x},{cell.y}",
                HasCell = true,
                Cell = cell
            });
        }
    }
}
