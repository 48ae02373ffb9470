/*
 * Scatters the opening world piles of each configured resource across random Floor and Scaffold
 * cells, scaling the amounts the same way as ResourceBank, while food uses its raw amount. Spawn
 * collects the eligible cells once, then Scatter splits each total into piles on unoccupied cells
 * through ResourceWorld.TrySpawn. Spawn does nothing unless the build controller and the resource
 * world are both assigned.
 */
using System.Collections.Generic;
using UnityEngine;
using Brarinix.Build;
using Brarinix.Grid;

namespace Brarinix.Core.Resources
{
    /// <summary>
    /// Spawns a starter set of resource stacks onto floor cells.
    /// </summary>
    public class StartingResourcesSpawner : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private BuildController build;
        [SerializeField] private ResourceWorld resourceWorld;

        [Header("Defs")]
        [SerializeField] private ResourceDefSO alloys;
        [SerializeField] private ResourceDefSO electronics;
        [SerializeField] private ResourceDefSO substrate;
        [SerializeField] private ResourceDefSO fuel;
        [SerializeField] private ResourceDefSO food;

        [Header("Starting Amounts (Normal)")]
        [SerializeField] private int startAlloys = 600;
        [SerializeField] private int startElectronics = 250;
        [SerializeField] private int startSubstrate = 200;
        [SerializeField] private int startFuel = 150;
        [SerializeField] private int startFood = 50;

        [Header("Scatter")]
        [SerializeField] private int pilesPerResource = 6;

        public void Spawn()
        {
            if (build == null || resourceWorld == null)
                return;

            var tune = RunDifficulty.Current;

            // gather floor cells once
            var floorCells = new List<Vector3Int>();
            foreach (var c in build.Grid.AllCellsInBounds())
            {
                var cell = build.Grid.GetCell(c);
                if (cell.Type == CellType.Floor || cell.Type == CellType.Scaffold)
                    floorCells.Add(c);
            }

            if (floorCells.Count == 0) return;

            int a = Mathf.RoundToInt(startAlloys * tune.StartingResourceMultiplier);
            int e = Mathf.RoundToInt(startElectronics * tune.StartingResourceMultiplier);
            int s = Mathf.RoundToInt(startSubstrate * tune.StartingResourceMultiplier);
            // Only fuel gets the flat delta and the zero clamp; the other totals are left
            // unclamped, and Scatter ignores any total of zero or less.
            int f = Mathf.Max(0, Mathf.RoundToInt(startFuel * tune.StartingResourceMultiplier) + tune.StartingFuelFlatDelta);

            Scatter(alloys, a, floorCells);
            Scatter(electronics, e, floorCells);
            Scatter(substrate, s, floorCells);
            Scatter(fuel, f, floorCells);
            // Food is not scaled by difficulty.
            Scatter(food, startFood, floorCells);
        }

        private void Scatter(ResourceDefSO def, int total, List<Vector3Int> floorCells)
        {
            if (def == null || total <= 0) return;

            int piles = Mathf.Max(1, pilesPerResource);
            int remaining = total;

            for (int i = 0; i < piles; i++)
            {
                if (remaining <= 0) break;

                // Each pile gets an even share of what is left, at least 1, and the last pile
                // takes the rest. With 100 over 6 piles, the shares are 16, 16, 17, 17, 17, 17. If
                // a pile fails to place, its share stays in remaining and is spread over later
                // piles.
                int take = (i == piles - 1) ? remaining : Mathf.Max(1, remaining / (piles - i));
                // With a stack limit of 50, 600 alloys over 6 piles gives shares of 100 cut to 50.
                // That places 300 here and leaves 300 for the packing loop below.
                take = Mathf.Min(take, def.stackable ? def.stackLimit : 1);

                // pick a random floor cell, try a few times
                for (int tries = 0; tries < 50; tries++)
                {
                    var cell = floorCells[UnityEngine.Random.Range(0, floorCells.Count)];
                    // Occupied cells are skipped, so starter piles never merge with each other.
                    if (resourceWorld.HasStack(cell)) continue;

                    if (resourceWorld.TrySpawn(def, take, cell, out int placed) && placed > 0)
                    {
                        remaining -= placed;
                        break;
                    }
                }
            }

            // If anything remains (rare), pack into random empty floor cells
            int safety = 500;
            // The loop stops after 500 attempts, and any units still left when few free cells
            // remain are not placed.
            while (remaining > 0 && safety-- > 0)
            {
                int take = Mathf.Min(remaining, def.stackable ? def.stackLimit : 1);
                var cell = floorCells[UnityEngine.Random.Range(0, floorCells.Count)];
                if (!resourceWorld.HasStack(cell) && resourceWorld.TrySpawn(def, take, cell, out int placed) && placed > 0)
                    remaining -= placed;
            }
        }
    }
}
