/*
 * Plain serializable records that the save data is assembled from, kept to public fields, lists
 * and structs because Unity's JsonUtility serializes the public fields of [Serializable] types and
 * does not handle dictionaries.
 */
using System;
using System.Collections.Generic;
using Brarinix.Core;
using Brarinix.Grid;
using Brarinix.Sim;
using UnityEngine;

namespace Brarinix.Save
{
    [Serializable]
    public class SavedCell
    {
        public Vector3Int cell;
        public CellData data;
    }

    [Serializable]
    public class SavedUtilityCell
    {
        public Vector3Int cell;
        public UtilityCell data;
    }

    [Serializable]
    public class SavedCrewMember
    {
        public string id;
        public string name;
        public int age;
        public string backgroundId;
        public string positiveTraitId;
        public string negativeTraitId;
        public bool isAlive;
        public bool isOnMission;
        public float morale;
        public float hunger;
        public float sleep;
        public float breath;
        public float suitOxygen;
        public int construction;
        public int engineering;
        public int agriculture;
        public int medical;
        public int social;
        public int injuryDaysRemaining;
        public Vector3Int assignedBedCell;
        /// <summary>
        /// Filled from the pawn's position rather than from CrewMember, and handed to RestoreCrew
        /// beside the rebuilt member.
        /// </summary>
        public Vector3Int pawnCell;
    }

    [Serializable]
    public class SavedMission
    {
        public int daysRemaining;
        public int originalDurationDays;
        public MissionFocus focus;
        public string siteTitle;
        /// <summary>
        /// Initialized so that a mission with no crew serializes as an empty list; crew are
        /// referenced by their string id, not by object.
        /// </summary>
        public List<string> crewIds = new List<string>();
    }

    [Serializable]
    public struct SavedResourceStack
    {
        public ResourceType type;
        public int amount;
        public Vector3Int cell;
    }

    [Serializable]
    public class SavedZoneCell
    {
        public Vector3Int cell;
        /// <summary>
        /// The cell's zones packed as bits, one per ZoneType index, so a cell can belong to several
        /// zones at once.
        /// </summary>
        public int mask;
        public List<int> restrictedAllowedCrewIds;
    }

    [Serializable]
    public struct SavedScalarCell
    {
        public Vector3Int cell;
        public float value;
    }

    [Serializable]
    public struct SavedBoolCell
    {
        public Vector3Int cell;
        public bool value;
    }
}
