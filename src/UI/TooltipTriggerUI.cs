/*
 * Shows this object's text in a shared tooltip while the pointer hovers over it, and hides the
 * tooltip when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Brarinix.UI
{
    /// <summary>Add to a toolbar button to show its text in the HUD tooltip while hovered.</summary>
    public class TooltipTriggerUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [TextArea] public string text;

        public TooltipUI tooltip;

        private void Awake()
        {
            // With no tooltip assigned, it uses the first TooltipUI found in the scene.
            if (tooltip == null)
            {
                tooltip = FindFirstObjectByType<TooltipUI>();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Empty text shows nothing, but leaving still calls Hide.
            if (tooltip != null && !string.IsNullOrEmpty(text))
            {
                tooltip.Show(text);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (tooltip != null)
            {
                tooltip.Hide();
            }
        }
    }
}
