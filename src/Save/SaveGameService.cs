/*
 * Collects the running scene's grid, utility grid, crew, resources, zones, utility systems and
 * missions into one SaveGameData and writes it as indented JSON to save.json under
 * Application.persistentDataPath. Loading takes two calls: QueueLoadFromDisk reads and
 * version-checks the file, keeps the result in the static _pending and sets the run config, and
 * ApplyPendingToScene then hands that data to the scene's managers and clears _pending. Each
 * method reports failure as false with a message in error.
 */
using System;
using System.IO;
using System.Linq;
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Sim;
using Brarinix.Zones;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Brarinix.Save
{
    /// <summary>Writes the game scene to save.json and reads it back, through a pending load, into a freshly built game scene.</summary>
    public static class SaveGameService
    {
        /// <summary>
        /// Holds loaded data until ApplyPendingToScene uses it; only a successful QueueLoadFromDisk
        /// sets it, and the next queue attempt or a successful apply clears it.
        /// </summary>
        private static SaveGameData _pending;

        private static string SavePath => Path.Combine(Application.persistentDataPath, "save.json");

        public static bool HasPendingLoad => _pending != null;

        public static bool SaveFromCurrentScene(out string error)
        {
            var build = Object.FindFirstObjectByType<BuildController>();
            if (build == null)
            {
                error = "There is no game to save.";
                return false;
            }

            var phase = Object.FindFirstObjectByType<Phase1Manager>();
            var crew = Object.FindFirstObjectByType<CrewManager>();
            var data = new SaveGameData
            {
                config = GameRunContext.Instance.Config,
                day = phase.Day,
                collapse = phase.CollapseLevel,
                totalDeaths = crew.TotalDeaths,
                savedAtUtc = DateTime.UtcNow.ToString("o")
            };

            // Only cells that are non-empty or hold a blueprint are stored, so a grid of 1,000
            // cells with 12 built or planned ones writes 12 entries; on load, any cell not listed
            // keeps whatever the new scene built.
            foreach (var cell in build.Grid.AllCellsInBounds())
            {
                var cd = build.Grid.GetCell(cell);
                if (cd.Type != CellType.Empty || cd.HasBlueprint) data.cells.Add(new SavedCell { cell = cell, data = cd });
            }
            foreach (var kv in build.UtilityGrid.AllOccupiedCells())
                data.utilityCells.Add(new SavedUtilityCell { cell = kv.Key, data = kv.Value });

            Object.FindFirstObjectByType<ResourceWorld>().CaptureSaveState(data.resources);
            // Each crew record also stores the cell its pawn stands on, which CrewMember does not
            // hold.
            data.crew.AddRange(crew.CrewRuntime.Select(r => ToSaved(r.Data, r.Pawn.Cell)));
            Object.FindFirstObjectByType<ZoneManager>().CaptureSaveState(data.zones);
            Object.FindFirstObjectByType<PowerSystem>().CaptureSaveState(data);
            Object.FindFirstObjectByType<WaterSystem>().CaptureSaveState(data);
            Object.FindFirstObjectByType<WasteSystem>().CaptureSaveState(data);
            Object.FindFirstObjectByType<MissionManager>().CaptureSaveState(data);

            try
            {
                // The second argument asks JsonUtility for indented output; a failed write returns
                // false, but any exception other than these two types reaches the caller.
                File.WriteAllText(SavePath, JsonUtility.ToJson(data, true));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                error = $"Cannot write {SavePath}: {e.Message}";
                return false;
            }

            error = null;
            return true;
        }

        public static bool QueueLoadFromDisk(out string error)
        {
            // Clearing first means a failure below leaves no older pending load behind.
            _pending = null;
            if (!File.Exists(SavePath))
            {
                error = $"No save file at {SavePath}.";
                return false;
            }

            SaveGameData data;
            // Any exception from reading or parsing becomes an error message, including malformed
            // JSON or a file removed after the Exists check.
            try
            {
                data = JsonUtility.FromJson<SaveGameData>(File.ReadAllText(SavePath));
            }
            catch (Exception e)
            {
                error = $"Cannot read {SavePath}: {e.Message}";
                return false;
            }

            if (data == null)
            {
                error = $"Cannot read {SavePath}: it is empty.";
                return false;
            }

            // A freshly constructed SaveGameData carries the version this build writes, since
            // SaveFromCurrentScene never overrides it; any other value, older or newer, is
            // rejected.
            int version = new SaveGameData().version;
            if (data.version != version)
            {
                error = $"The save file is version {data.version}; this game reads version {version}.";
                return false;
            }

            _pending = data;
            // The saved config is installed at queue time, ahead of ApplyPendingToScene, and only
            // after every check has passed.
            GameRunContext.Instance.Config = data.config;
            error = null;
            return true;
        }

        public static bool ApplyPendingToScene(out string error)
        {
            var data = _pending;
            if (data == null)
            {
                error = "No load is pending.";
                return false;
            }

            var build = Object.FindFirstObjectByType<BuildController>();
            Object.FindFirstObjectByType<Phase1Manager>().ApplySaveState(data.day, data.collapse);
            // All grid and utility cells are written before NotifyGridChanged and
            // RequeueBlueprintTasks run once over the finished grid.
            foreach (var c in data.cells) build.Grid.OverwriteCellData(c.cell, c.data);
            foreach (var u in data.utilityCells) build.UtilityGrid.SetCell(u.cell, u.data);
            build.NotifyGridChanged();
            build.RequeueBlueprintTasks();

            Object.FindFirstObjectByType<ResourceWorld>().ApplySaveState(data.resources);
            Object.FindFirstObjectByType<ZoneManager>().ApplySaveState(data.zones);
            Object.FindFirstObjectByType<PowerSystem>().ApplySaveState(data);
            Object.FindFirstObjectByType<WaterSystem>().ApplySaveState(data);
            Object.FindFirstObjectByType<WasteSystem>().ApplySaveState(data);
            // Crew are rebuilt with their pawn cells and the death total before missions, whose
            // saved records list crew by id.
            Object.FindFirstObjectByType<CrewManager>().RestoreCrew(data.crew.Select(s => (FromSaved(s), s.pawnCell)), data.totalDeaths);
            Object.FindFirstObjectByType<MissionManager>().ApplySaveState(data);

            // Cleared only after every manager has taken its data, so the same load is not applied
            // twice.
            _pending = null;
            error = null;
            return true;
        }

        /// <summary>
        /// ToSaved and FromSaved copy the same fields in opposite directions, so a crew field must
        /// be added to both and to SavedCrewMember or it is lost on load.
        /// </summary>
        private static SavedCrewMember ToSaved(CrewMember c, Vector3Int pawnCell) => new SavedCrewMember
        {
            id = c.Id, name = c.Name, age = c.Age,
            backgroundId = c.BackgroundId, positiveTraitId = c.PositiveTraitId, negativeTraitId = c.NegativeTraitId,
            isAlive = c.IsAlive, isOnMission = c.IsOnMission,
            morale = c.Morale, hunger = c.Hunger, sleep = c.Sleep, breath = c.Breath, suitOxygen = c.SuitOxygen,
            construction = c.Construction, engineering = c.Engineering, agriculture = c.Agriculture, medical = c.Medical, social = c.Social,
            injuryDaysRemaining = c.InjuryDaysRemaining,
            assignedBedCell = c.AssignedBedCell,
            pawnCell = pawnCell
        };

        private static CrewMember FromSaved(SavedCrewMember s) => new CrewMember
        {
            Id = s.id, Name = s.name, Age = s.age,
            BackgroundId = s.backgroundId, PositiveTraitId = s.positiveTraitId, NegativeTraitId = s.negativeTraitId,
            IsAlive = s.isAlive, IsOnMission = s.isOnMission,
            Morale = s.morale, Hunger = s.hunger, Sleep = s.sleep, Breath = s.breath, SuitOxygen = s.suitOxygen,
            Construction = s.construction, Engineering = s.engineering, Agriculture = s.agriculture, Medical = s.medical, Social = s.social,
            InjuryDaysRemaining = s.injuryDaysRemaining,
            AssignedBedCell = s.assignedBedCell
        };
    }
}
