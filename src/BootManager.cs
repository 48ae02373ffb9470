/*
 * Boot-scene entry point. Awake makes sure a GameRunContext exists and sets the phase to Boot
 * before any Start runs. Start then syncs the audio manager, if one is present, to that context
 * and loads the main menu scene, logging an error if the scene name is empty.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class BootManager : MonoBehaviour
{
    [Header("Scene Names (must exist in Build Settings)")]
    [SerializeField] private string mainMenuSceneName = "MainMenu";

    private void Awake()
    {
        if (GameRunContext.Instance == null)
        {
            var go = new GameObject("RunContext");
            go.AddComponent<GameRunContext>();
        }

        GameRunContext.Instance.SetPhase(RunPhase.Boot);
    }

    private void Start()
    {
        if (Brarinix.Audio.AudioManager.I != null)
            Brarinix.Audio.AudioManager.I.SyncToRunContext();

        if (!string.IsNullOrEmpty(mainMenuSceneName))
        {
            SceneManager.LoadScene(mainMenuSceneName);
            return;
        }

        Debug.LogError("BootManager: mainMenuSceneName is empty.");
    }
}
