/*
 * Title row for one crew action that passes its stored index to the click callback, and refreshes
 * its TMP text mesh one frame after SetTitle.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;

namespace Derelicts
{
	public class CrewActionTitle : MonoBehaviour
	{
		public TextMeshProUGUI title;
		int _index;
		Action<int> _callback;

		public void SetTitle(int index, string text, Action<int> clickCallback)
		{
			_index = index;
			title.text = text;
			_callback = clickCallback;

			StartCoroutine(UpdateTextSize());
		}

		public void OnClick()
		{
			_callback.SafeInvoke(_index);
		}

		private IEnumerator UpdateTextSize()
		{
			// Because TMP sometimes goes crazy
			yield return null;
			title.ForceMeshUpdate();
		}
	}
}
