/*
 * Holds run-wide state in one persistent component: the start config, the current phase, and an
 * event raised when the phase changes. The first instance to wake registers itself and survives
 * scene loads.
 */
using System;
using UnityEngine;

public enum RunPhase
{
    Boot,
    Phase1,
    Phase2
}

public enum DifficultyPreset
{
    StableOrbit,
    UnstableEarth,
    CollapseImminent
}

/// <summary>
/// Run-scoped singleton: survives scene loads and carries the start config and phase.
/// </summary>
public class GameRunContext : MonoBehaviour
{
    public static GameRunContext Instance { get; private set; }

    public GameStartConfig Config { get; set; } = new GameStartConfig();
    public RunPhase Phase { get; private set; }

    public event Action<RunPhase> PhaseChanged;

    private void Awake()
    {
        // A later copy destroys its whole GameObject, so the first instance keeps Instance and its
        // Config.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SetPhase(RunPhase phase)
    {
        // Setting the current phase again does nothing, so PhaseChanged fires only on a real
        // change.
        if (Phase == phase) return;
        Phase = phase;
        PhaseChanged?.Invoke(phase);
    }
}
