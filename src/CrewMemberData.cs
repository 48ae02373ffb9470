using System;
using UnityEngine;

[Serializable]
public class CrewMemberData
{
    public string id;
    public string name;
    public int age;

    public CrewSkills skills = new CrewSkills();

    // IDs for content (defined in JSON later)
    public string positiveTraitId;
    public string negativeTraitId;
    public string backgroundId;

    // Vibes / stability
    public int moodBias;

    // Visual variant used by the crew renderer (procedural pixel sprite config id)
    public string visualVariantId;
}

[Serializable]
public class CrewSkills
{
    /// <summary>
    /// Range limits only inspector editing; generated values stay within 0..8.
    /// </summary>
    [Range(0, 10)] public int construction;
    [Range(0, 10)] public int engineering;
    [Range(0, 10)] public int agriculture;
    [Range(0, 10)] public int medical;
    [Range(0, 10)] public int social;

    /// <summary>
    /// This sums construction, engineering and agriculture only; medical and social are excluded.
    /// </summary>
    public int SumCorePhase1() => construction + engineering + agriculture;
}
