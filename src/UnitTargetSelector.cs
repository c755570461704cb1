/*
 * A target selector that picks one unit, either under the mouse (a 2D ray on the "Unit" layer) or
 * from ForcedSelection. It checks the unit against the Lua filter, team, unit/minion, taunt and
 * invisibility rules, and keeps the result, ring indicator, HUD arrow and highlight in step. Reset
 * sets the defaults, ParseArgs overrides them from the arguments, UpdateSelection refreshes the
 * choice, and StopSelection clears the visuals and turns the soft cursor off.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

using Language.Lua;

namespace Derelicts
{
    public class UnitTargetSelector : TargetSelector
    {
        public float targetingDistance;

        private CombatTeam _allowedTeam;
        private bool _includeUnits;
        private bool _includeMinions;
        private LuaFunction _filter;
        private RaycastHit2D[] _hits;
        private CombatUnit _lastUnit;

        protected override void Reset()
        {
            _result = new TargetSelectorResult();
            _allowedTeam = CombatTeam.None;
            _includeUnits = true;
            _includeMinions = true;
            _filter = null;
            // A one-element buffer, so only the first ray intersection is examined.
            _hits = new RaycastHit2D[1];
            _lastUnit = null;
            ForcedSelection = null;
            // The soft cursor stays on during selection and is turned off again in StopSelection.
            InputManager.Instance.UseSoftCursor = true;
        }

        /// <summary>
        /// Values are cast directly, so a value of the wrong type throws InvalidCastException.
        /// Unknown keys are logged and ignored.
        /// </summary>
        protected override void ParseArgs(Dictionary<string, object> args)
        {
            foreach (KeyValuePair<string, object> pair in args)
            {
                switch (pair.Key)
                {
                    case "team":
                        _allowedTeam = (CombatTeam)pair.Value;
                        break;
                    case "units":
                        _includeUnits = (bool)pair.Value;
                        break;
                    case "minions":
                        _includeMinions = (bool)pair.Value;
                        break;
                    case "filter":
                        _filter = (LuaFunction)pair.Value;
                        break;
                    default:
                        Debug.Log("ParseArgs: unknown key " + pair.Key);
                        break;
                }
            }
        }

        protected override void StopSelection()
        {
            base.StopSelection();
            // The first selected unit loses its arrow and highlight before the target is cleared.
            if (_result.units.Count > 0)
            {
                _result.units[0].View.HUD.ShowArrow(false);
                _result.units[0].View.SetHighlight(false);
            }
            ChangeTarget(null, false);
            InputManager.Instance.UseSoftCursor = false;
        }

        protected override void UpdateSelection()
        {
            CombatUnit hitUnit = null;
            // ForcedSelection skips the mouse ray but still goes through ValidateUnit below.
            if (ForcedSelection != null)
            {
                _indicator.gameObject.SetActive(true);
                hitUnit = ForcedSelection;
            }
            else if (Physics2D.GetRayIntersectionNonAlloc(_battlefieldCamera.ScreenPointToRay(Input.mousePosition), _hits, Mathf.Infinity, LayerMask.GetMask("Unit")) > 0)
            {
                _indicator.gameObject.SetActive(true);
                hitUnit = GetUnit(_hits[0].transform);
            }

            // The result is rebuilt each update and holds a unit only when it passes validation;
            // otherwise the indicator is hidden.
            _result.units.Clear();
            if (hitUnit != null && ValidateUnit(hitUnit))
            {
                _result.isValid = true;
                _result.units.Add(hitUnit);
                UpdateHighlight(hitUnit);
            }
            else
            {
                _result.isValid = false;
                UpdateHighlight(null);
                _indicator.gameObject.SetActive(false);
            }

            // Stored after UpdateHighlight, so the next update compares against this frame's hit.
            _lastUnit = hitUnit;
        }

        /// <summary>
        /// The collider may sit on a child sprite, so the loop walks up the parents until one
        /// carries a UnitView.
        /// </summary>
        protected CombatUnit GetUnit(Transform spriteTransform)
        {
            UnitView view = null;
            Transform parentTransform = spriteTransform;

            while (view == null)
            {
                view = parentTransform.GetComponent<UnitView>();
                parentTransform = parentTransform.parent;
            }

            return view.Unit;
        }

        /// <summary>
        /// Checks run in order: the Lua filter on the wrapped unit, the team, then the
        /// summoned/unsummoned flags. When taunters exist, an enemy of the current unit must be one
        /// of them; invisible enemies are rejected. Example: with two taunting enemies, a
        /// non-taunting enemy fails, while allies pass.
        /// </summary>
        public override bool ValidateUnit(CombatUnit unit)
        {
            CombatUnit currentUnit = CombatManager.Instance.GetCurrentUnit();
            CombatUnit[] taunters = CombatManager.Instance.GetTaunters(_allowedTeam);

            if (_filter != null && !_filter.Invoke(LuaWrappers.Unit(unit)).GetBooleanValue())
                return false;

            if (_allowedTeam != CombatTeam.None && unit.Team != _allowedTeam)
                return false;
            if (!_includeUnits && unit.Summoner == null)
                return false;
            if (!_includeMinions && unit.Summoner != null)
                return false;

            if (unit.Team != currentUnit.Team && taunters.Length > 0 && System.Array.IndexOf(taunters, unit) == -1)
                return false;

            if (unit.Stats[StatType.Invisibility] > 0 && unit.Team != currentUnit.Team)
                return false;

            return true;
        }

        private void UpdateHighlight(CombatUnit unit)
        {
            // Returns early when the target is unchanged, so the sound and ChangeTarget fire only
            // when the target changes.
            if (unit == _lastUnit)
                return;

            _result.units.Clear();
            if (_lastUnit != null)
            {
                _lastUnit.View.HUD.ShowArrow(false);
                _lastUnit.View.SetHighlight(false);
            }

            if (unit != null && unit != _lastUnit)
            {
                _renderer.color = _indicatorColor;
                // Green ring for allies of the current unit, red for other teams.
                _renderer.sprite = (CombatManager.Instance.GetCurrentUnit().Team == unit.Team) ? greenCircle : redCircle;
                Vector3 feetPos;
                Vector3? feetAnchor = unit.View.GetFeetPosition();
                if (feetAnchor != null)
                    feetPos = feetAnchor.Value;
                else
                {
                    feetPos = unit.View.transform.position;
                    feetPos.x -= unit.View.spriteOffset.x;
                    feetPos.y = 0.01f;
                    feetPos.z -= unit.View.spriteOffset.y * Mathf.Tan(Mathf.Deg2Rad * unit.View.transform.rotation.eulerAngles.x) / 2;
                }
                unit.View.HUD.ShowArrow(true);
                unit.View.SetHighlight(true);
                _indicator.transform.position = feetPos;

                AudioManager.PlayUISound("Unit Targeted", false);
                _result.units.Add(unit);
                ChangeTarget(_result.units, true);
            }
            else
            {
                // A clear color hides the ring; ChangeTarget(null) is sent only if a unit was
                // targeted before.
                _renderer.color = Color.clear;
                if (_lastUnit != null)
                    ChangeTarget(null, true);
            }
        }
    }
}
