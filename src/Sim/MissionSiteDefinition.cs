/*
 * Serializable data for one mission site: its text, image, position on the local map panel, focus,
 * allowed durations and reward preview, set in the Unity inspector.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Sim
{
    [System.Serializable]
    public class MissionSiteDefinition
    {
        public int siteId;
        public string title;

        [TextArea]
        public string description;

        public Sprite image;

        // Normalized position on the fixed local map panel.
        // (0,0) = bottom-left, (1,1) = top-right.
        public Vector2 mapPosNormalized = new Vector2(0.5f, 0.5f);

        public MissionFocus focus;
        public List<int> allowedDurations = new List<int> { 10, 30, 90 };

        [TextArea]
        public string rewardPreview;
    }
}
