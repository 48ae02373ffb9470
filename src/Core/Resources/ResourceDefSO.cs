/*
 * Asset that defines one kind of world resource: its identity and icon, the ResourceType it maps
 * to, its stacking rules and its world tint.
 */
using UnityEngine;

namespace Brarinix.Core.Resources
{
    [CreateAssetMenu(menuName = "Brarinix/Resources/Resource Definition", fileName = "ResDef_")]
    public class ResourceDefSO : ScriptableObject
    {
        [Header("Identity")]
        public string id;
        public string displayName;
        public Sprite icon;

        [Header("Type")]
        public ResourceType resourceType;

        [Header("Stacking")]
        public bool stackable = true;
        /// <summary>
        /// ResourceStack and ResourceWorld use this as a pile's capacity only when stackable is
        /// true; otherwise the capacity is 1.
        /// </summary>
        [Min(1)] public int stackLimit = 50;

        [Header("World")]
        public Color tint = Color.white;
    }
}
