/*
 * Moves a pawn from cell centre to cell centre along shortest breadth-first paths, through cells
 * that are standable and that the zones allow for this pawn. SetDestination plans from the cell
 * the pawn is entering, or from the one it stands on, and Update walks the queued cells at
 * cellsPerSecond. _at is the last cell fully reached and _path holds the cells still ahead. Init
 * must run before any walkability check.
 */
using System;
using System.Collections.Generic;
using Brarinix.Build;
using Brarinix.Zones;
using UnityEngine;

namespace Brarinix.Agents
{
    /// <summary>A pawn's body: where it stands and a shortest walk over the cells it may enter.</summary>
    public class PawnAgent : MonoBehaviour
    {
        /// <summary>
        /// Speed in cells per second, measured along the grid's axes.
        /// </summary>
        [SerializeField] private float cellsPerSecond = 3f;

        /// <summary>
        /// Up, right, down, left: this order decides which of several equally short paths the
        /// search returns.
        /// </summary>
        private static readonly Vector3Int[] Dirs =
        {
            new Vector3Int(0, 1, 0), new Vector3Int(1, 0, 0), new Vector3Int(0, -1, 0), new Vector3Int(-1, 0, 0)
        };

        private BuildController _build;
        private ZoneManager _zones;
        private readonly List<Vector3Int> _path = new List<Vector3Int>();
        /// <summary>
        /// Can differ from Cell in mid-step, because Cell is simply the floor of the current
        /// position.
        /// </summary>
        private Vector3Int _at;

        public Vector3Int Cell => new Vector3Int(Mathf.FloorToInt(transform.position.x), Mathf.FloorToInt(transform.position.y), 0);
        public bool IsMoving => _path.Count > 0;

        public void Init(BuildController build, ZoneManager zones)
        {
            _build = build;
            _zones = zones;
        }

        public int CurrentRoomId() => gameObject.activeInHierarchy ? _build.Grid.GetCell(Cell).RoomId : -1;

        public void PlaceAt(Vector3Int cell)
        {
            _path.Clear();
            _at = cell;
            transform.position = Centre(cell);
        }

        public void Stop() => _path.Clear();

        public bool IsWalkable(Vector3Int cell) =>
            _build.IsStandable(cell) && _zones.IsCellAllowedForCrew(cell, gameObject.GetInstanceID());

        public bool SetDestination(ICollection<Vector3Int> goals) => SetDestination(goals.Contains);

        /// <summary>Starts walking the shortest path to the nearest walkable cell that is a goal; false if there is none.</summary>
        public bool SetDestination(Func<Vector3Int, bool> isGoal)
        {
            // A moving pawn plans from the cell it is entering and keeps that cell as the first
            // step, so it finishes the step instead of snapping back. Going from (2,2) to (3,2),
            // the new path starts at (3,2).
            var from = IsMoving ? _path[0] : _at;
            var path = FindPath(from, isGoal);
            if (path == null) return false;
            _path.Clear();
            if (from != _at) _path.Add(from);
            _path.AddRange(path);
            return true;
        }

        /// <summary>Leaves a cell it may not stand on (e.g. a wall built under it): walks to the nearest one it may, or is put there.</summary>
        public void LeaveBlockedCell()
        {
            // First tries walking to the nearest walkable cell. If none can be reached, a search
            // through every in-bounds cell moves the pawn directly to the nearest walkable one. If
            // there is none at all, nothing changes.
            if (SetDestination(IsWalkable)) return;
            var seen = new HashSet<Vector3Int> { _at };
            var queue = new Queue<Vector3Int>(seen);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                if (IsWalkable(c))
                {
                    PlaceAt(c);
                    return;
                }
                foreach (var d in Dirs)
                    if (_build.Grid.IsInsideBounds(c + d) && seen.Add(c + d)) queue.Enqueue(c + d);
            }
        }

        /// <summary>Breadth-first search on the 4-grid; the cells after <paramref name="from"/> up to the goal, or null.</summary>
        public List<Vector3Int> FindPath(Vector3Int from, Func<Vector3Int, bool> isGoal)
        {
            // Standing on a goal already gives an empty path. A start cell that is not walkable
            // never counts as a goal.
            if (IsWalkable(from) && isGoal(from)) return new List<Vector3Int>();

            // cameFrom is also the visited set. The start maps to itself so the walk back knows
            // where to stop.
            var cameFrom = new Dictionary<Vector3Int, Vector3Int> { [from] = from };
            var queue = new Queue<Vector3Int>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                foreach (var d in Dirs)
                {
                    var n = c + d;
                    if (cameFrom.ContainsKey(n) || !IsWalkable(n)) continue;
                    cameFrom[n] = c;
                    // Goals are tested when first reached, so the first one found is among the
                    // fewest steps away.
                    if (isGoal(n))
                    {
                        var path = new List<Vector3Int>();
                        // Walks back from the goal, leaving out the start, then reverses the list
                        // into walking order.
                        for (var p = n; p != from; p = cameFrom[p]) path.Add(p);
                        path.Reverse();
                        return path;
                    }
                    queue.Enqueue(n);
                }
            }
            return null;
        }

        private void Update()
        {
            float step = cellsPerSecond * Time.deltaTime;
            while (step > 0f && _path.Count > 0)
            {
                // If the next cell became blocked after planning, the path is replaced with a step
                // back to the centre of _at.
                if (_path[0] != _at && !IsWalkable(_path[0]))
                {
                    _path.Clear();
                    _path.Add(_at);
                    continue;
                }

                var delta = Centre(_path[0]) - transform.position;
                // Consecutive cells are neighbours, so movement is along one axis and this sum is
                // the true remaining distance.
                float distance = Mathf.Abs(delta.x) + Mathf.Abs(delta.y);
                if (distance > step)
                {
                    // At 3 cells per second and 1/30 of a second per frame, the step is 0.1, so
                    // crossing a cell takes 10 frames.
                    transform.position += delta * (step / distance);
                    return;
                }
                transform.position = Centre(_path[0]);
                // The leftover distance carries into the next cell, so the speed does not drop at
                // cell borders.
                step -= distance;
                _at = _path[0];
                _path.RemoveAt(0);
            }
        }

        private static Vector3 Centre(Vector3Int cell) => new Vector3(cell.x + 0.5f, cell.y + 0.5f, 0f);
    }
}
