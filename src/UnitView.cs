/*
 * Shows one CombatUnit on the battlefield, including its animated sprite object, a separately
 * instantiated health HUD, text popups and effect views for stat modifiers. Initialize runs once
 * after Awake. It binds the unit, creates the HUD, sets facing and layers, subscribes to modifier
 * and death events, and starts a coroutine that hides the sprites while the first idle animation
 * is chosen. Facing right negates the x scale, so sprite and HUD offsets are mirrored wherever
 * they are applied. UpdateIdleAnimation picks the idle animation from the unit's stats. OnDestroy
 * removes the HUD and the event handlers.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DG.Tweening;
using SpriterDotNetUnity;
using SpriterDotNet;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
    public class UnitView : MonoBehaviour
    {
        public GameObject healthHUDPrefab;
        public Vector3 spriteOffset;
        public Vector3 healthHUDOffset;
        public Material spriteMaterial;
        public bool bigUnit;
        private const float _healthHUDYOffset = 1.85f;

        /// <summary>
        /// UpdateIdleAnimation applies this map through SetCharacterMap on every call. An empty
        /// value pops the current map.
        /// </summary>
        [SpriterCharacterMap]
        public string characterMap;

        public bool facesLeftByDefault;

        [Header("Animations")]
        public string[] idleAnimationStates;
        public string stunnedAnimationState;
        public string damagedAnimationState;

        [Header("Sounds")]
        public AudioClip[] damagedSounds;
        public AudioClip[] deathSounds;

        /// <summary>
        /// Supplies fallback prefab names for modifiers whose own EffectPrefabName is empty. Only
        /// Knockdown has one.
        /// </summary>
        private static Dictionary<StatType, string> defaultEffectPrefabs = new Dictionary<StatType, string>()
        {
            { StatType.Knockdown, "KnockdownEffect" }
        };

        /// <summary>
        /// When this is non-empty, UpdateIdleAnimation plays it instead of the animation chosen
        /// from stats.
        /// </summary>
        public string OverrideIdleAnimation { get; set; }

        CombatUnit _unit;
        public CombatUnit Unit { get { return _unit; } set { _unit = value; } }

        UnitAnimator _animator;
        public UnitAnimator Animator { get { return _animator; } }

        /// <summary>
        /// Shared by every UnitView and created once, by the first Awake that finds it null.
        /// </summary>
        static Material _highlightMaterial;

        UnitHUD _healthHUD;
        public UnitHUD HUD { get { return _healthHUD; } }

        TextPopupQueue _popupQueue;
        /// <summary>
        /// Holds at most one effect view per modifier. StatModifierRemoved cleans the view up and
        /// removes its entry.
        /// </summary>
        private Dictionary<StatModifier, UnitEffectView> _unitEffects;

        /// <summary>
        /// A view facing right has a negated x scale, so the x offset is mirrored. A spriteOffset
        /// of (0.5, 0, 0) becomes (-0.5, 0, 0).
        /// </summary>
        public Vector3 AdjustedOffset
        {
            get
            {
                Vector3 v = spriteOffset;

                if (_faceRight)
                {
                    v.x = -v.x;
                }

                return v;
            }
        }

        public Vector3 AdjustedHUDOffset
        {
            get
            {
                Vector3 v = healthHUDOffset;

                if (_faceRight)
                {
                    v.x = -v.x;
                }

                return v;
            }
        }

        void Awake()
        {
            _animator = GetComponent<UnitAnimator>();

            if (_highlightMaterial == null)
            {
                _highlightMaterial = new Material(Shader.Find("Sprites/Diffuse"));
            }
        }

        /// <summary>
        /// _unit must be set before the HUD is built, because UpdateHealthBars and SetupRenderers
        /// read it. _isStartingAnimation is set before the coroutine starts, so any
        /// UpdateIdleAnimation call in the meantime returns early.
        /// </summary>
        public void Initialize(CombatUnit unit)
        {
            _unit = unit;
            // A GameObject named 'Enemy' becomes 'Enemy (Scout)' for a unit named Scout.
            name = string.Format("{0} ({1})", name, _unit.Name);

            if (healthHUDPrefab != null)
            {
                GameObject hudObject = GameObject.Instantiate(healthHUDPrefab);
                _healthHUD = hudObject.GetComponent<UnitHUD>();
                CombatUIManager.Instance.AddUnitHUD(_healthHUD);

                UpdateHealthBars();
            }

            _popupQueue = GetComponent<TextPopupQueue>();
            if (_popupQueue != null)
            {
                // Starts with the unmirrored HUD offset. A non-animated Move later replaces it
                // with the mirrored one.
                _popupQueue.offset = healthHUDOffset;
            }

            _overrideLayer = -1;

            // Player units face right, and every other team keeps the default facing.
            SetupRenderers(_unit.Team == CombatTeam.Player);

            _unitEffects = new Dictionary<StatModifier, UnitEffectView>();

            Events.OnStatModifierAdded += StatModifierAdded;
            Events.OnStatModifierRemoved += StatModifierRemoved;

            Events.OnUnitKilled += OnUnitKilled;

            _isStartingAnimation = true;

            StartCoroutine(StartIdleAnimation());
        }

        /// <summary>
        /// Hides every sprite renderer, including inactive ones, for one frame, then clears the
        /// starting flag and picks the idle animation. It waits one more frame before showing all
        /// renderers again, so the first pose is not seen before the animation is applied.
        /// </summary>
        private IEnumerator StartIdleAnimation()
        {
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer r in renderers)
            {
                r.enabled = false;
            }

            yield return null;

            _isStartingAnimation = false;

            UpdateIdleAnimation();

            yield return null;

            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
            {
                r.enabled = true;
            }
        }

        /// <summary>
        /// A value of -1 means SetupLayers uses the Unit layer. Any other value is used as the
        /// layer directly.
        /// </summary>
        int _overrideLayer;

        /// <summary>
        /// A true faceRight negates the current x scale rather than setting it, so a second call
        /// with true flips the unit back.
        /// </summary>
        public void SetupRenderers(bool faceRight, int overrideLayer = -1)
        {
            _faceRight = faceRight;
            _overrideLayer = overrideLayer;
            SetupLayers();

            if (faceRight)
            {
                transform.localScale = new Vector3(-transform.localScale.x, transform.localScale.y, transform.localScale.z);
            }

            if (_healthHUD != null)
            {
                _healthHUD.Initialize(faceRight, _unit);

                // A unit with zero maximum shields never shows a shield bar, even later.
                if (_unit.Stats[StatType.MaxShields] == 0)
                {
                    _healthHUD.HideShields();
                    _healthHUD.HideShieldsWhenZero = true;
                }
            }
        }

        public void SetupLayers()
        {
            int layer = LayerMask.NameToLayer("Unit");

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer r in renderers)
            {
                if (spriteMaterial != null)
                {
                    r.sharedMaterial = spriteMaterial;
                }

                // Sets the layer on every child renderer's GameObject, inactive ones included.
                r.gameObject.layer = (_overrideLayer != -1 ? _overrideLayer : layer);
            }
        }

        bool _faceRight;

        bool _isStartingAnimation;

        /// <summary>
        /// Enabling UpdateColliders on the animator comes first. A BoxCollider2D is then added to
        /// each active renderer that lacks one, so repeated calls add no duplicates.
        /// </summary>
        public void AddColliders()
        {
            if (_animator == null)
            {
                return;
            }

            _animator.UpdateColliders = true;

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer r in renderers)
            {
                if (r.gameObject.GetComponent<BoxCollider2D>() == null)
                {
                    r.gameObject.AddComponent<BoxCollider2D>();
                }
            }
        }

        public void SetSortingLayer(string layer)
        {
            SpriterDotNetBehaviour behaviour = GetComponent<SpriterDotNetBehaviour>();

            if (behaviour != null)
            {
                behaviour.SortingLayer = layer;
            }
        }

        public void SetSortingIndex(int index)
        {
            SpriterDotNetBehaviour behaviour = GetComponent<SpriterDotNetBehaviour>();

            if (behaviour != null)
            {
                // Multiplies the index by 2, so index 3 gives sorting order 6 and consecutive
                // units leave one order free between them.
                behaviour.SortingOrder = (index * 2);
            }
        }

        public Bounds GetBounds()
        {
            // The bounds start as a zero-size box at the pivot, so the result always contains the
            // transform position even when the sprites lie elsewhere.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer r in renderers)
            {
                if (r.gameObject.activeSelf)
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Returns the parent position of the first active renderer whose sprite name contains
        /// 'head', ignoring case. Without one, it returns the centre of all active renderers'
        /// bounds, so the shown paths never return null.
        /// </summary>
        public Vector3? GetHeadPosition()
        {
            Bounds bounds = new Bounds(transform.position, Vector3.zero);

            // Pivot for the head bone
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer r in renderers)
            {
                if (r.gameObject.activeSelf)
                {
                    if (r.sprite.name.IndexOf("head", System.StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        return r.transform.parent.position;
                    }

                    bounds.Encapsulate(r.bounds);
                }
            }

            return bounds.center;
        }

		/// <summary>
		/// Matches animation names against wildcard patterns, where * matches any run of characters
		/// and ? matches one. Patterns are anchored only at the start, so 'idle' also matches
		/// 'idle_long'. The HashSet removes duplicates, and the result follows its enumeration
		/// order.
		/// </summary>
		public List<string> GetAnimations(IEnumerable<string> match)
		{
			List<string> result = new List<string>();
			if (match == null)
			{
				return result;
			}

			SpriterDotNetBehaviour behaviour = GetComponent<SpriterDotNetBehaviour>();
			if (behaviour == null)
			{
				return result;
			}

			HashSet<string> buffer = new HashSet<string>();

			List<string> animations = new List<string>(behaviour.Animator.GetAnimations());

			foreach (string s in match)
	        {
				// For 'attack_*', Regex.Escape gives 'attack_\*', which becomes the pattern
				// '^attack_.*'.
				string pattern = "^" + Regex.Escape(s).Replace("\\*", ".*").Replace("\\?", ".");

				foreach (string a in animations)
				{
	                if (Regex.Match(a, pattern).Success)
	                {
	                    buffer.Add(a);
	                }
				}
	        }

            result.AddRange(buffer);

            return result;
        }

        /// <summary>
        /// Places the unit so that its mirrored sprite offset lands on position. The animated
        /// branch tweens for 0.6 seconds and leaves the HUD and the popup offset as they are. Only
        /// the immediate branch moves the HUD and updates the popup offset.
        /// </summary>
        public void Move(Vector3 position, bool animated)
        {
            Vector3 v = spriteOffset;
            Vector3 h = healthHUDOffset;

            if (_faceRight)
            {
                v.x = -v.x;
                h.x = -h.x;
            }

            if (animated)
            {
                transform.DOMove(position + v, .6f).SetEase(Ease.InOutSine);
            }
            else
            {
                transform.position = position + v;

                if (_healthHUD != null)
                {
                    _healthHUD.Move(transform.position + h);
                }
                if (_popupQueue != null)
                {
                    _popupQueue.offset = h;
                }
            }
        }

        public void Hide(bool hidden)
        {
            gameObject.SetActive(!hidden);
        }

        public void ShowHUD(bool show)
        {
            _healthHUD.gameObject.SetActive(show);
        }

        public void SetActive(bool active)
        {
            // Dead units return early. This also avoids the HUD, which OnUnitKilled sets to null.
            if (_unit.IsDead)
            {
                return;
            }

            _healthHUD.ShowActiveArrow(active);
            _healthHUD.SetHighlight(active);
            SetHighlight(active);
        }

        /// <summary>
        /// Holds each renderer's material from before highlighting. It is only used when
        /// spriteMaterial is unset.
        /// </summary>
        Dictionary<SpriteRenderer, Material> _originalMaterials = new Dictionary<SpriteRenderer, Material>();

        /// <summary>
        /// Without a spriteMaterial, turning the highlight on stores the current material unless
        /// the renderer already shows the highlight, so a repeated call does not overwrite the
        /// stored original. Turning it off restores that material and skips the assignment below.
        /// </summary>
        public void SetHighlight(bool highlight)
        {
            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer r in renderers)
            {
                if (spriteMaterial == null)
                {
                    if (highlight && r.sharedMaterial != _highlightMaterial)
                    {
                        _originalMaterials[r] = r.sharedMaterial;
                    }
                    else if (!highlight)
                    {
                        Material original;
                        if (_originalMaterials.TryGetValue(r, out original))
                        {
                            r.sharedMaterial = original;
                        }
                        continue;
                    }
                }

                // Turning the highlight off puts back spriteMaterial, or, with none assigned, the
                // material the renderer had before.
                r.sharedMaterial = (highlight ? _highlightMaterial : spriteMaterial);
            }
        }

        /// <summary>
        /// While a card is resolving, popups are queued until ShowPopups starts the queue.
        /// Otherwise they show immediately.
        /// </summary>
        public void ShowTextPopup(string text, Color color)
        {
            if (CombatManager.Instance.GetCurrentCard() != null)
            {
                _popupQueue.QueuePopup(text, color);
            }
            else
            {
                _popupQueue.ShowPopup(text, color);
            }
        }

        public void PlayAnimation(string anim, float normalizedTime = 0)
        {
            if (_animator != null)
            {
                _animator.Play(anim, normalizedTime);
            }
        }

        public void UpdateHealthBars()
        {
            if (Unit.IsDead)
            {
                return;
            }

            // Arguments go in the order shields, maximum shields, health, maximum health, all read
            // from the unit's current stats.
            _healthHUD.SetShieldsHealth(_unit.Stats[StatType.Shields], _unit.Stats[StatType.MaxShields], _unit.Stats[StatType.Health], _unit.Stats[StatType.MaxHealth]);
        }

        public Transform FindSpriterAnchor(string anchorName)
        {
            SpriterDotNetBehaviour behaviour = GetComponent<SpriterDotNetBehaviour>();
            if (behaviour == null)
            {
                return null;
            }

            // Returns the first Spriter point whose GameObject name matches exactly, or null if
            // none matches.
            GameObject[] points = behaviour.ChildData.Points;
            foreach (GameObject point in points)
            {
                if (point.name == anchorName)
                {
                    return point.transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Set by FindShadowSprite one frame after an idle animation starts. Until then it is null.
        /// </summary>
        Transform _shadowSprite;

        /// <summary>
        /// Returns the shadow's position only while its GameObject is active and its renderer
        /// enabled. Otherwise it returns null.
        /// </summary>
        public Vector3? GetFeetPosition()
        {
            if (_shadowSprite != null)
            {
                if (_shadowSprite.gameObject.activeSelf)
                {
                    SpriteRenderer r = _shadowSprite.GetComponent<SpriteRenderer>();
                    if (r != null && r.enabled)
                    {
                        return _shadowSprite.position;
                    }
                }
            }

            return null;
        }

        public Vector2 GetViewportPosition(Vector2 boundsOffset)
        {
            Bounds b = GetBounds();
            // boundsOffset is a fraction of the bounds size measured from the centre. With bounds
            // 2 wide and 4 tall, (0, 0.5) adds (0, 2) and points at the top edge.
            Vector3 offset = new Vector3(b.size.x * boundsOffset.x, b.size.y * boundsOffset.y);
            Vector2 viewport = CombatUIManager.Instance.BattlefieldCamera.WorldToViewportPoint(b.center + offset);
            return viewport;
        }

        /// <summary>
        /// The HUD is its own instantiated object, so it is destroyed here. The handlers subscribed
        /// in Initialize are removed as well.
        /// </summary>
        void OnDestroy()
        {
            if (_healthHUD != null)
            {
                GameObject.Destroy(_healthHUD.gameObject);
            }

            Events.OnStatModifierAdded -= StatModifierAdded;
            Events.OnStatModifierRemoved -= StatModifierRemoved;

            Events.OnUnitKilled -= OnUnitKilled;
        }

        /// <summary>
        /// Refreshes the bars and the idle pose, so shields falling to zero can switch the unit to
        /// its damaged animation.
        /// </summary>
        void DamageReceived(IDamageable damageable, ShotResult shot)
        {
            UpdateHealthBars();
            UpdateIdleAnimation();
        }


        /// <summary>
        /// The dead check applies only while combat is active. Stun takes priority, then the
        /// damaged state, which needs zero shields and a positive maximum, then a random idle
        /// state. Playing from a random normalized time means units sharing a state start at
        /// different points.
        /// </summary>
        public void UpdateIdleAnimation()
        {
            if (CombatManager.HasInstance && CombatManager.Instance.IsCombatActive)
            {
                if (_unit.IsDead)
                {
                    return;
                }
            }

            if (_isStartingAnimation == true)
            {
                return;
            }

            SetCharacterMap(characterMap);

            if (!string.IsNullOrEmpty(OverrideIdleAnimation))
            {
                _animator.Play(OverrideIdleAnimation);
                StartCoroutine(FindShadowSprite());
                return;
            }

            string anim = null;

            if (_unit.Stats[StatType.Stun] > 0)
            {
                anim = stunnedAnimationState;
            }
            else if (_unit.Stats[StatType.Shields] == 0 && (_unit.Stats[StatType.MaxShields] > 0))
            {
                anim = damagedAnimationState;
            }
            else
            {
                if (idleAnimationStates.Length != 0)
                {
                    // The int overload of Random.Range excludes its upper bound, so every index
                    // from 0 to Length - 1 can be picked.
                    anim = idleAnimationStates[Random.Range(0, idleAnimationStates.Length)];
                }
            }

            if (anim != null)
            {
                _animator.Play(anim, Random.value);
            }

            StartCoroutine(FindShadowSprite());
        }

        /// <summary>
        /// Waits a frame so the renderers of the new animation exist, then searches them, inactive
        /// ones included. When several sprite names contain 'shadow', the last renderer found wins.
        /// </summary>
        private IEnumerator FindShadowSprite()
        {
            yield return null;

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer r in renderers)
            {
                if (r.sprite != null)
                {
                    if (r.sprite.name.IndexOf("shadow", System.StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        _shadowSprite = r.transform;
                    }
                }
            }
        }

        public void SetCharacterMap(string map)
        {
            SpriterDotNetBehaviour behaviour = GetComponent<SpriterDotNetBehaviour>();
            if (behaviour == null)
            {
                return;
            }

            var animator = behaviour.Animator;
            if (animator == null)
            {
                return;
            }

            if (animator.SpriteProvider == null)
            {
                return;
            }

            SpriterCharacterMap current = animator.SpriteProvider.CharacterMap;

            // An empty map pops only the top character map, and only when one is set.
            if (string.IsNullOrEmpty(map))
            {
                if (current != null)
                {
                    animator.SpriteProvider.PopCharMap();
                }

                return;
            }

            if (current != null && current.Name == map)
            {
                return;
            }

            // Pushes every character map with a matching name, stacking them on top of any map
            // already current.
            foreach (SpriterCharacterMap cm in animator.Entity.CharacterMaps)
            {
                if (cm.Name == map)
                {
                    animator.SpriteProvider.PushCharMap(cm);
                }
            }
        }

        /// <summary>
        /// Ignores other units' modifiers and modifiers that already have a view. When neither the
        /// modifier nor the fallback table gives a prefab, no view is created.
        /// </summary>
        private void StatModifierAdded(CombatUnit owner, StatModifier modifier)
        {
            if (owner != _unit)
            {
                return;
            }

            Debug.Log("mod: " + _unit.Name + " " + modifier.StatType);

            if (_unitEffects.ContainsKey(modifier))
            {
                return;
            }

            Debug.Log("create effect");

            string prefab = modifier.EffectPrefabName;
            if (string.IsNullOrEmpty(prefab) && defaultEffectPrefabs.ContainsKey(modifier.StatType))
            {
                prefab = defaultEffectPrefabs[modifier.StatType];
            }

            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            UnitEffectView effect = UnitEffectView.CreateEffect(prefab, _unit);
            _unitEffects[modifier] = effect;
        }

        /// <summary>
        /// Cleans up and forgets the modifier's view if it has one. Modifiers without a view are
        /// ignored.
        /// </summary>
        private void StatModifierRemoved(CombatUnit owner, StatModifier modifier)
        {
            if (owner != _unit)
            {
                return;
            }

            Debug.Log("mod remove: " + _unit.Name + " " + modifier.StatType);

            if (_unitEffects.ContainsKey(modifier))
            {
                Debug.Log("cleanup");

                _unitEffects[modifier].Cleanup();
                _unitEffects.Remove(modifier);
            }
        }

        private void OnUnitKilled(CombatUnit unit)
        {
            // Destroys the HUD and sets it to null, so OnDestroy and the other HUD calls skip it.
            // The tutorial event and the AllyIsDead variable fire only for player units without a
            // summoner, and only when the HUD still existed.
            if (unit == Unit)
            {
                if (_healthHUD != null)
                {
                    GameObject.Destroy(_healthHUD.gameObject);
                    _healthHUD = null;

                    if (unit.Team == CombatTeam.Player)
                    {
                        if (unit.Summoner == null)
                        {
                            Events.Tutorial("13_Death");
                            DialogueLua.SetVariable("AllyIsDead", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the popup queue only for a living, active unit that has queued popups.
        /// </summary>
        public void ShowPopups()
        {
            if (Unit.IsDead)
                return;
            if (gameObject.activeSelf == false)
                return;
            if (_popupQueue.Count == 0)
                return;

            _popupQueue.StartQueue();
        }
    }
}
