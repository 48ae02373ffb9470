/*
 * Exposes the build controller's grid, or null when no controller is assigned.
 */
using UnityEngine;
using Brarinix.Grid;
using Brarinix.Build;

namespace Brarinix.Zones
{
    public class GridDataSource : MonoBehaviour
    {
        [SerializeField] private BuildController build;

        public GridData Grid => build != null ? build.Grid : null;
    }
}
