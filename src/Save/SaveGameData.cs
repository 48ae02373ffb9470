/*
 * Holds one game session as a serializable snapshot. It covers the start configuration, day,
 * collapse and death counts, and map, utility and zone cells. It also holds crew and resources,
 * power, water and waste values, and mission progress. Every collection field is created empty
 * when the object is built.
 */
using System;
using System.Collections.Generic;

namespace Brarinix.Save
{
    [Serializable]
    public class SaveGameData
    {
        public int version = 1;

        public GameStartConfig config = new GameStartConfig();

        public int day;
        public float collapse;
        public int totalDeaths;

        public List<SavedCell> cells = new List<SavedCell>();
        public List<SavedUtilityCell> utilityCells = new List<SavedUtilityCell>();
        public List<SavedResourceStack> resources = new List<SavedResourceStack>();
        public List<SavedCrewMember> crew = new List<SavedCrewMember>();

        public List<SavedZoneCell> zones = new List<SavedZoneCell>();

        /// <summary>
        /// Power, water and waste state is split into separate lists, one list per stored quantity,
        /// instead of a single record per cell.
        /// </summary>
        public List<SavedScalarCell> powerBatteryCharge = new List<SavedScalarCell>();
        public List<SavedScalarCell> powerDeviceFuel = new List<SavedScalarCell>();
        public List<SavedScalarCell> powerProducedPool = new List<SavedScalarCell>();
        public List<SavedScalarCell> powerProducedInitial = new List<SavedScalarCell>();
        public List<SavedScalarCell> powerDischargeBudget = new List<SavedScalarCell>();
        public List<SavedScalarCell> powerDischargeInitial = new List<SavedScalarCell>();
        public List<SavedScalarCell> waterTank = new List<SavedScalarCell>();
        public List<SavedScalarCell> waterDeliveredBudget = new List<SavedScalarCell>();
        public List<SavedScalarCell> waterDeliveredSoFar = new List<SavedScalarCell>();
        public List<SavedBoolCell> waterHasPump = new List<SavedBoolCell>();
        public List<SavedScalarCell> wasteTank = new List<SavedScalarCell>();

        /// <summary>
        /// Mission progress is stored as flat top-level values next to the missionsActive list, not
        /// as one nested object.
        /// </summary>
        public float missionCollapsePressure;
        public float missionCollapseEscalationModifier;
        public int missionCompleted;
        public int missionFuelRaids;
        public int missionPersonnelExtractions;
        public int missionCurrentDay;
        public List<SavedMission> missionsActive = new List<SavedMission>();

        public string savedAtUtc = "";
    }
}
