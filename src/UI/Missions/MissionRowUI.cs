/*
 * Fills one mission row's title and subtitle labels from an active mission, using the site title
 * or, failing that, the focus.
 */
using Brarinix.Sim;
using TMPro;
using UnityEngine;

namespace Brarinix.UI.Missions
{
    public class MissionRowUI : MonoBehaviour
    {
        [SerializeField] TMP_Text title;
        [SerializeField] TMP_Text sub;

        public void Bind(MissionManager.ActiveMission m)
        {
            if (m == null) return;

            // One crew member shows by name, and a null entry, null list or empty list shows
            // "Unassigned"; for example, three members give "3 crew".
            var names =
                (m.AssignedCrew != null && m.AssignedCrew.Count > 0)
                    ? (m.AssignedCrew.Count == 1
                        ? (m.AssignedCrew[0] != null ? m.AssignedCrew[0].Name : "Unassigned")
                        : $"{m.AssignedCrew.Count} crew")
                    : "Unassigned";

            if (title) title.text =
                !string.IsNullOrEmpty(m.SiteTitle)
                    ? m.SiteTitle
                    : $"{m.Focus} Mission";
            if (sub) sub.text = $"{names} - {m.DaysRemaining}d remaining";
        }
    }
}
