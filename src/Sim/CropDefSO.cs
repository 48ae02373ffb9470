/*
 * Data asset for one crop: the id that CropDatabase looks it up by, its growth stage entries, its
 * harvest rules and its yield.
 */
using UnityEngine;
using Brarinix.Core;

namespace Brarinix.Sim
{
    [CreateAssetMenu(menuName = "Brarinix/Sim/Crop Def")]
    public class CropDefSO : ScriptableObject
    {
        [Header("Identity")]
        public string cropId;
        public string displayName;
        public Sprite icon;

        /// <summary>
        /// GetStage returns the first entry for any stage missing from this array.
        /// </summary>
        [Header("Stages (must include Seed/Young/Mature/Old/Dead)")]
        public StageDef[] stages;

        [Header("Harvest")]
        public HarvestMode harvestMode;
        public GrowthStage bestHarvestStage = GrowthStage.Mature;
        public bool harvestEndsPlant = true;

        [Header("Yield")]
        public ResourceType yieldType = ResourceType.RawFood;
        public int baseYieldAmount = 1;
    }
}
