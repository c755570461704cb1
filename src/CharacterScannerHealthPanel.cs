/*
 * Shows one character's name plus shields and health as numbers and fill bars. Initialize binds
 * the character and draws the current values. While enabled, shield and health events for that
 * character tween the shown number to the new value over 0.6 s and flash the bar and name colors.
 * Disable unbinds the character, so events stop matching and OnEnable skips the redraw.
 */
using UnityEngine;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;
using TMPro;
using DG.Tweening;

#pragma warning disable 0649

namespace Derelicts
{
	/// Shows a character's name, shields and health.
	public class CharacterScannerHealthPanel: MonoBehaviour
	{
		public TextMeshProUGUI nameText;
		public TextMeshProUGUI shieldsText;
		public TextMeshProUGUI healthText;
		public Image shieldsBackground;
		public Image healthBackground;
		public Color normalNameTextColor;
		public Color normalShieldTextColor;
		public Color normalHealthTextColor;
		public Color highlightTextColor;
		public Color normalShieldsColor;
		public Color highlightShieldsColor;
		public Color normalHealthColor;
		public Color highlightHealthColor;
		
		Character _character;
		/// <summary>
		/// The number currently on screen; tweens start from it, so an interrupted tween carries on
		/// from what is shown.
		/// </summary>
		int _displayedShields;
		int _displayedHealth;
		Tweener _shieldsTweener;
		Tweener _healthTweener;
		
		public void Initialize(Character character)
		{
			_character = character;
			SetShields(_character.Shields);
			SetHealth(_character.Health);
			shieldsBackground.color = normalShieldsColor;
			healthBackground.color = normalHealthColor;
			shieldsText.color = normalShieldTextColor;
			healthText.color = normalHealthTextColor;
			UIHelpers.SetCharacterName(nameText, character.Name, character.OriginalLanguageCode);
			nameText.color = normalNameTextColor;
		}
		
		public void Disable()
		{
			_character = null;
		}
		
		void OnEnable()
		{
			// Redraws on re-enable because changes made while disabled were not received.
			if (_character != null)
			{
				SetShields(_character.Shields);
				SetHealth(_character.Health);
			}
			Events.OnCharacterShieldsChanged += OnShieldsChange;
			Events.OnCharacterHealthChanged += OnHealthChange;
		}

		void OnDisable()
		{
			Events.OnCharacterShieldsChanged -= OnShieldsChange;
			Events.OnCharacterHealthChanged -= OnHealthChange;
		}

		public void SetShields(int shields)
		{
			_displayedShields = shields;
			shieldsText.text = shields.ToString();
			// The fill is shields over the bound character's maximum, e.g. 30 of 120 gives 0.25.
			shieldsBackground.fillAmount = (float)shields / _character.MaxShields;
		}
		
		public void SetHealth(int health)
		{
			_displayedHealth = health;
			healthText.text = health.ToString();
			healthBackground.fillAmount = (float)health / _character.MaxHealth;
		}
		
		void OnShieldsChange(Character character, int oldShields, int newShields)
		{
			if (character != _character)
				return;
				
			// A new change kills the running tween, so two never write the number at once.
			if (_shieldsTweener != null)
				_shieldsTweener.Kill();
			_shieldsTweener = DOTween.To(() => _displayedShields, SetShields, newShields, 0.6f)
				.OnComplete(() => nameText.color = normalNameTextColor);
				
			shieldsBackground.color = highlightShieldsColor;
			// After being set to the highlight color, the background goes normal, highlight,
			// normal over 0.6 s.
			var seq = DOTween.Sequence();
			seq.Append(shieldsBackground.DOColor(normalShieldsColor, 0.1f));
			seq.Append(shieldsBackground.DOColor(highlightShieldsColor, 0.1f));
			seq.Append(shieldsBackground.DOColor(normalShieldsColor, 0.4f));
			
			// The name flashes to the highlight color and fades toward the shield text color; the
			// number tween's OnComplete then resets it to the normal name color.
			nameText.color = highlightTextColor;
			nameText.DOColor(normalShieldTextColor, 0.5f);
		}
		
		void OnHealthChange(Character character, int oldHealth, int newHealth)
		{
			if (character != _character)
				return;
				
			if (_healthTweener != null)
				_healthTweener.Kill();
			_healthTweener = DOTween.To(() => _displayedHealth, SetHealth, newHealth, 0.6f)
				.OnComplete(() => nameText.color = normalNameTextColor);
				
			healthBackground.color = highlightHealthColor;
			var seq = DOTween.Sequence();
			seq.Append(healthBackground.DOColor(normalHealthColor, 0.1f));
			seq.Append(healthBackground.DOColor(highlightHealthColor, 0.1f));
			seq.Append(healthBackground.DOColor(normalHealthColor, 0.4f));
			
			nameText.color = highlightTextColor;
			nameText.DOColor(normalHealthTextColor, 0.5f);
		}
	}
}
