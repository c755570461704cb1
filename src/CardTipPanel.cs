/*
 * Builds a tooltip panel of tag tips beside a card. MoveToRectTransform must run first: it places
 * the panel to the card's right, or to its left when the panel would pass the scaled screen width,
 * and records the card's bottom edge. Show then fills the text from the localized table and moves
 * the panel vertically using that recorded edge.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;
using TMPro;

#pragma warning disable 0649

namespace Derelicts
{
	public class CardTipPanel: MonoBehaviour
	{
		public LocalizedTextTable tipTexts;
		public TextMeshProUGUI text;
		public float horizontalMargin;

		public bool IsVisible { get; private set; }
		
		const int BigTextLength = 600;

		/// <summary>
		/// The card's bottom edge in the parent's space. MoveToRectTransform sets it, and Show
		/// raises the panel if its lower edge would fall below this line.
		/// </summary>
		float _cardPanelBottom;

		public void MoveToRectTransform(RectTransform cardRT, float spacing)
		{
			var parentRT = (RectTransform)transform.parent;
			var cornersArray = new Vector3[4];
			cardRT.GetWorldCorners(cornersArray);
			var pos = UIHelpers.TransformPointToRectTransform(cornersArray[2], parentRT); // right top
			_cardPanelBottom = UIHelpers.TransformPointToRectTransform(cornersArray[0], parentRT).y; // left bottom
			
			var rt = (RectTransform)transform;
			var newPos = new Vector2(pos.x + spacing, pos.y);
			// Flip to the card's left when the panel's right edge plus the margin would reach the
			// scaled width, e.g. x 1700 + width 300 + margin 20 ≥ 1920.
			if (newPos.x + rt.sizeDelta.x + horizontalMargin >= UIHelpers.ScaledResolution().x)
			{
				pos = UIHelpers.TransformPointToRectTransform(cornersArray[1], parentRT); // left top
				newPos.x = pos.x - spacing - rt.sizeDelta.x;
			}
			rt.anchoredPosition = newPos;
		}

		public void Show(IEnumerable<string> tags, string extraText = "")
		{
			IsVisible = true;
			
			var textBuilder = new StringBuilder();
			textBuilder.Append(extraText);
			foreach (var tag in tags)
			{
				var title = tipTexts[tag + "_title"];
				if (!string.IsNullOrEmpty(title))
					textBuilder.Append($"<color=#a94976>{title}: </color>");
				
				textBuilder.Append(tipTexts[tag + "_desc"].Replace("\r", ""));
				textBuilder.Append("\n\n");
			}
			
			text.text = textBuilder.ToString().TrimEnd('\n');
			// Tips longer than 600 characters get a TMP size tag that shrinks the whole text by
			// two points.
			if (text.text.Length > BigTextLength)
			{
				var size = $"<size=-2>{text.text}";
				text.text = size;
			}

			float padding = 0;
			var layoutGroup = GetComponent<VerticalLayoutGroup>();
			if (layoutGroup != null)
				padding = layoutGroup.padding.vertical;
				
			// adjust panel position
			var rt = (RectTransform)transform;
			var height = text.GetPreferredValues().y + padding;
			// The panel hangs down from its anchored y, so height is subtracted to find its lower
			// edge; the second check keeps the top within the scaled screen height.
			if (rt.anchoredPosition.y - height < _cardPanelBottom)
				rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, height + _cardPanelBottom);
			
			if (rt.anchoredPosition.y > UIHelpers.ScaledResolution().y)
				rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, UIHelpers.ScaledResolution().y);
				
			transform.SetAsLastSibling();
			GetComponent<PanelFader>().Show(true);
		}

		public void Hide()
		{
			IsVisible = false;
			GetComponent<CanvasGroup>().alpha = 0;
			gameObject.SetActive(false);
		}
	}
}
