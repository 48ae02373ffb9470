/*
 * Rolls a pass or fail whose fail chance falls linearly from baseFailChance at skill 0 to 2% at
 * skill 10.
 */
using UnityEngine;

namespace Brarinix.Core
{
    public static class SkillCheck
    {
        public static bool Roll(int skillLevel, float baseFailChance = 0.25f)
        {
            // Lerp clamps the fraction, so levels above 10 stay at 0.02. Skill 5 with the default
            // 0.25 gives a 0.135 fail chance.
            float failChance = Mathf.Lerp(baseFailChance, 0.02f, skillLevel / 10f);
            return Random.value > failChance;
        }
    }
}
