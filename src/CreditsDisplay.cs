/*
 * Shows the player's credits as localized text, animates changes, slides the panel up or down and
 * floats a signed popup amount. While enabled and not in NPC mode it listens to
 * Events.OnCreditsChanged and tweens the displayed number toward the new amount. SetNPCMode
 * unsubscribes so values come only through SetCredits. Each enable reloads the format and snaps to
 * GameManager.State.Credits, even in NPC mode.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Derelicts
{
	public class CreditsDisplay : MonoBehaviour
	{
		public string format;
		public TextMeshProUGUI text;
		public TextMeshProUGUI popupText;
		/// <summary>
		/// The value currently on screen and the starting point of every credit tween.
		/// </summary>
		private int _displayedCredits;
		private string _creditsFormat;
		private bool _npcMode;
		/// <summary>
		/// Rise distance for a 1080-high screen; scaled to the real height in MovePanel.
		/// </summary>
		private float _risePanelAmount = 70;
		private float _riseDuration = 0.5f;
		public bool IsVisible { get; private set; }
		private void OnEnable()
		{
			// Register events
			if (!_npcMode)
				Events.OnCreditsChanged += OnCreditsChanged;

			// Get format
			_creditsFormat = Localize.GetText("UI/CreditsFormat", Localize.TextTable.Default);

			// Update
			SetCredits(GameManager.State.Credits);
		}
		private void OnDisable()
		{
			// Unregister events
			Events.OnCreditsChanged -= OnCreditsChanged;
		}
		private void OnCreditsChanged(int amount, int old)
		{
			// Tween
			DOTween.To(() => _displayedCredits, UpdateCredits, amount, 0.5f);
		}
		/// <summary>
		/// Used as the tween setter, so it runs on every step with the intermediate value.
		/// </summary>
		private void UpdateCredits(int amount)
		{
			_displayedCredits = amount;
			text.text = string.Format(_creditsFormat, amount);
		}

		public void SetNPCMode()
		{
			_npcMode = true;

			// Unregister events
			Events.OnCreditsChanged -= OnCreditsChanged;
		}
		public void SetCredits(int amount, bool animated = false)
		{
			// Tween
			if (animated)
				DOTween.To(() => _displayedCredits, UpdateCredits, amount, 0.5f);
			else
				UpdateCredits(amount);
		}
		public void MovePanel(bool onScreen)
		{
			IsVisible = onScreen;
			// For example, 70 / 1080 * 720 gives about 46.7 units of movement on a 720-high
			// screen.
			var amount = ((_risePanelAmount  / 1080)) * Screen.height;
			// The move is relative to the current position, so two calls with the same value move
			// the panel twice.
			if (onScreen)
				transform.DOMoveY(transform.position.y + amount, _riseDuration);
			else
				transform.DOMoveY(transform.position.y - amount, _riseDuration);
		}
		public void ShowPopup(int amount)
		{
			var rect = (RectTransform)popupText.transform;
			// Resetting the position makes each popup rise from the same spot.
			rect.anchoredPosition = Vector2.zero;
			// The two-section format puts a sign on both positive and negative values; zero uses
			// the first section and shows "+0".
			popupText.text = string.Format("{0:+0;-0}<size=24><color=#803a30>CC</color></size>", amount);

			popupText.DOFade(1, 0.3f);
			rect.DOAnchorPosY(rect.anchoredPosition.y + 75, 2);
			// The fade-out starts at 1.5 s and lasts 0.5 s, so it ends together with the 2 s rise.
			popupText.DOFade(0, 0.5f).SetDelay(1.5f);
		}
	}
}
