/*
 * A plain value type that pairs a line's text and alignment with a Dialogue System entry.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
	public struct ConversationLine
	{
		public string text;
		public TextAnchor alignment;
		public DialogueEntry dialogue;

		public ConversationLine(string _text, TextAnchor _alignment, DialogueEntry _dialogue)
		{
			text = _text;
			alignment = _alignment;
			dialogue = _dialogue;
		}
	}
}
