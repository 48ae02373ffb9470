/*
 * Holds integer resource costs for each basic building as an editable asset, one field per
 * building and resource pair, so costs can be tuned without code changes.
 */
using UnityEngine;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Build Costs")]
    public class BuildCostsSO : ScriptableObject
    {
        public int Scaffold_Alloys = 1;

        public int Floor_Alloys = 1;

        public int Wall_Alloys = 2;

        public int Door_Alloys = 2;
        public int Door_Electronics = 1;

        public int Hydro_Alloys = 1;
        public int Hydro_Electronics = 1;
        public int Hydro_Substrate = 2;

        public int Engine_Alloys = 1;
        public int Command_Alloys = 1;
        public int Command_Electronics = 1;
    }
}
