/*
 * Runs the per-room oxygen simulation on a fixed timer. Each tick adds hydroponics and build-item
 * production, subtracts crew breathing and leak loss, clamps each room, diffuses between adjacent
 * rooms through OxygenEqualiser, then records the colony average and its running maximum.
 * Initialise must supply the grid and room map first, and Update does nothing while the grid,
 * rooms or crop database are missing. The room dictionary is the caller's own instance and is also
 * exposed through Rooms, so changes to its RoomData objects are seen by every holder.
 */
using System.Collections.Generic;
using Brarinix.Agents;
using Brarinix.Grid;
using Brarinix.Sim;
using Brarinix.Build;
using UnityEngine;

namespace Brarinix.Sim
{
    
    public class OxygenSim : MonoBehaviour
    {
        public float AverageOxygenPerTile { get; private set; }

        public float MaxAverageOxygenPerTile { get; private set; }

        [Header("Tick")]
        [SerializeField] private float tickIntervalSeconds = 0.5f;

        [Header("Crew")]
        [SerializeField] private float o2PerCrewPerTick = 0.03f;

        [Header("Leaks")]
        [SerializeField, Range(0f, 1f)] private float o2LostPerLeakEdgePerTick = 0.02f;

        [Header("Airflow")]
        [SerializeField, Range(0f, 1f)] private float doorDiffusionRate = 0.15f;

        [SerializeField] private CrewManager crewManager;
        [SerializeField] private PowerSystem powerSystem;

        [SerializeField] private float secondsPerDay = 18f;

        [Header("Refs")]
        [SerializeField] private BuildController buildController;
        [SerializeField] private CropDatabase cropDb;

        private Dictionary<int, RoomData> _rooms = new Dictionary<int, RoomData>();
        private GridData _grid;
        private float _timer;

        /// <summary>
        /// Keeps the inspector value so the difficulty multiplier scales the base rate instead of a
        /// rate that has already been scaled.
        /// </summary>
        private float _baseO2PerCrewPerTick;

        public void Initialise(GridData grid, Dictionary<int, RoomData> rooms)
        {
            _grid = grid;
            _rooms = rooms;
        }

        private void Awake()
        {
            _baseO2PerCrewPerTick = o2PerCrewPerTick;
            o2PerCrewPerTick = _baseO2PerCrewPerTick * RunDifficulty.Current.CrewO2UseMultiplier;
        }

        private void Update()
        {
            if (_grid == null || _rooms == null || cropDb == null) return;

            _timer += Time.deltaTime;
            if (_timer < tickIntervalSeconds) return;
            // The timer resets to zero instead of subtracting the interval, so time past
            // tickIntervalSeconds is dropped and at most one tick runs per frame.
            _timer = 0f;

            TickOxygen();
        }

