/*
 * Displays conversation lines as speech bubbles stacked in a scrolling content area, one bubble at
 * a time. ShowConversationLine records a line, enqueues it followed by any lines held through
 * QueueLine, and starts the AddLines coroutine if it is not already running. The coroutine drains
 * the shared queue: for each line it grows the content height, scrolls to the bottom, places the
 * bubble and pauses about a second unless SkipAhead is set. EndConversation stops the coroutine,
 * empties all three collections and destroys the spawned bubbles. Update and the pointer handlers
 * show scroll indicators only when the content, less topPadding, is taller than the viewport.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	public class ConversationScrollArea : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public RectTransform content;
		public GameObject speechBubblePrefab;
		public GameObject scrollIndicators;
		public GameObject scrollIndicatorDots;
		public GameObject scrollIndicatorArrows;
		public Image scrollIndicatorOverlay;
		public Color defaultBubbleColor;
		public Color narratorBubbleColor;
		public float topPadding;
		public Vector2 margin;
		public float spacing;
		public float narratorExtraSpacing;
		public Vector2 bubbleGenerationExtents;
		public float minBubbleHeight;
		public Vector2 bubbleMargin;
		public float tailHeight;
		/// <summary>
		/// Lines waiting for AddLines to build; shared between ShowConversationLine and the
		/// coroutine.
		/// </summary>
		private Queue<ConversationLine> _lineQueue = new Queue<ConversationLine>();
		/// <summary>
		/// Every line passed to ShowConversationLine since the last EndConversation; lines that
		/// came through QueueLine are never added here.
		/// </summary>
		private List<ConversationLine> _lines = new List<ConversationLine>();
		private List<ConversationLine> _queuedLines = new List<ConversationLine>();
		private ScrollRect _scrollRect;
		/// <summary>
		/// Non-null only while AddLines runs, which stops ShowConversationLine from starting a
		/// second copy.
		/// </summary>
		private Coroutine _lineCoroutine;
		/// <summary>
		/// Ends the one-second pause after each bubble while true; nothing in this class resets it.
		/// </summary>
		public bool SkipAhead { get; set; }
		private void Awake()
		{
			_scrollRect = GetComponent<ScrollRect>();
		}
		private void Start()
		{
		}
		public int GetConversationId()
		{
			// Returns -1 when no line has been shown yet.
			if (_lines.Count > 0)
				return _lines[_lines.Count - 1].dialogue.conversationID;
			return -1;
		}
		/// <summary>
		/// The duplicate check compares only against the last shown line, so a repeat of an earlier
		/// dialogue is displayed again.
		/// </summary>
		public void ShowConversationLine(ConversationLine line)
		{
			// Validate
			if (_lines.Count > 0 && _lines[_lines.Count - 1].dialogue.conversationID == line.dialogue.conversationID &&
				_lines[_lines.Count - 1].dialogue.id == line.dialogue.id)
				return;

			// Add
			_lines.Add(line);
			_lineQueue.Enqueue(line);

			// Copy queued lines
			if (_queuedLines.Count > 0)
			{
				// Held lines are enqueued after the new line, so they appear below it.
				foreach (var queue in _queuedLines)
					_lineQueue.Enqueue(queue);

				_queuedLines.Clear();
			}

			// Start the coroutine if not started yet
			if (_lineCoroutine == null)
				_lineCoroutine = StartCoroutine(AddLines());
		}
		/// <summary>
		/// Holds a line until the next ShowConversationLine call, or drops it at EndConversation; a
		/// line whose conversation and dialogue id are already held is ignored.
		/// </summary>
		public void QueueLine(ConversationLine line)
		{
			foreach (var queue in _queuedLines)
			{
				if (queue.dialogue.conversationID == line.dialogue.conversationID && queue.dialogue.id == line.dialogue.id)
					return;
			}
			_queuedLines.Add(line);
		}
		public void EndConversation()
		{
			// Stop coroutine
			if (_lineCoroutine != null)
			{
				StopCoroutine(_lineCoroutine);
				_lineCoroutine = null;
			}

			// Clear the queue
			_lineQueue.Clear();
			_queuedLines.Clear();
			_lines.Clear();

			// Destroy all children
			foreach (Transform child in content)
			{
				// The child named ScrollAreaOverlay is kept and every other child is destroyed.
				if (child.gameObject.name != "ScrollAreaOverlay")
					Destroy(child.gameObject);
			}

			// Reset size
			content.DOKill();
			content.sizeDelta = new Vector2(content.sizeDelta.x, 0);
		}
		private IEnumerator AddLines()
		{
			// The do-while dequeues before checking the count, which relies on
			// ShowConversationLine enqueuing before it starts the coroutine; lines enqueued during
			// a pause are picked up by the loop test.
			do
			{
				// Get the next line
				var line = _lineQueue.Dequeue();

				// Create
				var bubble = Instantiate(speechBubblePrefab).GetComponent<TMPSpeechBubble>();
				bubble.transform.SetParent(content, false);

				// Setup (bubble will be hidden)
				bubble.SetText(line.text, line.alignment, line.alignment == TextAnchor.MiddleCenter ? narratorBubbleColor : defaultBubbleColor, false);

				// Wait a frame for the layout to update
				yield return null;

				// Get bubble size
				var size = bubble.FinalizeLayout();

				// Calculate new content size
				var newContentSize = content.sizeDelta;
				// topPadding is counted once in the height: it is removed, bubble height plus
				// spacing is added, and it is added back. With height 0, topPadding 20, bubble 80
				// and spacing 10 this gives 110; a following 60-high bubble gives 180.
				newContentSize.y = Mathf.Max(newContentSize.y - topPadding, 0);
				newContentSize += new Vector2(0, size.y + spacing);
				newContentSize.y += topPadding;

				// Scroll down
				_scrollRect.DOVerticalNormalizedPos(0, 0.1f);

				// Resize container
				var sizeSizeIncrease = newContentSize;
				// Narrator (MiddleCenter) lines tween to a height that includes
				// narratorExtraSpacing, so the next bubble starts below that gap, while this
				// bubble's position uses newContentSize without it.
				if (line.alignment == TextAnchor.MiddleCenter)
					sizeSizeIncrease.y += narratorExtraSpacing;
				var tween = content.DOSizeDelta(sizeSizeIncrease, 0.3f).SetEase(Ease.OutSine);
				// Waiting for the tween lets content.sizeDelta hold its final width when the
				// horizontal offset is computed.
				yield return tween.WaitForCompletion();

				// Calculate horizontal position
				float width = _scrollRect.viewport.sizeDelta.x;
				float x = 0;
				// Side lines shift by half the difference between viewport and content widths, and
				// centred lines stay at 0; a viewport of 800 and content of 700 give -50 for left
				// and +50 for right.
				if (line.alignment == TextAnchor.MiddleLeft)
					x -= (width - content.sizeDelta.x) / 2;
				else if (line.alignment == TextAnchor.MiddleRight)
					x += (width - content.sizeDelta.x) / 2;

				// Show
				bubble.Show(new Vector2(x, -newContentSize.y + size.y + margin.y));

				// Wait
				float wait = 1;
				while (wait > 0 && !SkipAhead)
				{
					wait -= Time.deltaTime;
					yield return null;
				}

			} while (_lineQueue.Count > 0);

			// Clearing the handle lets the next ShowConversationLine start a fresh coroutine.
			_lineCoroutine = null;
		}

		private void Update()
		{
			// Both tests are strict, so the indicators keep their current state when the heights
			// are exactly equal.
			if (content.sizeDelta.y - topPadding > _scrollRect.viewport.sizeDelta.y && !scrollIndicators.activeSelf)
			{
				scrollIndicators.SetActive(true);
			}
			else if (content.sizeDelta.y - topPadding < _scrollRect.viewport.sizeDelta.y && scrollIndicators.activeSelf)
			{
				scrollIndicators.SetActive(false);
			}
		}

		public void OnPointerClick(PointerEventData data)
		{
			// A click anywhere in the area is passed to the dialogue UI's cancel handler.
			DerelictsDialogueUI.Instance.OnCancelButton();
		}
		public void OnPointerEnter(PointerEventData data)
		{
			if (content.sizeDelta.y - topPadding > _scrollRect.viewport.sizeDelta.y)
			{
				scrollIndicatorOverlay.DOFade(0.2f, 0.2f);
				scrollIndicatorDots.SetActive(false);
				scrollIndicatorArrows.SetActive(true);
			}
		}
		public void OnPointerExit(PointerEventData data)
		{
			// Exit always restores the dots and clears the overlay, even when Enter changed
			// nothing.
			scrollIndicatorOverlay.DOFade(0, 0.2f);
			scrollIndicatorDots.SetActive(true);
			scrollIndicatorArrows.SetActive(false);
		}
	}
}
