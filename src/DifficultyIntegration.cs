/*
 * Maps each DifficultyPreset to one immutable bundle of tuning values. The bundle covers starting
 * resources and fuel, crew and hydroponics consumption multipliers, collapse rate and start day,
 * severe-event chances, morale break threshold and break duration range, and the launch score
 * multiplier. RunDifficulty.Current reads the preset from the live GameRunContext config, and For
 * builds a new struct on every call rather than caching one.
 */
using UnityEngine;

/// <summary>
/// How each hull tier shifts colony fragility and score (tuning lives here).
/// </summary>
public readonly struct DifficultyTuning
{
    public readonly DifficultyPreset Preset;
    public readonly string Label;

    public readonly float StartingResourceMultiplier;
    public readonly int StartingFuelFlatDelta;

    public readonly float CrewO2UseMultiplier;
    public readonly float CrewFoodUseMultiplier;
    public readonly float HydroWaterUseMultiplier;

    public readonly float CollapseRateMultiplier;
    public readonly int CollapseRiskStartDay;

    public readonly float PersonnelSevereChance;
    public readonly float FuelRaidSevereChance;
    public readonly float FuelRaidCollapsePressureMultiplier;

    public readonly float MoraleBreakThreshold01;
    public readonly float BreakDurationMinSeconds;
    public readonly float BreakDurationMaxSeconds;

    /// <summary>
    /// Only CollapseImminent sets this above 1, at 1.15. The other presets keep it at 1.
    /// </summary>
    public readonly float LaunchScoreMultiplier;

    public DifficultyTuning(
        DifficultyPreset preset,
        string label,
        float startingResourceMultiplier,
        int startingFuelFlatDelta,
        float crewO2UseMultiplier,
        float crewFoodUseMultiplier,
        float hydroWaterUseMultiplier,
        float collapseRateMultiplier,
        int collapseRiskStartDay,
        float personnelSevereChance,
        float fuelRaidSevereChance,
        float fuelRaidCollapsePressureMultiplier,
        float moraleBreakThreshold01,
        float breakDurationMinSeconds,
        float breakDurationMaxSeconds,
        float launchScoreMultiplier)
    {
        Preset = preset;
        Label = label;
        StartingResourceMultiplier = startingResourceMultiplier;
        StartingFuelFlatDelta = startingFuelFlatDelta;
        CrewO2UseMultiplier = crewO2UseMultiplier;
        CrewFoodUseMultiplier = crewFoodUseMultiplier;
        HydroWaterUseMultiplier = hydroWaterUseMultiplier;
        CollapseRateMultiplier = collapseRateMultiplier;
        CollapseRiskStartDay = collapseRiskStartDay;
        PersonnelSevereChance = personnelSevereChance;
        FuelRaidSevereChance = fuelRaidSevereChance;
        FuelRaidCollapsePressureMultiplier = fuelRaidCollapsePressureMultiplier;
        MoraleBreakThreshold01 = moraleBreakThreshold01;
        BreakDurationMinSeconds = breakDurationMinSeconds;
        // Raising the maximum to at least the minimum keeps the duration range valid. For example,
        // a min of 25 and a max of 20 store 25 for both.
        BreakDurationMaxSeconds = Mathf.Max(breakDurationMinSeconds, breakDurationMaxSeconds);
        LaunchScoreMultiplier = launchScoreMultiplier;
    }
}

/// <summary>
/// Current falls back to UnstableEarth when there is no GameRunContext instance or no Config, so
/// the tuning can be read before a run is configured.
/// </summary>
public static class RunDifficulty
{
    /// <summary>Tuning for the hull currently selected in <see cref="GameRunContext.Config"/>.</summary>
    public static DifficultyTuning Current => For(GameRunContext.Instance?.Config?.difficulty ?? DifficultyPreset.UnstableEarth);

    public static DifficultyTuning For(DifficultyPreset preset)
    {
        switch (preset)
        {
            // Compared with the standard preset, this one gives 1.5× starting resources and 50
            // extra fuel, lower consumption, a 0.75× collapse rate, and lower severe-event chances
            // and break threshold. The collapse start day stays at 150.
            case DifficultyPreset.StableOrbit:
                return new DifficultyTuning(
                    preset,
                    "Stabilisation Protocol",
                    startingResourceMultiplier: 1.5f,
                    startingFuelFlatDelta: +50,
                    crewO2UseMultiplier: 0.88f,
                    crewFoodUseMultiplier: 0.90f,
                    hydroWaterUseMultiplier: 0.90f,
                    collapseRateMultiplier: 0.75f,
                    collapseRiskStartDay: 150,
                    personnelSevereChance: 0.05f,
                    fuelRaidSevereChance: 0.10f,
                    fuelRaidCollapsePressureMultiplier: 1.0f,
                    moraleBreakThreshold01: 0.20f,
                    breakDurationMinSeconds: 12f,
                    breakDurationMaxSeconds: 30f,
                    launchScoreMultiplier: 1f);

            // This is the only preset with a collapse start day earlier than 150 (120 here). It
            // also raises fuel-raid collapse pressure to 1.5× and has the highest break threshold,
            // at 0.40.
            case DifficultyPreset.CollapseImminent:
                return new DifficultyTuning(
                    preset,
                    "Last Window",
                    startingResourceMultiplier: 0.75f,
                    startingFuelFlatDelta: -20,
                    crewO2UseMultiplier: 1.11f,
                    crewFoodUseMultiplier: 1.10f,
                    hydroWaterUseMultiplier: 1.10f,
                    collapseRateMultiplier: 1.00f,
                    collapseRiskStartDay: 120,
                    personnelSevereChance: 0.30f,
                    fuelRaidSevereChance: 0.35f,
                    fuelRaidCollapsePressureMultiplier: 1.5f,
                    moraleBreakThreshold01: 0.40f,
                    breakDurationMinSeconds: 25f,
                    breakDurationMaxSeconds: 70f,
                    launchScoreMultiplier: 1.15f);

            // Any preset not matched above, including UnstableEarth itself, lands here. Preset is
            // stored as UnstableEarth whatever value was passed in.
            default:
                // All multipliers here are 1, so this preset is the reference that the other two
                // scale from.
                return new DifficultyTuning(
                    DifficultyPreset.UnstableEarth,
                    "Evacuation Standard",
                    startingResourceMultiplier: 1f,
                    startingFuelFlatDelta: 0,
                    crewO2UseMultiplier: 1f,
                    crewFoodUseMultiplier: 1f,
                    hydroWaterUseMultiplier: 1f,
                    collapseRateMultiplier: 1.00f,
                    collapseRiskStartDay: 150,
                    personnelSevereChance: 0.15f,
                    fuelRaidSevereChance: 0.20f,
                    fuelRaidCollapsePressureMultiplier: 1.0f,
                    moraleBreakThreshold01: 0.30f,
                    breakDurationMinSeconds: 20f,
                    breakDurationMaxSeconds: 60f,
                    launchScoreMultiplier: 1f);
        }
    }
}
