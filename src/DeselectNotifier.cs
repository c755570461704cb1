using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    /// <summary>
    /// Raises OnDeselected with itself whenever the UI event system deselects this object.
    /// </summary>
    public class DeselectNotifier : MonoBehaviour, IDeselectHandler
    {
        public Action<DeselectNotifier> OnDeselected;
    
        public void OnDeselect(BaseEventData data)
        {
            OnDeselected.SafeInvoke(this);
        }
    }
}
