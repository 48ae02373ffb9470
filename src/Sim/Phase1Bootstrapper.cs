/*
 * Starts a Phase 1 scene by setting the run phase. When a save is pending, it applies that save
 * one frame later. Otherwise, for a new game, it lays the starter floor rectangle and spawns the
 * starting resources.
 */
using System.Collections;
using Brarinix.Build;
using Brarinix.Core.Resources;
using Brarinix.Save;
using UnityEngine;

namespace Brarinix.Sim
{
    
    public class Phase1Bootstrapper : MonoBehaviour
    {
        [Header("Starter Platform")]
        [SerializeField] private Vector3Int bottomLeft = new Vector3Int(0, 0, 0);
        [SerializeField] private int width = 7;
        [SerializeField] private int height = 7;

        [SerializeField] private BuildController build;
        [SerializeField] private StartingResourcesSpawner startingResources;

        private IEnumerator Start()
        {
            GameRunContext.Instance.SetPhase(RunPhase.Phase1);

            if (SaveGameService.HasPendingLoad)
            {
                // Let all components complete Awake/Start first.
                yield return null;
                if (!SaveGameService.ApplyPendingToScene(out var error))
                    Debug.LogError($"Save load failed: {error}");
                // Once a load has been attempted, whether it succeeded or failed, the new-game
                // setup below is skipped.
                yield break;
            }

            // Without a build controller, neither the floor nor the starting resources are
            // created.
            if (build == null) yield break;

            build.PlaceInitialFloorRect(bottomLeft, width, height);
            startingResources?.Spawn();
        }
    }
}
