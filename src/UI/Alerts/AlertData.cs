/*
 * Holds one alert: its kind, message and Key, an optional grid cell and an optional world
 * position, each flagged by its own bool, and an ExpiresAt value.
 */
using UnityEngine;

namespace Brarinix.UI.Alerts
{
    public enum AlertType
    {
        Fire,
        MissionComplete,
        HullBreach,
        CrewDeath,
        Collapse
    }

    public struct AlertData
    {
        public AlertType Type;
        public string Message;
        public string Key;
        public bool HasCell;
        public Vector3Int Cell;
        public bool HasWorldPos;
        public Vector3 WorldPos;
        public float ExpiresAt;
    }
}
