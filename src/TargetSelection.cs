/*
 * Base class for combat targeting modes. SelectTarget starts a session: it stores the result
 * callback, runs the subclass's Reset and ParseArgs, and enables this GameObject so Update runs
 * UpdateSelection and then CheckInput each frame. A left click while the result is valid accepts,
 * and Escape or a right click cancels; both go through StopSelection, which hides the indicator
 * and disables the object, and then pass the result to the callback. Subclasses fill _result,
 * announce changes with ChangeTarget and move the indicator sprite with TweenHighlight.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
    public class TargetSelectorResult
    {
        public bool isValid;
        /// <summary>
        /// Starts as an empty list, never null, unless replaced.
        /// </summary>
        public List<CombatUnit> units = new List<CombatUnit>();
    }

    public abstract class TargetSelector : MonoBehaviour
    {
        public GameObject unitIndicatorPrefab;
        public Sprite greenCircle;
        public Sprite redCircle;

        public event Action<List<CombatUnit>> OnTargetChanged;
        /// <summary>
        /// While set, mouse input is read even when the pointer is over UI.
        /// </summary>
        public CombatUnit ForcedSelection { get; set; }

        protected Camera _battlefieldCamera;
        protected Transform _indicator;
        protected SpriteRenderer _renderer;
        protected Color _indicatorColor;
        /// <summary>
        /// Multiplying a Color scales all four channels, so the dimmed colour is also 60% as
        /// opaque.
        /// </summary>
        protected Color _dimmedColor;

        private Tweener _positionTween;
        private Tweener _scaleTween;

        protected bool _isSelecting;
        /// <summary>
        /// Set when selection starts so the first CheckInput returns without reading input.
        /// </summary>
        protected bool _stateChanged;

        protected TargetSelectorResult _result;
        protected TargetSelectorDelegate _resultCallback;

        protected virtual void Awake()
        {
            _indicator = Instantiate(unitIndicatorPrefab).transform;
            _renderer = _indicator.GetComponent<SpriteRenderer>();
            _indicatorColor = _renderer.color;
            _dimmedColor = _indicatorColor * 0.6f;

            _battlefieldCamera = GameObject.Find("BattlefieldCamera").GetComponent<Camera>();

            _indicator.gameObject.SetActive(false);
        }

        protected virtual void Start()
        {

        }

        public virtual void SelectTarget(TargetSelectorDelegate callback,
            Dictionary<string, object> args = null)
        {
            // Clears the targets CombatUIManager shows from any earlier selection.
            CombatUIManager.Instance.SetSelectorTargets(null);

            // Check for duplicate call
            if (_isSelecting)
            {
                Debug.LogError("SelectTarget called while not in idle state");

                // On a repeated call with a callback stored, that stored callback gets an invalid
                // result and the new request is dropped; its callback is never stored and the
                // session keeps running. Without a stored callback the session simply restarts.
                if (_resultCallback != null)
                {
                    // Send current results and exit
                    _resultCallback(new TargetSelectorResult { isValid = false });
                    return;
                }
            }

            // Activate game object
            gameObject.SetActive(true);

            // Reset state and settings
            Reset();

            // Set arguments
            if (args != null)
            {
                ParseArgs(args);
            }

            // Start selection
            _isSelecting = true;
            _stateChanged = true;
            _resultCallback = callback;
        }

        protected virtual void AcceptSelection()
        {
            StopSelection();

            // The UI gets the final targets before the callback runs.
            CombatUIManager.Instance.SetSelectorTargets(_result.units);

            if (_resultCallback != null)
            {
                _resultCallback(_result);
            }
        }

        public virtual void Cancel()
        {
            StopSelection();

            if (_resultCallback != null)
            {
                // Cancelling marks the result invalid but keeps whatever units were selected.
                _result.isValid = false;

                _resultCallback(_result);
            }
        }

        protected virtual void StopSelection()
        {
            _isSelecting = false;

            if (_indicator != null)
            {
                _indicator.gameObject.SetActive(false);
            }

            // Disabling the object stops Update, so no further input is read.
            gameObject.SetActive(false);
            CombatUIManager.Instance.StopUnitSelection();
        }

        // Update selection parameters after Selection mode has already started
        public virtual void UpdateParameters(Dictionary<string, object> args)
        {
            // Not in selection mode
            if (!_isSelecting)
            {
                return;
            }

            // Reset settings
            Reset();

            // Set new parameters
            if (args != null)
            {
                ParseArgs(args);
            }
        }

        protected abstract void Reset();
        public abstract bool ValidateUnit(CombatUnit unit);
        protected abstract void ParseArgs(Dictionary<string, object> args);
        protected abstract void UpdateSelection();

        protected virtual void Update()
        {
            if (_isSelecting)
            {
                // Selection is updated before input is read so a click acts on this frame's
                // result.
                UpdateSelection();
                CheckInput();
            }
        }

        protected virtual void CheckInput()
        {
            if (_stateChanged)
            {
                _stateChanged = false;
                return;
            }

            // Ignore input while hovering UI
            if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject() && ForcedSelection == null)
            {
                return;
            }

            // Choose selected targets
            if (Input.GetMouseButtonDown(0) && _result.isValid)
            {
                AcceptSelection();
            }
            // Cancel selection mode
            else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                Cancel();
            }
        }

        protected virtual void ChangeTarget(List<CombatUnit> units, bool invokeLua = true)
        {
            if(invokeLua)
            {
                LuaCombatUI.OnSelectionChanged(units);
            }

            OnTargetChanged.SafeInvoke(units);
        }

        protected void KillTweeners()
        {
            if (_positionTween != null && _positionTween.IsActive())
            {
                _positionTween.Kill();
            }

            if (_scaleTween != null && _scaleTween.IsActive())
            {
                _scaleTween.Kill();
            }
        }

        protected void TweenHighlight(Vector3 position, Vector3 scale)
        {
            // Kills running tweens first so an old move or scale does not fight the new one.
            KillTweeners();

            _positionTween = _indicator.DOMove(position, 0.1f);
            // Both tweens last 0.1 seconds; the elastic ease makes the scale overshoot and spring
            // back.
            _scaleTween = _indicator.DOScale(scale, 0.1f).SetEase(Ease.OutElastic);
        }
    }
}
