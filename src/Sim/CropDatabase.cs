/*
 * Holds the list of crop definitions as an asset and builds an id lookup from it on enable. Get
 * rebuilds that lookup if it is missing, and GetStage picks a stage entry from a crop.
 */
using UnityEngine;

namespace Brarinix.Sim
{
    [CreateAssetMenu(menuName = "Brarinix/Sim/Crop Database")]
    public class CropDatabase : ScriptableObject
    {
        [SerializeField] private System.Collections.Generic.List<CropDefSO> crops = new System.Collections.Generic.List<CropDefSO>();

        private System.Collections.Generic.Dictionary<string, CropDefSO> _byId;

        private void OnEnable()
        {
            _byId = new System.Collections.Generic.Dictionary<string, CropDefSO>();
            // Null entries and empty ids are skipped, and with duplicate ids the later entry wins.
            foreach (var c in crops)
                if (c != null && !string.IsNullOrEmpty(c.cropId))
                    _byId[c.cropId] = c;
        }

        public System.Collections.Generic.IReadOnlyList<CropDefSO> AllCrops => crops;

        public CropDefSO Get(string cropId)
        {
            if (string.IsNullOrEmpty(cropId)) return null;
            if (_byId == null) OnEnable();
            return _byId.TryGetValue(cropId, out var def) ? def : null;
        }

        public StageDef GetStage(CropDefSO crop, GrowthStage stage)
        {
            // A crop with no stages yields the default StageDef.
            if (crop == null || crop.stages == null || crop.stages.Length == 0) return default;
            for (var i = 0; i < crop.stages.Length; i++)
                if (crop.stages[i].stage == stage) return crop.stages[i];
            // A stage that is not listed falls back to the first entry, not to a default.
            return crop.stages[0];
        }
    }
}
