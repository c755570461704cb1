/*
 * Shows a pointer arrow on one "active" unit, both on the unit's HUD and on its turn-order
 * element. The active unit comes from three sources: hover events on the turn-order panel, a
 * per-frame coroutine that raycasts the mouse against the "Unit" layer, and SetSelectedUnit, which
 * pins a unit and makes the coroutine idle. SetEnabled hooks the panel hover and unit-killed
 * events on first use; OnDisable unhooks them, so the next SetEnabled hooks them again.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class UnitIndicator : MonoBehaviour
    {
        private CombatUnit _activeUnit;
        private CombatUnit _hoveredUnit;
        private CombatUnit _forcedSelection;
        private TurnOrderPanel _panel;
        /// <summary>
        /// Holds at most three raycast hits per frame; any further hits are dropped.
        /// </summary>
        private RaycastHit[] _hits;
        private bool _indicatorEnabled;
        private Coroutine _updateCoroutine;

        void Awake()
        {
            _hits = new RaycastHit[3];
            _indicatorEnabled = true;
        }

        public void SetEnabled(bool enabled)
        {
            // A null _panel means the events are not hooked, either on first call or after
            // OnDisable cleared it.
            if (_panel == null)
            {
                _panel = CombatUIManager.Instance.TurnOrderPanel;
                _panel.OnElementHover += OnElementHover;
                Events.OnUnitKilled += OnUnitKilled;
            }

            _indicatorEnabled = enabled;
            if (enabled)
            {
                // The guard keeps a second coroutine from starting while one runs.
                if (_updateCoroutine == null)
                    _updateCoroutine = StartCoroutine(UpdateIndicator());
                // Hovers are recorded even while disabled, so a turn-order element hovered during
                // that time becomes active on re-enabling.
                if (_hoveredUnit != null)
                    SetActiveUnit(_hoveredUnit);
            }
            else
            {
                if (_updateCoroutine != null)
                {
                    StopCoroutine(_updateCoroutine);
                    _updateCoroutine = null;
                }

                // The arrows are hidden directly and _activeUnit is cleared, so the next
                // SetActiveUnit has nothing stale to hide.
                if (_activeUnit != null)
                {
                    if (_activeUnit.View != null && _activeUnit.View.HUD != null)
                    {
                        _activeUnit.View.HUD.ShowArrow(false);
                    }
                    TurnOrderElement element = _panel.GetUnitElement(_activeUnit);
                    if (element != null)
                        element.ShowArrow(false);
                    _activeUnit = null;
                }
            }
        }

        /// <summary>
        /// While a unit is forced, the coroutine only waits; passing null resumes mouse tracking.
        /// </summary>
        public void SetSelectedUnit(CombatUnit unit)
        {
            _forcedSelection = unit;
            SetActiveUnit(unit);
        }

        void OnDisable()
        {
            // Unity stops coroutines when the object is deactivated.
            _updateCoroutine = null;
            // _panel is nulled so SetEnabled subscribes again after reactivation, without doubling
            // the handlers.
            if (_panel != null)
            {
                _panel.OnElementHover -= OnElementHover;
                Events.OnUnitKilled -= OnUnitKilled;
                _panel = null;
            }
        }

        private void OnUnitKilled(CombatUnit unit)
        {
            if (_activeUnit == unit)
            {
                SetActiveUnit(null);
            }
        }

        /// <summary>
        /// Hides both arrows of the previous unit before showing the new one's. Passing the same
        /// unit just re-shows its arrows, and passing null only hides them.
        /// </summary>
        private void SetActiveUnit(CombatUnit unit)
        {
            if (_activeUnit != null && _activeUnit != unit)
            {
                if (_activeUnit.View.HUD != null)
                {
                    _activeUnit.View.HUD.ShowArrow(false);
                }
                TurnOrderElement lastElement = _panel.GetUnitElement(_activeUnit);
                if (lastElement != null)
                    lastElement.ShowArrow(false);
            }
            _activeUnit = unit;
            if (_activeUnit != null)
            {
                if (_activeUnit.View.HUD != null)
                {
                    _activeUnit.View.HUD.ShowArrow(true);
                }
                TurnOrderElement element = _panel.GetUnitElement(_activeUnit);
                if (element != null)
                    element.ShowArrow(true);
            }
        }

        private void OnElementHover(TurnOrderElement element, bool hovering)
        {
            _hoveredUnit = hovering ? element.Unit : null;
            if (!_indicatorEnabled)
                return;

            // Leaving the active unit's element clears it. Entering another element makes its unit
            // active only when no selector is active or the selector accepts the unit.
            if (_activeUnit == element.Unit && !hovering)
                SetActiveUnit(null);
            else if (_activeUnit != element.Unit && hovering)
            {
                TargetSelector selector = CombatUIManager.Instance.ActiveSelector;
                if (selector == null || selector.ValidateUnit(element.Unit))
                    SetActiveUnit(element.Unit);
            }
        }

        private IEnumerator UpdateIndicator()
        {
            int layerMask = LayerMask.GetMask("Unit");

            while (_indicatorEnabled)
            {
                if (_forcedSelection != null)
                    yield return null;
                else if (_hoveredUnit == null && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                {
                    SetActiveUnit(null);
                    yield return null;
                }
                else
                {
                    Ray mouseRay = CombatUIManager.Instance.BattlefieldCamera.ScreenPointToRay(Input.mousePosition);
                    // Raycast hits are not returned in distance order, so the loop below finds the
                    // nearest one.
                    int numHits = Physics.RaycastNonAlloc(mouseRay, _hits, 1000, layerMask);
                    if (numHits > 0)
                    {
                        float minDistance = Mathf.Infinity;
                        int minIndex = -1;
                        for (int i = 0; i < numHits; i++)
                        {
                            // Dead units are skipped: hits at distance 5 (dead) and 8 (alive)
                            // select the one at 8.
                            if (_hits[i].transform != null && _hits[i].distance < minDistance && !_hits[i].transform.GetComponent<UnitView>().Unit.IsDead)
                            {
                                minIndex = i;
                                minDistance = _hits[i].distance;
                            }
                        }
                        if (minIndex != -1)
                        {
                            UnitView hitView = _hits[minIndex].transform.GetComponent<UnitView>();
                            // Only changes on a new unit, so the arrows are not toggled every
                            // frame.
                            if (hitView != null && hitView.Unit != _activeUnit)
                            {
                                SetActiveUnit(hitView.Unit);
                            }
                        }
                    }
                    else if (_hoveredUnit == null)
                    {
                        SetActiveUnit(null);
                    }

                    yield return null;
                }
            }
        }
    }
}