        private void TickOxygen()
        {
            // Total volume
            int totalVolume = 0;
            foreach (var r in _rooms.Values)
                totalVolume += r.Volume;

            // With no total volume nothing changes this tick, which also keeps the average below
            // from dividing by zero.
            if (totalVolume <= 0) return;

            // Crew count per room
            var crewInRoom = new Dictionary<int, int>();
            foreach (var r in _rooms.Values)
                crewInRoom[r.Id] = 0;

            if (crewManager != null)
            {
                foreach (var runtime in crewManager.CrewRuntime)
                {
                    if (!runtime.Data.IsAlive || runtime.Pawn == null) continue;

                    int roomId = runtime.Pawn.CurrentRoomId();

                    // Crew whose pawn reports a negative room id or a room absent from the map are
                    // not counted and use no oxygen.
                    if (roomId >= 0 && crewInRoom.ContainsKey(roomId))
                        crewInRoom[roomId]++;
                }
            }
            
            // 1) Hydroponics oxygen production (per tick)
            foreach (var cell in _grid.AllCellsInBounds())
            {
                var data = _grid.GetCell(cell);
                if (data.Type != CellType.Floor) continue;
                if (data.RoomId < 0) continue;
                if (data.Object != ObjectType.Hydroponics) continue;
                if (!data.HydroPlanted || data.HydroBlocked) continue;

                var crop = cropDb.Get(data.HydroCropId);
                if (crop == null) continue;

                var stage = cropDb.GetStage(crop, data.HydroStage);

                if (_rooms.TryGetValue(data.RoomId, out var room))
                    room.Oxygen += stage.o2PerTick;
            }

            // 1b) Build item oxygen production/use (per tick)
            float dayDt = tickIntervalSeconds / Mathf.Max(0.01f, secondsPerDay);

            // dayDt turns per-day rates into per-tick amounts: with 0.5 s ticks and 18 s days it
            // is about 0.0278, so an item making 3 oxygen per day adds about 0.083 per tick. The
            // 0.01 floor keeps a zero secondsPerDay from dividing by zero.
            foreach (var cell in _grid.AllCellsInBounds())
            {
                var data = _grid.GetCell(cell);
                if (data.RoomId < 0) continue;
                if (string.IsNullOrEmpty(data.ObjectItemId)) continue;

                BuildItemSO item = buildController != null ? buildController.FindBuildItemById(data.ObjectItemId) : null;
                if (item == null) continue;

                float genPerTick = Mathf.Max(0f, item.oxygenGenPerDay) * dayDt;
                float usePerTick = Mathf.Max(0f, item.oxygenUsePerDay) * dayDt;
                if (genPerTick <= 0f && usePerTick <= 0f) continue;

                // Optional: oxygen machines also can require power
                if (item.powerUsePerDay > 0f && powerSystem != null)
                {
                    float need = item.powerUsePerDay * dayDt;
                    // When the power draw cannot be met, the item is skipped for the whole tick,
                    // so it neither makes nor uses oxygen.
                    if (!powerSystem.TryConsumePowerNear(cell, need, 1))
                        continue;
                }

                if (_rooms.TryGetValue(data.RoomId, out var room))
                    room.Oxygen += (genPerTick - usePerTick);
            }

            // 2) Crew oxygen consumption + leaks decay
            foreach (var room in _rooms.Values)
            {
                int crewCount = crewInRoom.TryGetValue(room.Id, out var c) ? c : 0;

                // Leak decay (simple linear-ish factor)
                float leakFactor = 1f - Mathf.Pow(1f - o2LostPerLeakEdgePerTick, room.LeakEdges);
                // Each leak edge keeps 1 minus the rate of what remains. With a rate of 0.02 and 3
                // edges, the factor is 1 - 0.98^3, about 0.059, so roughly 5.9% is lost. With no
                // edges the factor is 0, and the clamp caps the loss at 75%.
                leakFactor = Mathf.Clamp(leakFactor, 0f, 0.75f);

                // Leak loss is based on the oxygen before crew breathing is subtracted, so the two
                // losses do not compound within a tick.
                float oxygenLostToLeaks = room.Oxygen * leakFactor;

                // Crew
                room.Oxygen -= crewCount * o2PerCrewPerTick;

                // Leaks (bounded)
                room.Oxygen -= oxygenLostToLeaks;

                // Clamp to a sane max (not Volume)
                float maxO2 = room.Volume * 1.2f;
                // A room can hold up to 1.2 units per tile of volume; for a 10-tile room the cap
                // is 12.
                room.Oxygen = Mathf.Clamp(room.Oxygen, 0f, maxO2);
            }
            
            // 3) Diffusion between adjacent rooms
            var graph = RoomAdjacency.BuildAdjacency(_grid, _rooms);
            // Adjacency is rebuilt every tick from the grid, so newly built or removed connections
            // take effect on the next tick.
            OxygenEqualiser.Diffuse(_rooms, graph, doorDiffusionRate);

            // 4) Colony average O2 per tile (cache + track max)
            float totalO2 = 0f;
            foreach (var r in _rooms.Values)
                totalO2 += r.Oxygen;

            AverageOxygenPerTile = totalO2 / totalVolume;

            // The maximum only ever rises here; nothing in this class lowers or resets it.
            if (AverageOxygenPerTile > MaxAverageOxygenPerTile)
                MaxAverageOxygenPerTile = AverageOxygenPerTile;
        }
        
        public float OxygenPerTileForRoom(int roomId)
        {
            if (_rooms == null) return 0f;
            // An unknown room id, like an uninitialised map, reads as zero oxygen.
            if (!_rooms.TryGetValue(roomId, out var room)) return 0f;
            return room.OxygenPerTile;
        }
        
        public IReadOnlyDictionary<int, RoomData> Rooms => _rooms;


    }
}
