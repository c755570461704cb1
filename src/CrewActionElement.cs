/*
 * Expandable detail panel for one crew action, showing its description, a reason and an execute
 * button whose click runs the callback given to Show. Show collapses the rect to zero height, sets
 * the text, measures its preferred height and tweens the rect to fit while transparent, then makes
 * it visible only when the tween ends. Hide fades it out at once, shrinks it to zero and
 * deactivates it when done.
 */
using DG.Tweening;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
	public class CrewActionElement : MonoBehaviour
	{
		public TextMeshProUGUI description;
		public GameObject buttonFrame;
		public Button executeButton;
		public TextMeshProUGUI buttonText;

		/// <summary>
		/// Added to the measured text height; text 100 high gives a panel 162 high.
		/// </summary>
		private const int buttonHeight = 50;
		private const int margins = 12;

		Action _callback;

		public void Show(bool enable, string descriptionText, string reasonText, string buttonPrompt, Action selectCallback)
		{
			_callback = selectCallback;

			// Show
			gameObject.SetActive(true);

			// Set the size to 0
			var rect = (RectTransform)transform;
			rect.sizeDelta = new Vector2(rect.sizeDelta.x, 0);

			// Set text
			description.text = descriptionText + "\n\n" + reasonText;
			buttonText.text = buttonPrompt;

			// Enable / disable button
			executeButton.interactable = enable;

			// Increase size
			var size = description.GetPreferredValues();

			// Hide
			GetComponent<CanvasGroup>().alpha = 0;

			rect.DOSizeDelta(new Vector2(rect.sizeDelta.x, size.y + buttonHeight + margins), 0.1f).OnComplete(() =>
			{
				// Show
				GetComponent<CanvasGroup>().alpha = 1;

			});
		}

		public void Hide()
		{
			// Hide
			GetComponent<CanvasGroup>().alpha = 0;

			// Shrink
			var rect = (RectTransform)transform;
			rect.DOSizeDelta(new Vector2(rect.sizeDelta.x, 0), 0.1f).OnComplete(() =>
			{
				gameObject.SetActive(false);
			});
		}

		public void OnClick()
		{
			// Runs the callback from the most recent Show.
			_callback.SafeInvoke();
		}
	}
}
