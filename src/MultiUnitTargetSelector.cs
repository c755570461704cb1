/*
 * Picks a combat target under the mouse, or a forced unit, and can widen the choice to adjacent
 * units, checking each primary pick against rules read from an argument dictionary. Reset sets
 * defaults and ParseArgs overrides them; each UpdateSelection raycast fills _result.units with the
 * primary unit first. UpdateHighlight compares that list with _lastUnits, the previous result, and
 * only on a change moves the ground ring, switches the arrow and highlight, plays a sound and
 * calls ChangeTarget. StopSelection clears the last highlight and the soft cursor that Reset
 * turned on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class MultiUnitTargetSelector : TargetSelector
    {
        public float targetingDistance;
        /// <summary>
        /// x multiplies the ring's x scale; y multiplies the z spread of the selected units to give
        /// the ring's y scale.
        /// </summary>
        public Vector2 ringScaleFactor;
        
        /// <summary>
        /// None allows any team.
        /// </summary>
        private CombatTeam _allowedTeam;
        /// <summary>
        /// 0 selects one unit, 1 adds the neighbours on one side, 2 adds those returned for side 0.
        /// </summary>
        private int _adjacent;
        private bool _includeUnits;
        private bool _includeMinions;
        /// <summary>
        /// Lua predicate; a unit is rejected when it returns false.
        /// </summary>
        private Language.Lua.LuaFunction _filter;
        
        
        /// <summary>
        /// Holds one hit, so only the first ray hit counts.
        /// </summary>
        private RaycastHit2D[] _hits;
        /// <summary>
        /// Copy of the previous result, used to detect changes and to clear the old highlight.
        /// </summary>
        private List<CombatUnit> _lastUnits;

        /// <summary>
        /// Units and minions are both allowed by default.
        /// </summary>
        protected override void Reset()
        {
            _result = new TargetSelectorResult();
            _allowedTeam = CombatTeam.None;
            _adjacent = 0;
            _includeUnits = true;
            _includeMinions = true;
            _filter = null;
            _hits = new RaycastHit2D[1];
            _lastUnits = new List<CombatUnit>();
            ForcedSelection = null;

            InputManager.Instance.UseSoftCursor = true;
        }

        /// <summary>
        /// Values are unboxed by direct cast, so a value of another type throws an
        /// InvalidCastException; unknown keys are logged and ignored.
        /// </summary>
        protected override void ParseArgs(Dictionary<string, object> args)
        {
            foreach (KeyValuePair<string, object> entry in args)
            {
                switch (entry.Key)
                {
                    case "team":
                        _allowedTeam = (CombatTeam)entry.Value;
                        break;
                    case "adjacent":
                        _adjacent = (int) entry.Value;
                        break;
                    case "units":
                        _includeUnits = (bool)entry.Value;
                        break;
                    case "minions":
                        _includeMinions = (bool)entry.Value;
                        break;
                    case "filter":
                        _filter = (Language.Lua.LuaFunction)entry.Value;
                        break;
                    default:
                        Debug.Log("ParseArgs: unknown key " + entry.Key);
                        break;
                }
            }
        }
        
        protected override void StopSelection()
        {
            base.StopSelection();
            if (_lastUnits.Count > 0)
            {
                _lastUnits[0].View.HUD.ShowArrow(false);
                _lastUnits[0].View.SetHighlight(false);
            }
            // Clears the target without the flag used during selection.
            ChangeTarget(null, false);

            InputManager.Instance.UseSoftCursor = false;
        }

        protected override void UpdateSelection()
        {
            CombatUnit unit = null;
            // A forced unit overrides the mouse.
            if (ForcedSelection != null)
            {
                _indicator.gameObject.SetActive(true);
                unit = ForcedSelection;
            }
            else if (Physics2D.GetRayIntersectionNonAlloc(_battlefieldCamera.ScreenPointToRay(Input.mousePosition),
                _hits, float.PositiveInfinity, LayerMask.GetMask("Unit")) > 0)
            {
                _indicator.gameObject.SetActive(true);
                unit = GetUnit(_hits[0].transform);
            }

            if (unit != null && ValidateUnit(unit))
            {
                _result.units.Clear();
                _result.units.Add(unit);

                // The side is chosen by whether the ray hit lies below the unit's bounds center
                // (-1) or not (1).
                if (_adjacent == 1)
                {
                    // Select the side of the unit the player is targeting.
                    Bounds bounds = unit.View.GetBounds();

                    int side = _hits[0].point.y < bounds.center.y ? -1 : 1;
                    CombatUnit[] otherUnits = CombatManager.Instance.Battlefield.GetAdjacentUnits(unit, side);
                    
                    // Return the units from the other side if nobody's present on the first side
                    if (otherUnits.Length == 0)
                    {
                        side = -side;
                        otherUnits = CombatManager.Instance.Battlefield.GetAdjacentUnits(unit, side);
                    }
                    _result.units.AddRange(otherUnits);

                }
                else if (_adjacent == 2)
                {
                    _result.units.AddRange(CombatManager.Instance.Battlefield.GetAdjacentUnits(unit, 0));
                }
                    
                UpdateHighlight();
                _result.isValid = true;
            }
            else
            {
                _result.units.Clear();
                UpdateHighlight();
                _result.isValid = false;
            }
            
            // Copied after UpdateHighlight, so that method saw the previous result.
            _lastUnits.Clear();
            _lastUnits.AddRange(_result.units);
        }

        /// <summary>
        /// The ring sits at the average ground position of the selected units and is stretched
        /// along y by their z spread.
        /// </summary>
        private void UpdateHighlight()
        {
            CombatUnit firstUnit = null;
            if (_result.units.Count > 0)
            {
                firstUnit = _result.units[0];
            }
            
            // Remove old target highlight.
            if (_lastUnits.Count > 0 && firstUnit != _lastUnits[0] && _lastUnits[0] != null)
            {
                _lastUnits[0].View.HUD.ShowArrow(false);
                _lastUnits[0].View.SetHighlight(false);
            }
            
            // Add new target highlight.
            if (firstUnit != null)
            {
                bool hasChanged = false;
                if (_result.units.Count != _lastUnits.Count)
                {
                    hasChanged = true;
                }
                else
                {
                    for (int i = 0; i < _result.units.Count; ++i)
                    {
                        if (_result.units[i] != _lastUnits[i])
                        {
                            hasChanged = true;
                            break;
                        }
                    }
                }

                if (hasChanged)
                {
                    // Calculate center.
                    Vector3 center = Vector3.zero;
                    float minZ = float.PositiveInfinity;
                    float maxZ = float.NegativeInfinity;
                    foreach (CombatUnit unit in _result.units)
                    {
                        // The feet position is preferred; otherwise the ground point comes from
                        // the transform minus the sprite offset, just above y = 0, with z pulled
                        // back by half the y offset times the tangent of the view's x rotation.
                        Vector3? feetPosition = unit.View.GetFeetPosition();
                        if (feetPosition != null)
                        {
                            center += feetPosition.Value;
                            minZ = Mathf.Min(minZ, feetPosition.Value.z);
                            maxZ = Mathf.Max(maxZ, feetPosition.Value.z);
                        }
                        else
                        {
                            Vector3 pos = unit.View.transform.position;
                            pos.x -= unit.View.spriteOffset.x;
                            pos.y = 0.01f;
                            pos.z -= unit.View.spriteOffset.y * Mathf.Tan(Mathf.Deg2Rad * unit.View.transform.rotation.eulerAngles.x) / 2;
                            center += pos;
                            minZ = Mathf.Min(minZ, pos.z);
                            maxZ = Mathf.Max(maxZ, pos.z);
                        }
                        
                    }
                    // The count is at least 1 here because firstUnit is set.
                    center /= _result.units.Count;

                    Vector3 scale = Vector3.one;
                    // With ringScaleFactor.y 0.5, units from z 2 to z 6 give 2; a spread of 2
                    // gives 1, raised to 1.75.
                    float delta = (maxZ - minZ) * ringScaleFactor.y;
                    if (delta < 1.75f)
                    {
                        delta = 1.75f;
                    }

                    scale.y = delta;
                    scale.x *= ringScaleFactor.x;
                    
                    
                    // Update circle indicator.
                    _renderer.color = _indicatorColor;
                    // Green when the first target shares the current unit's team, red otherwise.
                    _renderer.sprite = CombatManager.Instance.GetCurrentUnit().Team == _result.units[0].Team ? 
                        greenCircle : redCircle;
                    _indicator.transform.position = center;
                    _indicator.transform.localScale = scale;

                    firstUnit.View.HUD.ShowArrow(true);
                    firstUnit.View.SetHighlight(true);

                    // Play valid target sound.
                    AudioManager.PlayUISound("Unit Targeted", false);
                    
                    // Runs only on a change, so the sound plays once per new target set.
                    ChangeTarget(_result.units, true);
                }
            }
            else
            {
                // Disable circle indicator.
                _renderer.color = Color.clear;
                // Clears the target only when the previous result had a unit, so it happens once
                // per loss of target.
                if (_lastUnits.Count > 0 && _lastUnits[0] != null)
                {
                    ChangeTarget(null, true);
                }
            }
        }

        /// <summary>
        /// Walks up from the hit transform, itself first, until a UnitView is found.
        /// </summary>
        protected CombatUnit GetUnit(Transform spriteTransform)
        {
            UnitView view = null;

            Transform _transform = spriteTransform;
            while (view == null)
            {
                view = _transform.GetComponent<UnitView>();
                _transform = _transform.parent;
            }

            return view.Unit;
        }

        /// <summary>
        /// Checks run in order: Lua filter, team, regular unit or minion by whether Summoner is
        /// set, taunt, then invisibility.
        /// </summary>
        public override bool ValidateUnit(CombatUnit unit)
        {
            if (unit == null)
            {
                return false;
            }
            
            CombatUnit currentUnit = CombatManager.Instance.GetCurrentUnit();
            CombatUnit[] taunters = CombatManager.Instance.GetTaunters(_allowedTeam);
            if (_filter != null && !_filter.Invoke(new Language.Lua.LuaValue[] { LuaWrappers.Unit(unit) }).GetBooleanValue())
            {
                return false;
            }
            if (_allowedTeam != CombatTeam.None && unit.Team != _allowedTeam)
            {
                return false;
            }
            if (!_includeUnits && unit.Summoner == null)
            {
                return false;
            }
            if (!_includeMinions && unit.Summoner != null)
            {
                return false;
            }

            // While the allowed team has any taunter, a unit off the current unit's team must be
            // one of them.
            if (unit.Team != currentUnit.Team && taunters.Length != 0 && System.Array.IndexOf(taunters, unit) == -1)
            {
                return false;
            }
            // Invisible units can be targeted only by their own team.
            if (unit.Stats[StatType.Invisibility] > 0 && unit.Team != currentUnit.Team)
            {                
                return false;
            }

            return true;
        }
    }
}
