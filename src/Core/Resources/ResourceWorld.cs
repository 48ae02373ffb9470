/*
 * Indexes every ResourceStack in the world by grid cell and places new resources onto Floor or
 * Scaffold cells of the build grid. A new amount either merges into a matching stackable pile on
 * that cell or instantiates a fresh pile from the prefab. The index is read for nearest-pile
 * searches, totals and bulk withdrawal, and it is also written to and rebuilt for save games.
 * Entries are removed when a pile's OnDestroy calls NotifyStackDestroyed, or lazily when a
 * destroyed pile is found while placing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Brarinix.Grid;
using Brarinix.Build;
using Brarinix.Save;

namespace Brarinix.Core.Resources
{
    public class ResourceWorld : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private GridLayout gridLayout;
        [SerializeField] private Tilemap refTilemap;
        [SerializeField] private BuildController build;

        [Header("Prefab")]
        [SerializeField] private ResourceStack stackPrefab;
        [SerializeField] private Transform stackParent;
        [SerializeField] private List<ResourceDefSO> defs = new List<ResourceDefSO>();

        /// <summary>
        /// Built in Awake. If two defs share a resourceType, the later one in the list wins.
        /// </summary>
        private Dictionary<ResourceType, ResourceDefSO> _defByType;

        public IEnumerable<ResourceStack> AllStacks()
        {
            foreach (var kv in _stackAt)
                if (kv.Value != null) yield return kv.Value;
        }

        /// <summary>
        /// Entries can point at piles Unity has already destroyed; these compare equal to null, so
        /// every reader skips or removes them.
        /// </summary>
        private readonly Dictionary<Vector3Int, ResourceStack> _stackAt = new Dictionary<Vector3Int, ResourceStack>();

        void Awake()
        {
            _defByType = new Dictionary<ResourceType, ResourceDefSO>();
            foreach (var d in defs)
            {
                if (d != null)
                    _defByType[d.resourceType] = d;
            }
        }

        public ResourceDefSO GetDef(ResourceType t)
        {
            return (_defByType != null && _defByType.TryGetValue(t, out var d)) ? d : null;
        }

        public bool TryGetStack(Vector3Int cell, out ResourceStack stack) => _stackAt.TryGetValue(cell, out stack);
        
        /// <summary>
        /// Distance is Manhattan on x and y, ignoring z; a pile at (2,1) is 3 away from (0,0).
        /// Because the comparison is strict, a tie keeps the first pile found in dictionary order.
        /// The accept filter runs only for piles closer than the current best, and reserved units
        /// do not count toward minUnits.
        /// </summary>
        public bool TryFindNearestStack(Vector3Int from, ResourceType type, int minUnits, out ResourceStack stack, System.Func<ResourceStack, bool> accept = null)
        {
            stack = null;
            int best = int.MaxValue;

            foreach (var kv in _stackAt)
            {
                var s = kv.Value;
                if (s == null) continue;
                if (s.Def.resourceType != type) continue;
                if (s.AvailableUnits < minUnits) continue;

                int d = Mathf.Abs(kv.Key.x - from.x) + Mathf.Abs(kv.Key.y - from.y);
                if (d < best && (accept == null || accept(s)))
                {
                    best = d;
                    stack = s;
                }
            }

            return stack != null;
        }
        public bool HasStack(Vector3Int cell) => _stackAt.ContainsKey(cell);

        public bool TrySpawn(ResourceDefSO def, int amount, Vector3Int cell, out int accepted)
        {
            accepted = 0;
            if (def == null || amount <= 0) return false;
            if (build == null || !build.Grid.IsInsideBounds(cell)) return false;

            // flooring only
            var cd = build.Grid.GetCell(cell);
            if (cd.Type != CellType.Floor && cd.Type != CellType.Scaffold) return false;

            // If a stack exists here, try merge
            if (_stackAt.TryGetValue(cell, out var existing))
            {
                // Stale reference (destroyed) → treat as empty
                if (existing == null)
                {
                    _stackAt.Remove(cell);
                    existing = null;
                }
                else
                {
                    // On merge, only the units that fit are accepted. A pile at 45/50 given 20
                    // accepts 5 and returns true, and the other 15 are not placed. A full pile
                    // returns false.
                    if (!CanMerge(existing.Def, def)) return false;
                    accepted = existing.Add(amount);
                    return accepted > 0;
                }
            }

            // Need prefab to create a new stack
            if (stackPrefab == null) return false;

            // A new pile takes at most one stack's worth: with 120 offered and a limit of 50, it
            // places 50 and reports accepted = 50.
            int room = def.stackable ? def.stackLimit : 1;
            int toPlace = Mathf.Min(amount, room);

            // The tilemap's cell centre is used when a tilemap is assigned; otherwise the position
            // falls back to gridLayout.CellToWorld.
            Vector3 pos = (refTilemap != null)
                ? refTilemap.GetCellCenterWorld(cell)
                : gridLayout.CellToWorld(cell);

            var st = Instantiate(
                stackPrefab,
                (stackParent != null) ? stackParent : transform
            );

            st.transform.position = pos;
            // Initialise sets the pile's Cell, which NotifyStackDestroyed later uses to find this
            // entry.
            st.Initialise(def, toPlace, cell);

            _stackAt[cell] = st;
            accepted = toPlace;
            return true;
        }

        public void NotifyStackDestroyed(ResourceStack stack)
        {
            if (stack == null) return;

            // Only remove if this stack is still the one at the cell
            if (_stackAt.TryGetValue(stack.Cell, out var cur) && cur == stack)
                _stackAt.Remove(stack.Cell);
        }

        /// <summary>
        /// The sum includes units that are reserved.
        /// </summary>
        public int GetTotal(ResourceType type)
        {
            int total = 0;
            foreach (var kv in _stackAt)
            {
                var s = kv.Value;
                if (s == null) continue;
                if (s.Def == null) continue;

                if (s.Def.resourceType == type)
                    total += s.Amount;
            }
            return total;
        }
        /// <summary>
        /// Withdraws up to amount from piles of the type in dictionary order, touching only
        /// unreserved units, and returns how many it took. With a request of 30 against piles that
        /// have 20 and 15 available, it takes 20 and then 10. Take on an emptied pile calls
        /// Destroy, which Unity defers to the end of the frame, so the dictionary is not changed
        /// during this loop.
        /// </summary>
        public int TakeFromWorld(ResourceType type, int amount)
        {
            int remaining = amount;

            foreach (var kv in _stackAt)
            {
                var s = kv.Value;
                if (s == null) continue;
                if (s.Def == null) continue;
                if (s.Def.resourceType != type) continue;

                int canTake = Mathf.Min(remaining, s.AvailableUnits);
                if (canTake > 0)
                {
                    s.Take(canTake);
                    remaining -= canTake;
                    if (remaining <= 0) break;
                }
            }

            return amount - remaining;
        }

        /// <summary>
        /// Checks the same conditions as TrySpawn without placing anything, but it removes stale
        /// entries as a side effect. Capacity here is judged against stackLimit even for a
        /// non-stackable def, though CanMerge already rejects those.
        /// </summary>
        public bool CanAccept(ResourceDefSO def, int amount, Vector3Int cell)
        {
            if (def == null || amount <= 0)
                return false;

            if (build == null || !build.Grid.IsInsideBounds(cell))
                return false;

            // Flooring-only
            var cd = build.Grid.GetCell(cell);
            if (cd.Type != CellType.Floor && cd.Type != CellType.Scaffold)
                return false;

            if (_stackAt.TryGetValue(cell, out var existing))
            {
                if (existing == null)
                {
                    // stale entry, treat as empty
                    _stackAt.Remove(cell);
                    return true;
                }

                if (!CanMerge(existing.Def, def))
                    return false;

                // Does it still have capacity?
                return existing.Amount < existing.Def.stackLimit;
            }

            // no stack here yet
            return true;
        }

        /// <summary>
        /// Piles merge when both defs are stackable and share a resourceType, even if they are
        /// different assets. The pile keeps its existing def.
        /// </summary>
        private static bool CanMerge(ResourceDefSO existing, ResourceDefSO incoming)
        {
            if (existing == null || incoming == null) return false;
            if (!existing.stackable || !incoming.stackable) return false;

            // only merge identical resource types
            return existing.resourceType == incoming.resourceType;
        }
        /// <summary>
        /// Tries the given cell first, then the square rings around it out to maxRadius. Ring r
        /// holds 8r cells, so 8 at radius 1 and 16 at radius 2. It stops at the first placement
        /// that accepts anything, so with a partial merge the leftover is neither placed nor
        /// reported.
        /// </summary>
        public bool TrySpawnNear(ResourceDefSO def, int amount, Vector3Int near, int maxRadius, out int accepted)
        {
            accepted = 0;
            if (def == null || amount <= 0) return false;

            if (TrySpawn(def, amount, near, out accepted) && accepted > 0)
                return true;

            // Expanding rings: 1,2,3...
            for (int r = 1; r <= maxRadius; r++)
            {
                // check full ring perimeter
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dy = -r; dy <= r; dy++)
                    {
                        // Cells strictly inside the ring belong to smaller radii that were already
                        // tried.
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;

                        Vector3Int c = new Vector3Int(near.x + dx, near.y + dy, near.z);
                        // A 1-unit CanAccept acts as a cheap filter, so TrySpawn runs only on
                        // cells that can take at least something.
                        if (!CanAccept(def, 1, c))
                            continue;

                        // Try to place/dump what we have into this cell (merge or create)
                        if (TrySpawn(def, amount, c, out int got))
                        {
                            accepted = got;
                            if (accepted > 0) return true; // allow partial placements
                        }
                    }
                }
            }

            accepted = 0;
            return false;
        }

        /// <summary>
        /// Each record stores only the type, amount and cell. Reservations and the specific def
        /// asset are not saved, and the list is cleared first even when there are no piles.
        /// </summary>
        public void CaptureSaveState(List<SavedResourceStack> outStacks)
        {
            if (outStacks == null) return;
            outStacks.Clear();

            foreach (var kv in _stackAt)
            {
                var st = kv.Value;
                if (st == null) continue;
                if (st.Def == null) continue;
                if (st.Amount <= 0) continue;

                outStacks.Add(new SavedResourceStack
                {
                    type = st.Def.resourceType,
                    amount = st.Amount,
                    cell = kv.Key
                });
            }
        }

        /// <summary>
        /// Destroy is deferred, so the old piles' OnDestroy callbacks arrive after the new piles
        /// are registered. The identity check in NotifyStackDestroyed keeps those late callbacks
        /// from unregistering the new piles.
        /// </summary>
        public void ApplySaveState(List<SavedResourceStack> stacks)
        {
            // Destroy existing stacks
            foreach (var kv in _stackAt)
            {
                if (kv.Value != null)
                    Destroy(kv.Value.gameObject);
            }
            _stackAt.Clear();

            if (stacks == null) return;

            for (int i = 0; i < stacks.Count; i++)
            {
                var s = stacks[i];
                if (s.amount <= 0) continue;

                // The def is looked up by type only. A saved amount above the def's stack limit is
                // cut to one pile's worth by TrySpawn, because each cell starts empty here.
                var def = GetDef(s.type);
                if (def == null) continue;

                // This will create deterministically on the same cell
                TrySpawn(def, s.amount, s.cell, out _);
            }
        }
    }
}
