/*
 * On each new day, rolls a chance that grows with collapse. On a hit, it picks a random cell that
 * holds an object, removes the object through the build controller's deconstruct path and pushes a
 * fire alert.
 */
using System.Collections.Generic;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.UI.Alerts;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>A daily chance, growing with collapse, that a placed object catches fire and burns away.</summary>
    public class FireSim : MonoBehaviour
    {
        [SerializeField] private BuildController build;
        [SerializeField] private AlertStackUI alerts;

        [SerializeField] private float baseChance = 0.01f;
        [SerializeField] private float chanceAtFullCollapse = 0.2f;

        public void OnNewDay(float collapse)
        {
            // The chance is the base plus a scaled collapse term: collapse 0.5 gives 0.01 + 0.2 *
            // 0.5 = 0.11.
            if (Random.value >= baseChance + chanceAtFullCollapse * collapse) return;

            var objects = new List<Vector3Int>();
            foreach (var p in build.Grid.AllCellsInBounds())
                if (build.Grid.GetCell(p).Object != ObjectType.None) objects.Add(p);
            // With no objects on the grid, a hit does nothing.
            if (objects.Count == 0) return;

            var cell = objects[Random.Range(0, objects.Count)];
            // The item is looked up from the cell before deconstruction so the alert can show its
            // display name.
            var item = build.FindBuildItemById(build.Grid.GetCell(cell).ObjectItemId);
            build.CompleteDeconstruct(cell);

            alerts?.Push(new AlertData
            {
                Type = AlertType.Fire,
                Message = $"Fire destroyed {item.displayName} at {cell.x},{cell.y}",
                HasCell = true,
                Cell = cell
            });
        }
    }
}
