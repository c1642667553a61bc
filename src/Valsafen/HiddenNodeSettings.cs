/*
 * Holds inspector-editable settings for hidden node removal: an on/off switch, two frustum padding
 * factors and a budget override flag. OnValidate keeps the paddings within range and in the
 * required order.
 */
using System;

using UnityEngine;

namespace Valsafen
{
    [Serializable]
    public class HiddenNodeSettings
    {
        [Header("Hidden Node Feature")]
        [Tooltip("Enable hidden node removal to reduce draw calls and improve performance")]
        public bool enabled = true;
        
        [Header("Stability Settings")]
        [Tooltip("Frustum padding for node creation (1.02 = 2% outside frustum). Larger values create nodes earlier.")]
        [Range(1f, 1.5f)]
        public float creationPadding = 1.02f;
        
        [Tooltip("Frustum padding for node removal (1.05 = 5% outside frustum). Should be greater than creationPadding to prevent flickering.")]
        [Range(1f, 1.5f)]
        public float removalPadding = 1.05f;
        
        public bool allowHighPriorityBudgetOverride = true;
        
        public bool IsEnabled => this.enabled;
        
        public void OnValidate()
        {
            // Inspector ranges do not bind values set from code or serialized data, so both
            // paddings are clamped again to 1.0–1.5.
            this.creationPadding = Mathf.Clamp(this.creationPadding, 1.0f, 1.5f);
            this.removalPadding = Mathf.Clamp(this.removalPadding, 1.0f, 1.5f);
            
            // For example, creation 1.2 and removal 1.1 would remove a node inside the band where
            // it is created. Removal is raised to 1.2 and a warning is logged.
            if (this.removalPadding < this.creationPadding)
            {
                this.removalPadding = this.creationPadding;
                Debug.LogWarning(string.Format(ErrorMessages.Messages.RemovalPaddingTooSmallFormat(), this.removalPadding) + ErrorMessages.Messages.CreationPaddingSuffix());
            }
        }
    }
}
