/*
 * Builds and plays one comic-style combat panel: two cameras created on each use render the
 * background and the unit views into a shared RenderTexture, which the panel's RawImage displays.
 * SetupPanel must run first, because it clears the previous use's state and creates the unit
 * camera whose rotation CreateUnitView copies. SetAttackers then SetDefenders follow, since
 * defender filtering and flipping read the attacker list. ShowPanel tilts the cameras, parks the
 * panel offscreen and starts a coroutine that picks animations, tweens the panel in, adds shield
 * effects and frames the camera. When the slide ends, sounds play, the cameras drift and shake,
 * and popups appear shot by shot until Hide tears everything down.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Derelicts
{

/// <summary>
/// One instance is reused across attacks: SetupPanel resets the per-attack collections, and Hide
/// destroys or pools everything the panel created.
/// </summary>
public class ComicPanel : MonoBehaviour
{
	/// <summary>
	/// Raised at the end of SetupPanelAnimations, after the slide tween has started and the camera
	/// and gradient are placed, so the slide is usually still running.
	/// </summary>
	public event System.Action OnAnimationsStarted;


	public GameObject backgroundCameraPrefab;
	public GameObject unitCameraPrefab;
	public Material unitSpriteMaterial;
	public GameObject shieldEffectPrefab;
	public GameObject flippedShieldEffectPrefab;
	public GameObject gradientOverlayPrefab;

	public RawImage panelImage;
	public TextMeshProUGUI attackLabel;
	public TMPSpeechBubble leftSpeechBubble;
	public TMPSpeechBubble rightSpeechBubble;

	public GameObject resultTextPrefab;

	/// <summary>
	/// World distance the unit camera is pulled back along its forward axis for single targets and
	/// for melee area panels.
	/// </summary>
	public float cameraDistance;
	/// <summary>
	/// Pitch in degrees given to the unit camera, and to every unit view, for non-melee area panels
	/// so the sprites keep facing the camera.
	/// </summary>
	public float multipleUnitsCameraAngle;
	public float multipleUnitsCameraDistance;
	/// <summary>
	/// Radius of the circle that multi-unit groups are spread around in AddUnits; unitOffsetRadius
	/// adds a random jitter on top of it.
	/// </summary>
	public float unitCircleRadius;
	public float unitOffsetRadius;

	[Header("Animation Settings")]
	public UnitAnimations defenderAnimations;

	public float minRotation;
	public float maxRotation;
	public float baseCameraSize;
	public float panelSlideDuration;
	public Ease panelSlideEase;
	public float animationDuration;
	public float moveMinX;
	public float moveMaxX;
	public float moveMinY;
	public float moveMaxY;
	public float rotationOffsetMin;
	public float rotationOffsetMax;
	public float zoomOffsetMin;
	public float zoomOffsetMax;
	public float glowIntensityChange;
	public float resultPopupStartDelay;
	public float resultDamageTypeSeparation;
	public Vector2 resultPopupOffsetXRange;
	/// <summary>
	/// Half-width of the band around zero that GetPopupOffset never picks for x, so popups never
	/// sit directly over the unit's centre.
	/// </summary>
	public float resultPopupOffsetXDeadzone;
	public Vector2 resultPopupOffsetYRange;
	public float resultPopupInterval;

	/// <summary>
	/// Set true in PanelSlideComplete and reset to false by SetupPanel.
	/// </summary>
	public bool SlideComplete { get; private set; } = false;

	public Vector3 BasePosition {
		get { return _basePosition; }
		set { _basePosition = value; }
	}

	/// <summary>
	/// Both values are recorded by SetCameraPosition: the point the unit camera looks at and how
	/// far back it sits.
	/// </summary>
	public Vector3 UnitCameraBasePosition { get; private set; }
	public float UnitCameraDistance { get; private set; }
	public bool IsAreaPanel { get; private set; }
	public bool IsOnLeftSide { get { return _leftSide; } }

	public List<UnitView> AttackerViews { get { return _attackers; } }
	public List<UnitView> DefenderViews { get { return _defenders; } }
	public ComicPanelCamera UnitCamera { get { return _unitCamera; } }

	List<UnitView> _attackers = new List<UnitView>();
	List<UnitView> _defenders = new List<UnitView>();
	/// <summary>
	/// Parallel to _defenders: entry i is the index into the units array passed to SetDefenders,
	/// and so into _results, for defender i. Example: units [A, B, A] give indexes [0, 1].
	/// </summary>
	List<int> _resultIndexes = new List<int>();

	/// <summary>
	/// Maps each unit to the first view created for it, so PlaceResults can find where to put a
	/// result's popups.
	/// </summary>
	Dictionary<CombatUnit, UnitView> _panelViews = new Dictionary<CombatUnit, UnitView>();

	List<GameObject> _shieldEffects = new List<GameObject>();
	List<ComicPanelText> _resultTextPopups = new List<ComicPanelText>();
	/// <summary>
	/// Views that already show a critical popup during this attack, so each one gets at most one.
	/// </summary>
	HashSet<UnitView> _criticalPopupUnits = new HashSet<UnitView>();

	RectTransform _rt;
	/// <summary>
	/// Captured once in Awake, so SetPanelSize always scales from the prefab width rather than
	/// compounding across reuses.
	/// </summary>
	float _originalWidth;
	bool _leftSide;

	ComicPanelCamera _backgroundCamera;
	ComicPanelCamera _unitCamera;
	RenderTexture _targetTexture;

	Vector3 _basePosition;
	Attack _attack;
	Card _card;
	AttackResult[] _results;
	Bounds _unitViewBounds;
	GameObject _gradientOverlay;

	Tweener _slideTween;
	Coroutine _unitAnimationsCoroutine;
	Coroutine _resultPopupCoroutine;


	void Awake ()
	{
		// The component is assumed to sit on a RectTransform; the cast yields null otherwise and
		// every later _rt access would fail.
		_rt = transform as RectTransform;
		_originalWidth = _rt.sizeDelta.x;
	}

	/// <summary>
	/// Every list and map is cleared and new cameras are instantiated, so each call must be paired
	/// with a later Hide, which destroys those cameras and releases the texture.
	/// </summary>
	public void SetupPanel(Attack attack, Card card, AttackResult[] results, bool leftSide)
	{
		_attackers.Clear();
		_defenders.Clear();
		_resultIndexes.Clear();
		_panelViews.Clear();
		_shieldEffects.Clear();
		_resultTextPopups.Clear();
		_criticalPopupUnits.Clear();
		SlideComplete = false;

		leftSpeechBubble.gameObject.SetActive(false);
		rightSpeechBubble.gameObject.SetActive(false);

		_attack = attack;
		_card = card;
		_results = results;
		_leftSide = leftSide;

		// Not using UIManager.GetCamera() here because on multiple monitor set ups the camera position
		// may not be correct, meaning the returned camera will no be in the UIManager group.
		_backgroundCamera = (Instantiate(backgroundCameraPrefab) as GameObject).GetComponent<ComicPanelCamera>();
		_backgroundCamera.Panel = transform as RectTransform;
		_backgroundCamera.SetEnabled(true);

		_unitCamera = (Instantiate(unitCameraPrefab) as GameObject).GetComponent<ComicPanelCamera>();
		_unitCamera.Panel = transform as RectTransform;
		_unitCamera.SetEnabled(true);

		// Runs after both cameras exist, because it assigns the new render texture to each of
		// them.
		SetPanelSize();
	}

	public void SetAttackers(CombatUnit[] units)
	{
		// AddUnits assigns per-unit sorting indexes; the loop below then puts every attacker on
		// its own sorting layer.
		AddUnits(_attackers, units);

		foreach (UnitView unitView in _attackers)
			unitView.SetSortingLayer("ComicPanelAttacker");
	}

	public void SetDefenders(CombatUnit[] units)
	{
		// Defenders that are also attackers are dropped, so the same unit is never drawn twice in
		// one panel.
		var lastAttackerUnits = new List<CombatUnit>();

		foreach (UnitView unitView in _attackers)
			lastAttackerUnits.Add(unitView.Unit);

		// Get Ids of all defenders, as well as indexes for results that match the defender id.
		var cleanedDefenders = new List<CombatUnit>();

		// Keeps only the first occurrence of each unit and records its original index. Example:
		// units [A, B, A, C] with C an attacker give defenders [A, B] and _resultIndexes [0, 1].
		for(int index = 0; index < units.Length; index++)
		{
			if(!cleanedDefenders.Contains(units[index]) && !lastAttackerUnits.Contains(units[index]) )
			{
				cleanedDefenders.Add(units[index]);
				_resultIndexes.Add(index);
			}
		}

		AddUnits(_defenders, cleanedDefenders.ToArray());
		
		foreach (UnitView unitView in _defenders)
		{
			unitView.SetSortingLayer("ComicPanelDefault");

			// Flip defenders that face the same way as attacker.
			bool needsFlip = _leftSide;

			if(_attackers.Count > 0)
			{
				needsFlip = !needsFlip;
			}

			if(needsFlip && unitView.Unit.Team == CombatTeam.Enemy || !needsFlip && unitView.Unit.Team == CombatTeam.Player )
			{
				// Mirrors the view by negating its x scale; GetPopupText copies this scale onto
				// child text, so the two signs cancel and popup text still reads the right way.
				unitView.transform.localScale = new Vector3(-unitView.transform.localScale.x, unitView.transform.localScale.y, unitView.transform.localScale.z);
			}
		}
	}

	/// <summary>
	/// Shows an optional one-line quip for the unit whose turn it is, in the left bubble only.
	/// </summary>
	public void SetupQuips()
	{
		if(!GameManager.Settings.GetBool("Game/Show Combat Dialogue"))
		{
			return;
		}

		// Random.Range with integers returns 0 to 99, so a characterQuipPercentage of 30 lets the
		// quip through on rolls 0 to 29, a 30% chance.
		if(Random.Range(0, 100) >= GameManager.Config.characterQuipPercentage)
		{
			return;
		}

		var unit = CombatManager.Instance.GetCurrentUnit();
		
		if(unit == null || unit.IsDead || unit.Character == null || unit.Character.Personality == null)
		{
			return;
		}

		string attackerText = null;

		// Property checks run in order and only the first match counts, so a card with both
		// "summon" and "damage" uses the summon quip. Find returns null when the current unit has
		// no attacker view, and the condition treats that as false.
		if(_card.HasProperty("summon"))
		{
			if(_attackers.Find(UnitView => UnitView.Unit == unit))
			{
				attackerText = Localize.GetQuip(unit.Character.Personality, QuipType.Summon);
			}
		}
		else if(_card.HasProperty("damage")|| _card.HasProperty("grenade"))
		{
			if(_attackers.Find(UnitView => UnitView.Unit == unit))
			{
				attackerText = Localize.GetQuip(unit.Character.Personality, QuipType.Attack);
			}
		}
		else if(_card.HasProperty("buff"))
		{
			// Buff cards are the only case that also quips when the current unit is not among the
			// attackers.
			if(_attackers.Find(UnitView => UnitView.Unit == unit))
			{
				attackerText = Localize.GetQuip(unit.Character.Personality, QuipType.Defense);
			}
			else
			{
				attackerText = Localize.GetQuip(unit.Character.Personality, QuipType.Buff);
			}
		}
		else if(_card.HasProperty("debuff"))
		{
			if(_attackers.Find(UnitView => UnitView.Unit == unit))
			{
				attackerText = Localize.GetQuip(unit.Character.Personality, QuipType.Debuff);
			}
		}

		// When no branch set text, attackerText is null and SetSpeechBubbles hides the left
		// bubble.
		SetSpeechBubbles(attackerText, null);
	}
	
	/// <summary>
	/// A single unit goes straight onto _basePosition; larger groups are spread on a horizontal
	/// circle around it. In both cases the view's AdjustedOffset is subtracted from the target, so
	/// that adjusted point, not the transform origin, ends up on the target.
	/// </summary>
	public void AddUnits(List<UnitView> views, CombatUnit[] units)
	{
		// 1v1.
		if(units.Length == 1)
		{
			var unitView = CreateUnitView(units[0]);

			Vector3 offset = _basePosition - unitView.AdjustedOffset;

			unitView.Move(offset, false);

			views.Add(unitView);

			if(!_panelViews.ContainsKey(units[0]))
			{
				_panelViews.Add(units[0], unitView);
			}
			
			return;
		}

		// 2vX.
		var topViews = new UnitView[units.Length];

		// Create Circle Layout.
		float baseAngle = units.Length == 2 ? 220f : 180f;
		// Example: 2 units sit at 220 and 400 (that is, 40) degrees, on opposite sides; 3 units
		// sit at 180, 300 and 420 degrees.
		float angleDiff = 360f / units.Length;

		for(int unitIndex = 0; unitIndex < units.Length; unitIndex++)
		{
			var unitView = CreateUnitView(units[unitIndex]);

			// Rotating Vector3.right about the Y axis keeps the circle in the XZ plane, so units
			// differ in depth as well as in x.
			Vector3 unitOffset = Quaternion.Euler(0f, baseAngle + angleDiff * unitIndex, 0f) * (Vector3.right * unitCircleRadius);
			// insideUnitCircle is a Vector2, so the jitter moves units only in x and y, never in
			// z.
			Vector3 unitPosition = _basePosition + unitOffset + (Vector3)(Random.insideUnitCircle * unitOffsetRadius);

			unitView.Move(unitPosition - unitView.AdjustedOffset, false);

			views.Add(unitView);

			// Only the first view for a unit is kept in the map; a repeated unit still gets its
			// own view but receives no popups of its own.
			if(!_panelViews.ContainsKey(units[unitIndex]))
			{
				_panelViews.Add(units[unitIndex], unitView);
			}

			topViews[unitIndex] = unitView;
		}

		// Set rendering order.
		System.Array.Sort(topViews, (v1, v2) => v2.transform.position.z.CompareTo(v1.transform.position.z));

		for(int unitIndex = 0; unitIndex < topViews.Length; unitIndex++)
		{
			topViews[unitIndex].SetSortingIndex(unitIndex);
		}
	}

	/// <summary>
	/// A null or empty text hides the label backing, but the backing is still repositioned below.
	/// </summary>
	public void SetLabel(string attackText, bool flip = false)
	{
		if(!string.IsNullOrEmpty(attackText))
		{
			attackLabel.transform.parent.gameObject.SetActive(true);

			// Spanish exclamations need an opening inverted mark, which is prepended here.
			if((string)GameManager.Settings.GetValue("Game/Language") == "Spanish")
			{
				attackText = "¡" + attackText;
			}

			attackLabel.text = attackText;
		}
		else
		{
			attackLabel.transform.parent.gameObject.SetActive(false);
		}

		RectTransform labelBacking = (RectTransform)attackLabel.transform.parent;

		// Flipped labels hang 16 units past the panel's right edge with a right pivot; unflipped
		// ones hang 16 units past the left edge with a left pivot.
		if(flip)
		{
			labelBacking.pivot = new Vector2(1f, labelBacking.pivot.y);
			labelBacking.anchoredPosition = new Vector2(_rt.sizeDelta.x + 16f, labelBacking.anchoredPosition.y);
		}
		else
		{
			labelBacking.pivot = new Vector2(0f, labelBacking.pivot.y);
			labelBacking.anchoredPosition = new Vector2(-16f, labelBacking.anchoredPosition.y);
		}
	}

	public void SetSpeechBubbles(string leftText, string rightText)
	{
		// With combat dialogue turned off, both bubbles are hidden whatever text is passed.
		if(!GameManager.Settings.GetBool("Game/Show Combat Dialogue"))
		{
			leftSpeechBubble.gameObject.SetActive(false);
			rightSpeechBubble.gameObject.SetActive(false);
			return;
		}

		if(string.IsNullOrEmpty(leftText))
		{
			leftSpeechBubble.gameObject.SetActive(false);
		}
		else
		{
			leftSpeechBubble.gameObject.SetActive(true);
			leftSpeechBubble.flipVertical = true;
			leftSpeechBubble.SetText(leftText, TextAnchor.MiddleLeft, Color.white, true);
			leftSpeechBubble.Show();
		}

		// A missing right text hides only the right bubble; the left bubble has already been
		// handled above.
		if(string.IsNullOrEmpty(rightText))
		{
			rightSpeechBubble.gameObject.SetActive(false);
			return;
		}

		rightSpeechBubble.gameObject.SetActive(true);
		rightSpeechBubble.flipVertical = true;
		rightSpeechBubble.SetText(rightText, TextAnchor.MiddleRight, Color.white, true);
		rightSpeechBubble.Show();
	}


	/// <summary>
	/// Centres the tail of each visible bubble. It is called from SetupPanelAnimations after the
	/// bubbles have had a frame to lay out.
	/// </summary>
	private void FinalizeSpeechBubbleLayout()
	{
		if(leftSpeechBubble.gameObject.activeSelf)
		{
			leftSpeechBubble.SetTailPosition(0.5f);
		}

		if(rightSpeechBubble.gameObject.activeSelf)
		{
			rightSpeechBubble.SetTailPosition(0.5f);
		}
	}

	public void ShowPanel(float x, bool slideFromLeft)
	{
		System.GC.Collect();

		SetupQuips();

		// The tilt is negated when sliding from the left, so panels entering from opposite sides
		// lean opposite ways.
		float rotationZ = UnityEngine.Random.Range(minRotation, maxRotation) * (slideFromLeft ? -1f : 1f);
		Quaternion rotation = Quaternion.Euler(0f, 0f, rotationZ);

		// The background camera's rotation is replaced outright, while Rotate adds the same z tilt
		// on top of the unit camera's existing rotation.
		_backgroundCamera.transform.rotation = rotation;
		_backgroundCamera.Size = 3f;

		_unitCamera.transform.Rotate(Vector3.forward, rotationZ);

		// Starts fully offscreen: one panel width left of zero, or one width beyond the reference
		// width. Example: width 600 with a 1920 reference starts at 2520 when sliding from the
		// right.
		float offscreenPos = slideFromLeft ? -_rt.sizeDelta.x : CombatUIManager.Instance.referenceResolution.x + _rt.sizeDelta.x;
		_rt.anchoredPosition = new Vector2(offscreenPos, _rt.anchoredPosition.y);

		gameObject.SetActive(true);

		// Kept so Hide can stop the coroutine if the panel is dismissed mid-setup.
		_unitAnimationsCoroutine = StartCoroutine(SetupPanelAnimations(x, slideFromLeft));
	}

	void SetPanelSize()
	{
		// Scales the prefab width by the camera aspect relative to 16:9. Example: aspect 2.0 gives
		// a multiplier of 1.125, turning a width of 800 into 900.
		float screenMultiplier = CombatUIManager.Instance.MainCamera.aspect / 1.7777778f;
		float targetWidth = _originalWidth * screenMultiplier;
		_rt.sizeDelta = new Vector2(targetWidth, _rt.sizeDelta.y);

		// A new texture sized to the panel in whole pixels (with a 24-bit depth buffer) is created
		// on each setup; Hide releases it.
		_targetTexture = new RenderTexture((int)_rt.sizeDelta.x, (int)_rt.sizeDelta.y, 24, RenderTextureFormat.ARGB32);
		panelImage.texture = _targetTexture;

		_backgroundCamera.SetTexture(_targetTexture);
		_unitCamera.SetTexture(_targetTexture);
	}
	
	/// <summary>
	/// Runs after the panel is activated, so the first yield lets layout happen before animations
	/// and bubble tails are placed.
	/// </summary>
	IEnumerator SetupPanelAnimations(float endX, bool slideFromLeft)
	{
		// Give UI one frame to build things before we look at their size.
		yield return null;

		PlayUnitAnimations(_attackers, true);
		PlayUnitAnimations(_defenders, false);

		FinalizeSpeechBubbleLayout();

		// give one frame for speech buble to position itself.
		yield return null;

		// Move panel on screen.
		_slideTween = _rt.DOAnchorPosX(endX, panelSlideDuration).SetEase(panelSlideEase).SetDelay(0.05f).OnComplete(() => PanelSlideComplete(slideFromLeft));

		// Create shield effects.
		if(_results != null)
		{
			// A shield effect is only created when a defender's result has positive shield damage
			// and no health damage, and only if the card allows shield effects.
			if(!_card.DisableShieldEffect)
			{
				for (int i = 0; i < _defenders.Count; i++)
				{
					// HACK: If no damage to health or shield.
					// Show block. Maybe eventually these results will be diffeent in format, like 'shield = blocked'.
					if(_results[_resultIndexes[i]].totalShieldDamage > 0f && _results[_resultIndexes[i]].totalHealthDamage <= 0f)
					{
						CreateShieldEffect(_defenders[i]);
					}
				}
			}
		}

		// Camera framing and gradient placement run in the same frame the slide tween is created,
		// before the panel reaches its end position.
		SetCameraPosition();
		SetGradientPosition();

		OnAnimationsStarted.SafeInvoke();
	}


	/// <summary>
	/// Places one gradient overlay: at the average FEET ANCHOR position for several defenders, at
	/// the DEFLECTION anchor for one defender, or at the first attacker's MUZZLE when there are
	/// none.
	/// </summary>
	void SetGradientPosition()
	{
		// Set gradient overlay position.
		Transform gradientLocation = null;

		if(_defenders.Count > 1)
		{
			Vector3 center = Vector3.zero;
			int pointCount = 0;
			foreach (UnitView unitView in _defenders)
			{
				Transform point = unitView.FindSpriterAnchor("FEET ANCHOR");

				if(point != null)
				{
					center += point.transform.position;
					pointCount++;
				}
			}

			center /= pointCount;

			_gradientOverlay = Instantiate(gradientOverlayPrefab) as GameObject;
			_gradientOverlay.transform.position = center;
		}
		else if(_defenders.Count == 1)
		{
			gradientLocation = _defenders[0].FindSpriterAnchor("DEFLECTION");
		}
		else if(_attackers.Count > 0)
		{
			gradientLocation = _attackers[0].FindSpriterAnchor("MUZZLE");
		}

		if(gradientLocation != null)
		{
			_gradientOverlay = Instantiate(gradientOverlayPrefab) as GameObject;
			_gradientOverlay.transform.position = gradientLocation.position;
		}

		if(_gradientOverlay != null)
		{
			// The scale is a quarter of the visible world width. Example: camera size 3 on a 2:1
			// panel gives a width of 12 and a scale of 3.
			float gradientSize = GetWorldRect().width / 4f;
			_gradientOverlay.transform.localScale = new Vector3(gradientSize, gradientSize, 1f);
		}
	}

	// NOTE: Work around if debugging.
	string[] GetAttackerAnimations()
	{
		// Override lists set on ComicSceneDirector take precedence over the card's lists whenever
		// they are non-null.
		if(ComicSceneDirector.Instance.ForceAttackerAnimations != null)
		{
			return ComicSceneDirector.Instance.ForceAttackerAnimations;
		}

		return _card.AttackerAnimations;
	}
	string[] GetDefenderAnimations()
	{
		if(ComicSceneDirector.Instance.ForceDefenderAnimations != null)
		{
			return ComicSceneDirector.Instance.ForceDefenderAnimations;
		}

		return _card.DefenderAnimations;
	}


	/// <summary>
	/// Attackers play a random animation from the card's list that the view actually has. Defenders
	/// use the card's defender list when it is non-empty, and otherwise one chosen from the hit
	/// result.
	/// </summary>
	void PlayUnitAnimations(List<UnitView> views, bool isAttacker)
	{
		for (int i = 0; i < views.Count; i++)
		{
			UnitView unit = views[i];
			unit.SetCharacterMap(unit.Unit.CharacterMap);

			if(isAttacker)
			{
				List<string> attackAnimations = unit.GetAnimations(GetAttackerAnimations());

				if(attackAnimations.Count > 0)
				{
					unit.PlayAnimation(attackAnimations[Random.Range(0, attackAnimations.Count)], 0f);
				}
			}
			else
			{
				string[] defenderAnimations = null;
				string[] cardDefenderAnimations = GetDefenderAnimations();

				if( cardDefenderAnimations != null && cardDefenderAnimations.Length > 0)
				{
					defenderAnimations = cardDefenderAnimations;
				}
				else
				{
					bool isLethal;

					// Checked in priority order: a miss dodges, a lethal hit dies, a hit with no
					// health damage blocks, a unit whose health is at or below zero dies, and
					// anything else plays damaged. Each case uses the melee variant for melee
					// cards, the ranged variant for exactly one defender, and the area variant
					// otherwise.
					HitResult hitResult = GetBestHitResult(i, out isLethal);
				
					if(hitResult == HitResult.Missed )
					{
						if (_card.IsMelee)
						{
							defenderAnimations = this.defenderAnimations.dodgeMelee;
						}
						else if(_defenders.Count == 1)
						{
							defenderAnimations = this.defenderAnimations.dodgeRanged;
						}
						else
						{
							defenderAnimations = this.defenderAnimations.dodgeArea;
						}
					}
					else if(isLethal)
					{
						if (_card.IsMelee)
						{
							defenderAnimations = this.defenderAnimations.deathMelee;
						}
						else if(_defenders.Count == 1)
						{
							defenderAnimations = this.defenderAnimations.deathRanged;
						}
						else
						{
							defenderAnimations = this.defenderAnimations.deathArea;
						}
					}
					else if(_results[_resultIndexes[i]].totalHealthDamage <= 0f)
					{
						if(_card.IsMelee)
						{
							defenderAnimations = this.defenderAnimations.blockMelee;
						}
						else if(_defenders.Count == 1)
						{
							defenderAnimations = this.defenderAnimations.blockRanged;
						}
						else
						{
							defenderAnimations = this.defenderAnimations.blockArea;
						}
					}
					else if(unit.Unit.Stats[StatType.Health] <= 0f)
					{
						if(_card.IsMelee)
						{
							defenderAnimations = this.defenderAnimations.deathMelee;
						}
						else if(_defenders.Count == 1)
						{
							defenderAnimations = this.defenderAnimations.deathRanged;
						}
						else
						{
							defenderAnimations = this.defenderAnimations.deathArea;
						}
					}
					// force animations.
					else if( cardDefenderAnimations != null && cardDefenderAnimations.Length > 0)
					{
						defenderAnimations = cardDefenderAnimations;
					}
					else if(_card.IsMelee)
					{
						defenderAnimations = this.defenderAnimations.damagedMelee;
					}
					else if(_defenders.Count == 1)
					{
						defenderAnimations = this.defenderAnimations.damagedRanged;
					}
					else
					{
						defenderAnimations = this.defenderAnimations.damagedArea;
					}
				}

				List<string> animations = unit.GetAnimations(defenderAnimations);

				// When the view has none of the chosen animations, ranged dodge animations are
				// tried as a fallback; if those are missing as well, nothing is played.
				if(animations.Count == 0)
				{
					animations = unit.GetAnimations(this.defenderAnimations.dodgeRanged);
				}

				if(animations.Count > 0)
				{
					unit.PlayAnimation(animations[Random.Range(0, animations.Count)], 0f);
				}
			}
		}
	}

	/// <summary>
	/// Reports Hit if any shot hit and Missed otherwise, so evaded and misfired shots count as
	/// misses. isLethal is set if any shot triggered InstantKillChance.
	/// </summary>
	HitResult GetBestHitResult(int index, out bool isLethal)
	{
		isLethal = false;
		HitResult bestResult = HitResult.Missed;
		
		if(_results == null || _results.Length < _resultIndexes[index] || _results[_resultIndexes[index]].shotResults == null)
		{
			return bestResult;
		}


		foreach (ShotResult shotResult in _results[_resultIndexes[index]].shotResults)
		{
			if(shotResult.hit == HitResult.Hit)
			{
				bestResult = HitResult.Hit;
			}

			if(shotResult.triggeredEffects.Contains(StatType.InstantKillChance))
			{
				isLethal = true;
			}
		}

		return bestResult;
	}

	public void SetCameraPosition()
	{
		// _backgroundCamera position is only used for perspective setup.	
		_backgroundCamera.transform.position = _basePosition - Vector3.forward * 10f;

		// Area setup.
		if(_defenders.Count > 1 || (_defenders.Count == 1 && _card.HasProperty("area")) )
		{
			IsAreaPanel = true;
		
			// Get foot anchor center.
			Vector3 offset = Vector3.zero;
			int pointCount = 0;
			foreach (UnitView unitView in _defenders)
			{
				Transform point = unitView.FindSpriterAnchor("FEET ANCHOR");

				if(point != null)
				{
					offset += point.transform.position;
					pointCount++;
				}
			}

			offset /= pointCount;

			// Target Position.
			Vector3 targetTransform = new Vector3(offset.x,  offset.y + 1f,  offset.z);

			if(_card.IsMelee)
			{
				// Melee area panels aim halfway between the defenders and the first attacker in x;
				// this needs at least one attacker.
				targetTransform.x = (targetTransform.x + _attackers[0].transform.position.x) / 2f;
			}
			// Camera Rotation.
			else
			{
				_unitCamera.transform.rotation = Quaternion.Euler(multipleUnitsCameraAngle, 0f, 0f);

				foreach (UnitView unitView in _attackers)
				{
					var transform = unitView.transform;
					Vector3 euler = transform.rotation.eulerAngles;
					euler.x = multipleUnitsCameraAngle;
					transform.rotation = Quaternion.Euler(euler);
				}

				foreach (UnitView unitView in _defenders)
				{
					var transform = unitView.transform;
					Vector3 euler = transform.rotation.eulerAngles;
					euler.x = multipleUnitsCameraAngle;
					transform.rotation = Quaternion.Euler(euler);
				}
			}

			// Previously arcing diagonal sub-Y pos. So for special cases use Z offset.
			Vector3 subDir = (_unitCamera.transform.rotation * Vector3.forward).normalized;

			float distance = _card.IsMelee ? cameraDistance : multipleUnitsCameraDistance;

			_unitCamera.transform.position = targetTransform - subDir * distance;

			UnitCameraBasePosition = targetTransform;
			UnitCameraDistance = distance;
		}
		// Single target setup.
		else
		{
			IsAreaPanel = false;

			Vector3 subDir = (_unitCamera.transform.rotation * Vector3.forward).normalized;
			_unitCamera.transform.position = _basePosition - subDir * cameraDistance;

			UnitCameraBasePosition = _basePosition;
			UnitCameraDistance = cameraDistance;
		}
	}

	// Only relevant after SetBasePosition is called.
	public Rect GetWorldRect()
	{
		float aspectRatio = _rt.sizeDelta.x / _rt.sizeDelta.y;

		Rect area = new Rect();
		area.width = _unitCamera.Size * 2f * aspectRatio;
		area.height = _unitCamera.Size * 2f;
		area.center = _basePosition;
		
		return area;
	}

	/// <summary>
	/// Copies the unit camera's current rotation onto the new view, so SetupPanel must have created
	/// that camera first.
	/// </summary>
	UnitView CreateUnitView(CombatUnit unit)
	{
		int layer = LayerMask.NameToLayer("AttackScene");

		var view = (Instantiate(unit.Character.UnitView) as GameObject).GetComponent<UnitView>();
		view.characterMap = unit.CharacterMap;
		view.gameObject.layer = layer;
		view.Unit = unit;
		view.spriteMaterial = unitSpriteMaterial;
		view.SetupRenderers(unit.Team == CombatTeam.Player, layer);
		
		view.transform.rotation = _unitCamera.transform.rotation;

		return view;
	}

	/// <summary>
	/// Called by the slide tween's OnComplete; the parameter is the slide direction passed to
	/// ShowPanel.
	/// </summary>
	void PanelSlideComplete(bool leftSide)
	{
		_slideTween = null;


		// Play unit sound effect if exists.
		ComicSceneDirector.Instance.EffectManager.PlaySoundEffects(_attack, _card, _results, _attackers, _defenders);


		// CAMERA MOVE.
		AnimateCamera(leftSide);

		// Animations
		SlideComplete = true;

		_resultPopupCoroutine = StartCoroutine(PlaceResults());
	}

	/// <summary>
	/// Both cameras get the same random drift, roll and zoom targets, so the background and unit
	/// layers move together within the shared texture.
	/// </summary>
	void AnimateCamera(bool leftSide)
	{
		// Set random offsets.
		Vector3 moveOffset = new Vector3(Random.Range(moveMinX, moveMaxX) * (leftSide ? 1f : -1f), Random.Range(moveMinY, moveMaxY), 0f);
		float rotationOffset = Random.Range(rotationOffsetMin, rotationOffsetMax);
		float zoomOffset = Random.Range(zoomOffsetMin, zoomOffsetMax);

		// Set Move Targets.
		_backgroundCamera.SetMoveTargets(moveOffset, rotationOffset, zoomOffset, animationDuration);
		_unitCamera.SetMoveTargets(moveOffset, rotationOffset, zoomOffset, animationDuration);
			

		// Shake camera for impact?
		if(_results != null)
		{
			// Shakes when there are no attackers, or when there are both attackers and defenders.
			// Only the first result is checked for a critical, which raises the shake from 0.025
			// to 0.1.
			if(_attackers.Count == 0 || (_attackers.Count > 0 && _defenders.Count > 0) )
			{
				float amount = 0.025f;

				// Increase shake for crit.
				if(_results[0].triggeredEffects.Contains(StatType.CriticalChance))
				{
					amount = 0.1f;
				}

				// Each camera draws its own random punch direction.
				_backgroundCamera.transform.DOPunchPosition(Random.insideUnitCircle * amount, 0.5f, 10);
				_unitCamera.transform.DOPunchPosition(Random.insideUnitCircle * amount, 0.5f, 10);
			}
		}

	}

	/// <summary>
	/// Requires a prior SetupPanel, because it destroys both cameras and releases the texture
	/// unconditionally. The coroutines and the tween are stopped first, so neither popups nor
	/// PanelSlideComplete can run after teardown.
	/// </summary>
	public void Hide()
	{
		if (_unitAnimationsCoroutine != null)
		{
			StopCoroutine(_unitAnimationsCoroutine);
			_unitAnimationsCoroutine = null;
		}

		if (_resultPopupCoroutine != null)
		{
			StopCoroutine(_resultPopupCoroutine);
			_resultPopupCoroutine = null;
		}

		if (_slideTween != null)
		{
			_slideTween.Kill();
			_slideTween = null;
		}

		Destroy(_backgroundCamera.gameObject);
		Destroy(_unitCamera.gameObject);
		_targetTexture.Release();
		_targetTexture = null;

		// Popups are returned to the object pool instead of destroyed. The lists themselves are
		// left for the next SetupPanel to clear.
		foreach (ComicPanelText item in _resultTextPopups)
		{
			ObjectPool.FreeObject(item.gameObject);
		}

		foreach (UnitView unit in _attackers)
		{
			Destroy(unit.gameObject);
		}

		foreach (UnitView unit in _defenders)
		{
			Destroy(unit.gameObject);
		}

		foreach (GameObject item in _shieldEffects)
		{
			// Entries may already be destroyed by the time Hide runs, so each one is checked
			// before Destroy.
			if (item != null)
			{
				Destroy(item);
			}
		}

		if (_gradientOverlay != null)
		{
			Destroy(_gradientOverlay);
		}
		
		// Move off screen.
		_rt.anchoredPosition = new Vector2(-UIManager.ReferenceResolution.x, _rt.anchoredPosition.y);

		gameObject.SetActive(false);
	}
	
	/// <summary>
	/// After a start delay, shows the director's extra popups, then walks the results shot by shot.
	/// Example: result A with 3 shots and result B with 1 give round 0 (A0, B0), round 1 (A1) and
	/// round 2 (A2), with a wait after every round, including the last.
	/// </summary>
	IEnumerator PlaceResults()
	{
		yield return new WaitForSeconds(resultPopupStartDelay);

		// Set hp/shield.
		foreach (ComicSceneDirector.ExtraPopupText item in ComicSceneDirector.Instance.ExtraPopups)
		{
			// Extra popups are shown only for units that have a view in this panel, and they
			// appear even when _results is null.
			if(_panelViews.ContainsKey(item.unit))
			{
				UnitView view = _panelViews[item.unit];

				Vector3? position = view.GetHeadPosition();

				if(position != null)
				{
					GetPopupText(view).Place(item.text, item.color, position.Value);
				}
			}
		}
		

		if(_results == null)
		{
			yield break;
		}
		
		Vector3? attackerPos = null;

		if(_attackers.Count > 0)
		{
			attackerPos = _attackers[0].GetHeadPosition();
		}

		// Format: [shot1result1, shot1result2, ... N][shot2result1, shot2result2, ... N]
		// Wait yield between shot results.
		var wait = new WaitForSeconds(resultPopupInterval);
		int numShots = 0;
		foreach (AttackResult item in _results )
		{
			if(item.shotResults.Length > numShots)
			{
				numShots = item.shotResults.Length;
			}
		}

		for (int attackResultIndex = 0; attackResultIndex < numShots; attackResultIndex++)
		{
			foreach (AttackResult result in _results )
			{
				if(attackResultIndex < result.shotResults.Length)
				{
					ShotResult shotResult = result.shotResults[attackResultIndex];

					// A misfire is shown over the first attacker's head; if no attacker head
					// position exists, the shot falls through to the target branch and is skipped
					// by the switch's default case.
					if(shotResult.hit == HitResult.Misfire && attackerPos != null)
					{
						bool isMelee = result.card != null && result.card.IsMelee;
						GetPopupText(_attackers[0]).Place(Localize.GetMisfireText(isMelee), Color.red, attackerPos.Value);
					}
					else if(_panelViews.ContainsKey(result.target) )
					{
						UnitView targetUnitView = _panelViews[result.target];
						Vector3? position = targetUnitView.GetHeadPosition();

						if(position != null)
						{
							// Show lethal popup.
							if(shotResult.triggeredEffects.Contains(StatType.InstantKillChance))
							{
								string text = Localize.GetText("Combat/Lethal", Localize.TextTable.Default);
								GetPopupText(targetUnitView).Place(text.ToUpper(), Color.red, position.Value);
								
								targetUnitView.transform.DOPunchPosition(new Vector3(0.04f, 0.04f, 0f), 0.75f, 10);
							}
							// damage / miss.
							else
							{
								switch(shotResult.hit)
								{
									case HitResult.Evaded:
									{
										string text = Localize.GetText("Combat/Evaded", Localize.TextTable.Default);
										GetPopupText(targetUnitView).Place(text, Color.cyan, position.Value);
										break;
									}
									case HitResult.Hit:
									{
										bool crit = shotResult.triggeredEffects.Contains(StatType.CriticalChance);

										if(crit)
										{
											ShowCriticalPopup(targetUnitView);
										}

										// One offset is shared by both damage numbers. Example:
										// offset x 0.3 with a separation of 0.4 puts the shield
										// number at 0.3 and the health number at 0.7.
										Vector2 offset = GetPopupOffset();

										if(shotResult.shieldDamage > 0f)
										{
											ComicPanelText shieldText = GetPopupText(targetUnitView);
											shieldText.Offset = offset;

											string text = Stats.RoundToInt(shotResult.shieldDamage).ToString();
											shieldText.Place(text, crit ? new Color(0.8f, 0.25f, 0.8f) : Color.cyan, position.Value);

											offset.x += resultDamageTypeSeparation;
										}

										if(shotResult.healthDamage > 0f)
										{
											ComicPanelText healthText = GetPopupText(targetUnitView);
											healthText.Offset = offset;

											string text = Stats.RoundToInt(shotResult.healthDamage).ToString();
											healthText.Place(text, crit ? new Color(0.9f, 0.5f, 0.15f) : Color.red, position.Value);
										}

										break;
									}
									// Any other hit kind skips to the next result, so no stun
									// popup is shown for it.
									default:
										continue;
								}
								
								// Non-lethal debilitating effect popups - display after attack results.
								if(shotResult.triggeredEffects.Contains(StatType.Stun))
								{
									string text = Localize.GetText("Stat/Stun", Localize.TextTable.Stats);
									GetPopupText(targetUnitView).Place(text.ToUpper(), Color.cyan, position.Value);
									
									targetUnitView.transform.DOPunchPosition(new Vector3(0.04f, 0.04f, 0f), 0.5f, 10);
								}
							}
						}
					}
				}
			}

			yield return wait;
		}
	}

	/// <summary>
	/// Chooses either side with equal chance and keeps x out of the deadzone. Example: an x range
	/// of (-1, 1) with a 0.2 deadzone gives x in [-1, -0.2] or [0.2, 1].
	/// </summary>
	Vector2 GetPopupOffset()
	{
		Vector2 offset;

		if(Random.value < 0.5)
		{
			offset.x = Random.Range(resultPopupOffsetXRange.x, -resultPopupOffsetXDeadzone);
		}
		else
		{
			offset.x = Random.Range(resultPopupOffsetXDeadzone, resultPopupOffsetXRange.y);
		}

		offset.y = Random.Range(resultPopupOffsetYRange.x, resultPopupOffsetYRange.y);

		return offset;
	}

	/// <summary>
	/// Takes a pooled text, parents it to the view without keeping world position, gives it a
	/// random offset and records it so Hide can return it to the pool.
	/// </summary>
	ComicPanelText GetPopupText(UnitView view)
	{
		ComicPanelText text = ObjectPool.GetObject(resultTextPrefab).GetComponent<ComicPanelText>();

		text.transform.SetParent(view.transform, false);
		text.transform.localScale = new Vector3(view.transform.localScale.x, 1f, 1f);
		text.Panel = this;
		text.Offset = GetPopupOffset();

		_resultTextPopups.Add(text);

		return text;
	}

	void ShowCriticalPopup(UnitView view)
	{
		if(_criticalPopupUnits.Contains(view))
		{
			return;
		}

		_criticalPopupUnits.Add(view);

		ComicPanelText text = ObjectPool.GetObject(resultTextPrefab).GetComponent<ComicPanelText>();

		text.transform.SetParent(view.transform, false);
		text.transform.localScale = new Vector3(view.transform.localScale.x, 1f, 1f);
		text.Panel = this;

		// Get character width from the center for better centered critical position.
		Bounds bounds = view.GetBounds();

		

		// The popup sits half of the sprite's half-width from the bounds centre, mirrored for
		// left-side defenders and right-side attackers. Example: extents.x 0.8 gives 0.4, and a
		// text offset x of 0.1.
		float spriteOffset = bounds.extents.x * 0.5f;

		if( (_leftSide && _defenders.Contains(view)) || (!_leftSide && _attackers.Contains(view)) )
		{
			spriteOffset = -spriteOffset;
		}

		text.Offset = new Vector3(spriteOffset * 0.25f, -Random.Range(resultPopupOffsetYRange.x, resultPopupOffsetYRange.y) * 0.5f, 0f);

		Vector3 position = bounds.center + new Vector3(spriteOffset, 0f, 0f);
		string criticalText = Localize.GetText("Combat/Critical", Localize.TextTable.Default) + "!";
		text.Place(criticalText, Color.red, position, true, 1.5f);

		_resultTextPopups.Add(text);
	}
	
	/// <summary>
	/// Needs a "Equipment_Shield" item whose first mod has a DefenderEffectTagsProperty with at
	/// least one tag; otherwise no effect is created.
	/// </summary>
	void CreateShieldEffect(UnitView unitView)
	{
		Equipment equipment = unitView.Unit.Inventory.GetEquipment("Equipment_Shield");

		if(equipment == null)
		{
			return;
		}

		DefenderEffectTagsProperty effects = equipment.Mods[0].GetProperty<DefenderEffectTagsProperty>();

		if(effects == null || effects.DefenderEffectTags.Length == 0)
		{
			return;
		}
			
		List<string> tags = new List<string>();
		tags.Add("shield");
		tags.Add("random");
		tags.AddRange(effects.DefenderEffectTags);

		// All the tags form a single tag set, so "shield", "random" and the mod's tags are matched
		// together, at the first mod's level.
		List<string[]> tagLists = new List<string[]>();
		tagLists.Add(tags.ToArray());

		GameObject[] effectObjects = ComicSceneDirector.Instance.EffectManager.GetEffects(tagLists, _attack, null, equipment.Mods[0].Level);
		
		if(effectObjects != null)
		{
			foreach (GameObject item in effectObjects)
			{
				item.GetComponent<IComicPanelEffect>().PlaceEffect(_attack, this, unitView);
				// Each placed effect is tracked so Hide can destroy it.
				_shieldEffects.Add(item);
			}
		}
	}
}
}
