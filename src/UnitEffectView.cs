using System.IO;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

namespace Derelicts
{
    // Visual for an effect persisting on a unit
    public class UnitEffectView : MonoBehaviour
    {
        private const string prefabPath = "UnitEffects";
        
        protected CombatUnit _unit;

        // Create an effect
        public static UnitEffectView CreateEffect(string prefabName, CombatUnit unit)
        {
            // Prefabs are loaded from Resources/UnitEffects and attached to the unit view without
            // changing their local transform.
            GameObject effectObj = Instantiate(Resources.Load(Path.Combine(prefabPath, prefabName)) as GameObject);
            effectObj.transform.SetParent(unit.View.transform, false);
            UnitEffectView script = effectObj.GetComponent<UnitEffectView>();
            if (script == null)
            {
                Debug.LogError($"Unit effect {prefabName} is missing a UnitEffectView component");
                // The instantiated object stays in the scene even when no component is returned.
                return null;
            }
            script.Setup(unit);
            return script;
        }

        // Initialize on start
        protected virtual void Start()
        {
            // Ensure effects are always rendered on top
            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                // A sorting order of 1 only draws above renderers in the same sorting layer that
                // use order 0 or lower.
                renderer.sortingOrder = 1;
            }
        }

        // Setup the effect on the given unit
        public virtual void Setup(CombatUnit unit)
        {
            _unit = unit;
        }

        // Remove the effect from the unit and perform any cleanup
        public virtual void Cleanup()
        {
            Destroy(gameObject);
        }
    }
}
