using System;
using UnityEngine;

[Serializable]
public class GameStartConfig
{
    // Either type a seed, or use randomseed button to generate one
    public string seedString = ""; // empty => daily / random mode decide
    public int seed;               // computed at start
    public int crewRerollIndex;    // increments when user clicks reroll

    public DifficultyPreset difficulty = DifficultyPreset.UnstableEarth;

    public Vector2Int mapSize = new Vector2Int(80, 80);

    public void SetSeedFromString(string input)
    {
        // Null is stored as an empty string; HashToInt maps both to seed 0.
        seedString = input ?? "";
        seed = SeedUtil.HashToInt(seedString);
    }

    public void SetRandomSeed()
    {
        // The seed string is kept, so entering it again reproduces the same seed.
        seedString = Guid.NewGuid().ToString("N");
        seed = SeedUtil.HashToInt(seedString);
    }
}

public static class SeedUtil
{
    public static int HashToInt(string s)
    {
        // deterministic string -> int
        if (string.IsNullOrEmpty(s)) return 0;

        // Overflow wraps instead of throwing. Example: "a" gives 23 × 31 + 97 = 810.
        unchecked
        {
            int hash = 23;
            for (int i = 0; i < s.Length; i++)
                hash = (hash * 31) + s[i];
            return hash;
        }
    }
}
