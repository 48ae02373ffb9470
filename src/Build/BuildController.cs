using System.Collections.Generic;
using System.Linq;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Jobs;
using Brarinix.Sim;
using Brarinix.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    /// <summary>
    /// Owns the ship grid and the utility grid, the build items, blueprints and deconstruct orders,
    /// the rooms computed on every grid change, and the drawing of the grid's tilemaps.
    /// </summary>
    public class BuildController : MonoBehaviour
    {
        [SerializeField] private string resourcesBuildPath = "Build";
        [SerializeField] private int blueprintPriority = 3;

        [Header("Refs")]
        [SerializeField] private GridLayout gridLayout;
        [SerializeField] private JobManager jobs;
        [SerializeField] private OxygenSim oxygenSim;
        [SerializeField] private OverlayController overlay;
        [SerializeField] private ResourceWorld resourceWorld;
        [SerializeField] private DockTabsUI dockTabs;         // so we only place while the Build tab is active

        [Header("Tilemaps")]
        [SerializeField] private TileSetSO tileSet;
        [SerializeField] private Tilemap floorTilemap;
        [SerializeField] private Tilemap objectTilemap;
        [SerializeField] private Tilemap blueprintTilemap;
        [SerializeField] private Tilemap powerTilemap;
        [SerializeField] private Tilemap waterTilemap;
        [SerializeField] private Tilemap wasteTilemap;

        private readonly List<BuildItemSO> _items = new List<BuildItemSO>();
        private readonly Dictionary<string, BuildItemSO> _itemsById = new Dictionary<string, BuildItemSO>();
        private readonly Dictionary<Vector3Int, JobTask> _tasks = new Dictionary<Vector3Int, JobTask>();
        private Dictionary<int, RoomData> _rooms = new Dictionary<int, RoomData>();
        private BuildItemSO _activeItem;

        private static readonly Vector3Int[] Dirs =
        {
            new Vector3Int(0, 1, 0), new Vector3Int(1, 0, 0), new Vector3Int(0, -1, 0), new Vector3Int(-1, 0, 0)
        };

        public GridData Grid { get; private set; }
        public UtilityGridData UtilityGrid { get; private set; }

        private void Awake()
        {
            // A missing run context or config falls back to the default config's map size, so the
            // grids always get a size.
            var size = GameRunContext.Instance != null && GameRunContext.Instance.Config != null
                ? GameRunContext.Instance.Config.mapSize
                : new GameStartConfig().mapSize;
            Grid = new GridData(size, Vector3Int.zero);
            UtilityGrid = new UtilityGridData(size, Vector3Int.zero);

            // Items are keyed by asset name; two assets with the same name leave only the later
            // one findable by id.
            foreach (var item in Resources.LoadAll<BuildItemSO>(resourcesBuildPath))
            {
                _items.Add(item);
                _itemsById[item.name] = item;
            }
        }

        private void Update()
        {
            if (_activeItem == null || Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return;
            if (dockTabs == null || dockTabs.Current != DockTab.Build) return;
            if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return;
            if (Camera.main == null || gridLayout == null) return;

            Vector3 world = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            // Grid cells all sit at z 0, so the mouse point is flattened before converting it to a
            // cell.
            world.z = 0f;
            var cell = gridLayout.WorldToCell(world);
            // A cost of -1 charges the item's own costs for every material.
            if (!TryPlaceBlueprint(cell, _activeItem, blueprintPriority, -1))
                Debug.Log($"Cannot place {_activeItem.displayName} at {cell}.");
        }

        public BuildItemSO FindBuildItemById(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            return _itemsById.TryGetValue(itemId, out var item) ? item : null;
        }

        public void SetActiveBuildItem(BuildItemSO item)
        {
            _activeItem = item;
            if (item != null) Debug.Log($"Build: {item.displayName} selected.");
        }

        // ---------------------------
        // Blueprints and orders
        // ---------------------------

        /// <summary>Places a blueprint and its task if the cell is a valid target. alloysCost &lt; 0 = the item's costs.</summary>
        public bool TryPlaceBlueprint(Vector3Int cell, BuildItemSO item, int priority, int alloysCost)
        {
            if (item == null || !CanPlace(cell, item)) return false;

            // The cell is marked before the task is built, so later placements at or over this
            // cell are refused.
            var cd = Grid.GetCell(cell);
            cd.HasBlueprint = true;
            cd.BlueprintType = item.taskType;
            cd.BlueprintItemId = item.name;
            cd.BlueprintPriority = priority;
            Grid.OverwriteCellData(cell, cd);

            var task = new JobTask(item.taskType, cell, GetPotentialWorkCells(cell), priority, item.buildWorkSeconds, item.requiredConstructionSkill);
            // With an explicit cost only alloys are charged, even if the item also lists other
            // materials. A cost of 0 gives a task with no materials at all.
            AddMaterial(task, ResourceType.Alloys, alloysCost >= 0 ? alloysCost : item.costAlloys);
            if (alloysCost < 0)
            {
                AddMaterial(task, ResourceType.Electronics, item.costElectronics);
                AddMaterial(task, ResourceType.Substrate, item.costSubstrate);
                AddMaterial(task, ResourceType.Fuel, item.costFuel);
            }
            Queue(cell, task);
            RedrawTilemaps();
            return true;
        }

        private static void AddMaterial(JobTask task, ResourceType type, int amount)
        {
            // Zero or negative amounts add no entry, so the task never waits for them.
            if (amount > 0) task.Materials[type] = amount;
        }

        private void Queue(Vector3Int cell, JobTask task)
        {
            // There is at most one task per cell. A new task at the same cell cancels the one it
            // replaces.
            if (_tasks.TryGetValue(cell, out var old)) old.Cancel();
            _tasks[cell] = task;
            if (jobs != null) jobs.AddTask(task);
        }

        public bool CanPlace(Vector3Int cell, BuildItemSO item)
        {
            if (!Grid.IsInsideBounds(cell)) return false;
            var cd = Grid.GetCell(cell);
            // A cell holding a blueprint, or covered by another blueprint's footprint, takes
            // nothing else.
            if (cd.HasBlueprint || UnderBlueprint(cell)) return false;

            // A conduit does not check the cell type. It only needs the cell to lack a conduit of
            // its own kind, so all three kinds can share a cell.
            if (item.isUtility && item.isConduit)
            {
                var u = UtilityGrid.GetCell(cell);
                return item.utilityType switch
                {
                    UtilityType.Power => !u.hasWire,
                    UtilityType.Water => !u.hasSupplyPipe,
                    UtilityType.Waste => !u.hasWastePipe,
                    _ => false
                };
            }

            if (item.isUtility && item.isDevice)
                return cd.Type == CellType.Floor && !UtilityGrid.GetCell(cell).hasDevice;

            if (item.placeObjectType != ObjectType.None)
            {
                // Every footprint cell must be in bounds, bare floor, and free of blueprints, not
                // only the anchor.
                foreach (var c in Footprint(cell, item))
                {
                    if (!Grid.IsInsideBounds(c)) return false;
                    var f = Grid.GetCell(c);
                    if (f.Type != CellType.Floor || f.Object != ObjectType.None || f.HasBlueprint || UnderBlueprint(c)) return false;
                }
                return true;
            }

            // Cell types only move up: empty to scaffold, empty or scaffold to floor. A wall also
            // fits on floor that has no object and no device.
            return item.placeCellType switch
            {
                CellType.Scaffold => cd.Type == CellType.Empty,
                CellType.Floor => cd.Type == CellType.Empty || cd.Type == CellType.Scaffold,
                CellType.Wall => cd.Type == CellType.Empty || cd.Type == CellType.Scaffold || (cd.Type == CellType.Floor && cd.Object == ObjectType.None && !UtilityGrid.GetCell(cell).hasDevice),
                _ => false
            };
        }

        /// <summary>True when a blueprint's footprint (every cell of an object) covers the cell.</summary>
        private bool UnderBlueprint(Vector3Int cell)
        {
            // Deconstruct tasks are keyed here too. Their cells carry no blueprint item, so they
            // are skipped. The cost grows with the number of tasks times footprint size.
            foreach (var anchor in _tasks.Keys)
            {
                var item = FindBuildItemById(Grid.GetCell(anchor).BlueprintItemId);
                if (item != null && Footprint(anchor, item).Contains(cell)) return true;
            }
            return false;
        }

        private static IEnumerable<Vector3Int> Footprint(Vector3Int anchor, BuildItemSO item)
        {
            // Sizes below 1 count as 1. For example, size (2,3) with pivot (1,0) at anchor (5,5)
            // covers x 4..5 and y 5..7.
            var size = new Vector2Int(Mathf.Max(1, item.size.x), Mathf.Max(1, item.size.y));
            for (int x = 0; x < size.x; x++)
            for (int y = 0; y < size.y; y++)
                yield return new Vector3Int(anchor.x - item.pivot.x + x, anchor.y - item.pivot.y + y, 0);
        }

        /// <summary>Called by the pawn that finished the work: applies the blueprint's item to the grid.</summary>
        public bool CompleteBlueprint(Vector3Int cell)
        {
            var cd = Grid.GetCell(cell);
            if (!cd.HasBlueprint) return false;
            var item = FindBuildItemById(cd.BlueprintItemId);
            // Only blocking objects and walls push stacks aside. If a stack cannot move, the call
            // returns false and the blueprint and its task stay as they are. Stacks already moved
            // from earlier footprint cells remain where they were moved.
            var covered = item != null ? Footprint(cell, item).ToList() : null;
            if (item != null && (item.placeObjectType != ObjectType.None ? item.blocksWalkability : item.placeCellType == CellType.Wall)
                && !covered.All(c => MoveStackOffBlockedCell(c, covered))) return false;
            // The blueprint and its task end before the item check. A blueprint whose item id no
            // longer resolves is therefore dropped with no effect.
            cd.HasBlueprint = false;
            cd.BlueprintItemId = null;
            Grid.OverwriteCellData(cell, cd);
            FinishTask(cell);
            if (item == null) return false;

            if (item.isUtility && item.isConduit)
            {
                if (item.utilityType == UtilityType.Power) UtilityGrid.SetWire(cell, item.name);
                else if (item.utilityType == UtilityType.Water) UtilityGrid.SetSupplyPipe(cell, item.name);
                else UtilityGrid.SetWastePipe(cell, item.name);
            }
            else if (item.isUtility && item.isDevice)
            {
                // New devices always start at rotation 0.
                UtilityGrid.SetDevice(cell, item.name, 0);
            }
            else if (item.placeObjectType != ObjectType.None)
            {
                foreach (var c in Footprint(cell, item))
                {
                    var f = Grid.GetCell(c);
                    f.Object = item.placeObjectType;
                    f.ObjectItemId = item.name;
                    f.ObjectBlocksWalk = item.blocksWalkability;
                    f.DoorSealed = false;
                    f.IsBed = item.placeObjectType == ObjectType.Bed;
                    f.BedRootX = cell.x; // every object's cells keep its anchor, so that any of them takes it down whole
                    f.BedRootY = cell.y;
                    Grid.OverwriteCellData(c, f);
                }
            }
            else
            {
                cd = Grid.GetCell(cell);
                cd.Type = item.placeCellType;
                // A wall keeps its item id because the wall visuals are looked up from it. Floor
                // and scaffold keep none.
                cd.ObjectItemId = item.placeCellType == CellType.Wall ? item.name : null;
                Grid.OverwriteCellData(cell, cd);
            }

            NotifyGridChanged();
            return true;
        }

        // Stacks lie on floor or scaffold only: what a wall or a blocking object will cover moves to the nearest cells,
        // anywhere on the grid outside the covered ones, that a pawn can stand on and that can take it. False, moving nothing, where there is no room for all of it.
        private bool MoveStackOffBlockedCell(Vector3Int cell, List<Vector3Int> covered)
        {
            // No resource world, or no stack on the cell, counts as nothing to move.
            if (resourceWorld == null || !resourceWorld.TryGetStack(cell, out var stack) || stack == null) return true;
            var def = stack.Def;
            // This scans the whole grid on each call. Candidates are ordered by grid distance
            // (|dx| + |dy|) from the covered cell.
            var targets = Grid.AllCellsInBounds().Where(c => !covered.Contains(c) && IsStandable(c) && resourceWorld.CanAccept(def, 1, c))
                .OrderBy(c => Mathf.Abs(c.x - cell.x) + Mathf.Abs(c.y - cell.y)).ToList();
            int room = 0;
            foreach (var c in targets)
                room += resourceWorld.TryGetStack(c, out var there) ? there.Def.stackLimit - there.Amount : def.stackable ? def.stackLimit : 1;
            if (room < stack.Amount) return false;

            int left = stack.Amount;
            // The loop ends because the room check above showed the targets can hold the whole
            // amount.
            for (int i = 0; left > 0; i++)
            {
                resourceWorld.TrySpawn(def, left, targets[i], out int placed);
                stack.Take(placed);
                left -= placed;
            }
            return true;
        }

        public void CancelBlueprintAt(Vector3Int cell)
        {
            var cd = Grid.GetCell(cell);
            if (!cd.HasBlueprint) return;
            cd.HasBlueprint = false;
            cd.BlueprintItemId = null;
            Grid.OverwriteCellData(cell, cd);
            if (_tasks.TryGetValue(cell, out var task))
            {
                task.Cancel();
                _tasks.Remove(cell);
            }
            RedrawTilemaps();
        }

        public void RequestDeconstruct(Vector3Int cell, int priority)
        {
            if (!Grid.IsInsideBounds(cell)) return;
            var cd = Grid.GetCell(cell);
            var u = UtilityGrid.GetCell(cell);
            // A blueprinted cell, or an empty cell with no utilities, has nothing to take down.
            if (cd.HasBlueprint || (cd.Type == CellType.Empty && !u.AnyUtility)) return;
            // A repeated order for a cell that already has an open deconstruct task is ignored.
            // Any other task at the cell is replaced by Queue.
            if (_tasks.TryGetValue(cell, out var queued) && queued.Type == TaskType.Deconstruct && queued.IsOpen) return;

            // Only objects use their item's work time. Walls, floors and utilities take 1.5 s.
            var item = FindBuildItemById(cd.Object != ObjectType.None ? cd.ObjectItemId : null);
            float seconds = item != null ? item.deconstructWorkSeconds : 1.5f;
            Queue(cell, new JobTask(TaskType.Deconstruct, cell, GetPotentialWorkCells(cell), priority, seconds));
        }

        /// <summary>Called by the pawn that finished a deconstruct order: removes the top thing on the cell.</summary>
        public void CompleteDeconstruct(Vector3Int cell)
        {
            // Each order removes one layer, in this order: object, device, all conduits, then one
            // step of the cell type.
            FinishTask(cell);
            var cd = Grid.GetCell(cell);
            var u = UtilityGrid.GetCell(cell);

            if (cd.Object != ObjectType.None)
            {
                // A root x of int.MinValue counts as no stored anchor, so only this cell is
                // cleared.
                var root = cd.BedRootX != int.MinValue ? new Vector3Int(cd.BedRootX, cd.BedRootY, 0) : cell;
                var item = FindBuildItemById(cd.ObjectItemId);
                IEnumerable<Vector3Int> cells = item != null ? Footprint(root, item) : new[] { cell };
                foreach (var c in cells)
                {
                    var f = Grid.GetCell(c);
                    // Footprint cells now holding a different object are left alone.
                    if (f.Object != cd.Object) continue;
                    // Type, room and any blueprint survive; every object field is reset.
                    var cleared = CellData.CreateEmpty();
                    cleared.Type = f.Type;
                    cleared.RoomId = f.RoomId;
                    cleared.HasBlueprint = f.HasBlueprint;
                    cleared.BlueprintType = f.BlueprintType;
                    cleared.BlueprintItemId = f.BlueprintItemId;
                    cleared.BlueprintPriority = f.BlueprintPriority;
                    Grid.OverwriteCellData(c, cleared);
                }
            }
            else if (u.hasDevice) UtilityGrid.ClearDevice(cell);
            else if (u.AnyUtility) UtilityGrid.ClearConduits(cell);
            else
            {
                // Floor drops to scaffold. Wall and scaffold drop straight to empty.
                cd.Type = cd.Type == CellType.Floor ? CellType.Scaffold : CellType.Empty;
                cd.ObjectItemId = null;
                Grid.OverwriteCellData(cell, cd);
            }

            NotifyGridChanged();
        }

        private void FinishTask(Vector3Int cell)
        {
            if (!_tasks.TryGetValue(cell, out var task)) return;
            task.Complete();
            _tasks.Remove(cell);
        }

        /// <summary>Re-queues a task for every blueprint on the grid (after a load).</summary>
        public void RequeueBlueprintTasks()
        {
            foreach (var cell in Grid.AllCellsInBounds())
            {
                var cd = Grid.GetCell(cell);
                if (!cd.HasBlueprint) continue;
                var item = FindBuildItemById(cd.BlueprintItemId);
                // The flag is cleared first because CanPlace refuses a cell that already has a
                // blueprint; placing sets it again. If the item is gone or placement fails, the
                // blueprint is lost. Costs are always the item's own, so an explicit alloys cost
                // is not kept.
                cd.HasBlueprint = false;
                Grid.OverwriteCellData(cell, cd);
                TryPlaceBlueprint(cell, item, cd.BlueprintPriority, -1);
            }
        }

        public void CreateBlueprintForTask(Vector3Int cell, TaskType type, int cost, string itemId)
        {
            var item = FindBuildItemById(itemId);
            // An unknown id falls back to the first item with the same task type.
            if (item == null) item = _items.Find(i => i.taskType == type);
            TryPlaceBlueprint(cell, item, blueprintPriority, cost);
        }

        public void ToggleDoorAt(Vector3Int cell)
        {
            var cd = Grid.GetCell(cell);
            if (cd.Object != ObjectType.Door) return;
            cd.DoorSealed = !cd.DoorSealed;
            Grid.OverwriteCellData(cell, cd);
            NotifyGridChanged();
        }

        public void RemoveWallAt(Vector3Int cell)
        {
            var cd = Grid.GetCell(cell);
            if (cd.Type != CellType.Wall) return;
            // This skips the deconstruct steps: the wall goes straight to empty, not to scaffold.
            cd.Type = CellType.Empty;
            cd.ObjectItemId = null;
            Grid.OverwriteCellData(cell, cd);
            NotifyGridChanged();
        }

        public void PlaceInitialFloorRect(Vector3Int bottomLeft, int width, int height)
        {
            for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
            {
                var c = new Vector3Int(bottomLeft.x + x, bottomLeft.y + y, 0);
                // Out-of-bounds cells are skipped. Any object on a cell stays; only the type is
                // set.
                if (!Grid.IsInsideBounds(c)) continue;
                var cd = Grid.GetCell(c);
                cd.Type = CellType.Floor;
                Grid.OverwriteCellData(c, cd);
            }
            NotifyGridChanged();
        }

        /// <summary>Cells a pawn can stand on to work at the cell: the cell itself and its neighbours, diagonals last (a hull's corner).</summary>
        public List<Vector3Int> GetPotentialWorkCells(Vector3Int cell)
        {
            // The order sets preference: the cell itself, then up, right, down, left, then the
            // diagonals.
            var result = new List<Vector3Int>();
            if (IsStandable(cell)) result.Add(cell);
            foreach (var d in Dirs)
                if (IsStandable(cell + d)) result.Add(cell + d);
            foreach (var d in new[] { new Vector3Int(1, 1, 0), new Vector3Int(1, -1, 0), new Vector3Int(-1, -1, 0), new Vector3Int(-1, 1, 0) })
                if (IsStandable(cell + d)) result.Add(cell + d);
            return result;
        }

        public bool IsStandable(Vector3Int c)
        {
            if (!Grid.IsInsideBounds(c)) return false;
            var cd = Grid.GetCell(c);
            if (cd.Type != CellType.Floor && cd.Type != CellType.Scaffold) return false;
            // A sealed door cannot be stood on; an open one can.
            return !cd.ObjectBlocksWalk && !(cd.Object == ObjectType.Door && cd.DoorSealed);
        }

        // ---------------------------
        // Rooms
        // ---------------------------

        public void NotifyGridChanged()
        {
            // Rooms come first because the oxygen sim and the overlay take the new room map.
            RecomputeRooms();
            if (oxygenSim != null) oxygenSim.Initialise(Grid, _rooms);
            if (overlay != null)
            {
                overlay.Initialise(Grid, _rooms);
                overlay.Redraw();
            }
            RedrawTilemaps();
        }

        /// <summary>
        /// Doors never join a room, so a door always separates the rooms on its two sides.
        /// </summary>
        private static bool IsRoomCell(CellData cd) => cd.Type == CellType.Floor && cd.Object != ObjectType.Door;

        private bool IsOutside(Vector3Int c)
        {
            // Out of bounds, empty and scaffold all count as open to space.
            if (!Grid.IsInsideBounds(c)) return true;
            var t = Grid.GetCell(c).Type;
            return t == CellType.Empty || t == CellType.Scaffold;
        }

        private void RecomputeRooms()
        {
            // O2 per tile that each cell of a sealed room carries over into its new room.
            var carried = new Dictionary<Vector3Int, float>();
            foreach (var c in Grid.AllCellsInBounds())
            {
                var cd = Grid.GetCell(c);
                // Only sealed rooms (no leak edges) pass their oxygen on. Cells from leaky rooms
                // start fresh at 1.
                if (cd.RoomId >= 0 && _rooms.TryGetValue(cd.RoomId, out var old) && old.LeakEdges == 0)
                    carried[c] = old.OxygenPerTile;
                if (cd.RoomId != -1)
                {
                    cd.RoomId = -1;
                    Grid.OverwriteCellData(c, cd);
                }
            }

            var rooms = new Dictionary<int, RoomData>();
            var queue = new Queue<Vector3Int>();
            foreach (var start in Grid.AllCellsInBounds())
            {
                var sd = Grid.GetCell(start);
                if (!IsRoomCell(sd) || sd.RoomId >= 0) continue;

                // Ids are given 0, 1, ... in scan order and change between recomputes. This is why
                // oxygen is carried per cell, not per room id.
                var room = new RoomData { Id = rooms.Count };
                rooms[room.Id] = room;
                sd.RoomId = room.Id;
                Grid.OverwriteCellData(start, sd);
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    room.Volume++;
                    // For example, 3 cells carried at 0.5 plus 2 new cells give Oxygen 3.5 over
                    // Volume 5.
                    room.Oxygen += carried.TryGetValue(c, out var o2) ? o2 : 1f;

                    foreach (var d in Dirs)
                    {
                        var n = c + d;
                        // Each side of a room cell that faces outside is one leak edge. Walls add
                        // none.
                        if (IsOutside(n)) { room.LeakEdges++; continue; }
                        var nd = Grid.GetCell(n);
                        // An open door with outside directly behind it leaks, even though the door
                        // itself is not in the room.
                        if (nd.Object == ObjectType.Door && !nd.DoorSealed && IsOutside(n + d)) room.LeakEdges++;
                        if (!IsRoomCell(nd) || nd.RoomId >= 0) continue;
                        nd.RoomId = room.Id;
                        Grid.OverwriteCellData(n, nd);
                        queue.Enqueue(n);
                    }
                }
            }

            _rooms = rooms;
        }

        // ---------------------------
        // Tilemaps
        // ---------------------------

        private void RedrawTilemaps()
        {
            // The whole grid is redrawn on every change, so the cost grows with map size.
            if (floorTilemap != null) floorTilemap.ClearAllTiles();
            if (objectTilemap != null) objectTilemap.ClearAllTiles();
            if (blueprintTilemap != null) blueprintTilemap.ClearAllTiles();

            foreach (var c in Grid.AllCellsInBounds())
            {
                var cd = Grid.GetCell(c);
                if (floorTilemap != null) floorTilemap.SetTile(c, CellTile(c, cd));
                if (objectTilemap != null) objectTilemap.SetTile(c, ObjectTile(c, cd));
                if (blueprintTilemap != null && tileSet != null) blueprintTilemap.SetTile(c, cd.HasBlueprint ? tileSet.BlueprintTile : null);
            }

            DrawConduits(powerTilemap, UtilityNetworkUtil.NetKind.Power);
            DrawConduits(waterTilemap, UtilityNetworkUtil.NetKind.WaterSupply);
            DrawConduits(wasteTilemap, UtilityNetworkUtil.NetKind.WaterWaste);
        }

        private bool IsWall(Vector3Int c) => Grid.IsInsideBounds(c) && Grid.GetCell(c).Type == CellType.Wall;

        private TileBase CellTile(Vector3Int c, CellData cd)
        {
            if (tileSet == null) return null;
            switch (cd.Type)
            {
                case CellType.Scaffold: return tileSet.ScaffoldTile;
                case CellType.Floor: return tileSet.FloorTile;
                case CellType.Wall:
                    var visuals = FindBuildItemById(cd.ObjectItemId)?.wallVisuals;
                    if (visuals == null) return tileSet.WallTile;
                    int mask = 0;
                    // Bit 0 is up, 1 right, 2 down, 3 left. For example, walls to the left and
                    // right give mask 10.
                    for (int i = 0; i < Dirs.Length; i++)
                        if (IsWall(c + Dirs[i])) mask |= 1 << i;
                    return visuals.Get(mask);
                default: return null;
            }
        }

        private TileBase ObjectTile(Vector3Int c, CellData cd)
        {
            var item = FindBuildItemById(cd.ObjectItemId);
            if (cd.Object == ObjectType.Door)
            {
                // A door counts as horizontal when it has walls on both its left and its right.
                bool horizontal = IsWall(c + Dirs[1]) && IsWall(c + Dirs[3]);
                return item != null && item.doorVisuals != null ? item.doorVisuals.GetTile(horizontal, !cd.DoorSealed) : tileSet?.DoorTile;
            }
            if (cd.Object != ObjectType.None)
            {
                if (item != null && item.objectTile != null) return item.objectTile;
                if (tileSet == null) return null;
                return cd.Object switch
                {
                    ObjectType.Hydroponics => tileSet.HydroTile,
                    ObjectType.Engine => tileSet.EngineTile,
                    ObjectType.Command => tileSet.CommandTile,
                    _ => null
                };
            }

            var u = UtilityGrid.GetCell(c);
            var device = u.hasDevice ? FindBuildItemById(u.deviceItemId) : null;
            if (device == null) return null;
            // Degrees map to quarter turns: 270 gives 3, and 450 wraps to 1.
            if (device.rotatable && device.rotations != null) return device.rotations.Get((Rotation4)(u.rotation / 90 % 4));
            return device.objectTile != null ? device.objectTile : device.tile;
        }

        private void DrawConduits(Tilemap tm, UtilityNetworkUtil.NetKind kind)
        {
            if (tm == null) return;
            tm.ClearAllTiles();
            foreach (var kv in UtilityGrid.AllOccupiedCells())
            {
                var u = kv.Value;
                if (!UtilityNetworkUtil.HasConduit(u, kind)) continue;
                string id = kind == UtilityNetworkUtil.NetKind.Power ? u.wireItemId
                    : kind == UtilityNetworkUtil.NetKind.WaterSupply ? u.supplyPipeItemId : u.wastePipeItemId;
                var item = FindBuildItemById(id);
                if (item == null) continue;

                int mask = 0;
                for (int i = 0; i < Dirs.Length; i++)
                    if (UtilityNetworkUtil.AreConnected(UtilityGrid, this, kv.Key, kv.Key + Dirs[i], kind)) mask |= 1 << i;

                TileBase tile = item.tile;
                var rot = Rotation4.R0;
                if (item.conduitVisuals != null) item.conduitVisuals.GetVisual(mask, false, out tile, out rot);
                tm.SetTile(kv.Key, tile);
                // A negative z angle turns the tile clockwise by 90° for each step of rot.
                tm.SetTransformMatrix(kv.Key, Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -90f * (int)rot)));
            }
        }
    }
}
