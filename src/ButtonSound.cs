/*
 * Plays a UI click sound through AudioManager whenever the sibling Button is clicked. A set
 * customSound takes priority over the clip looked up by the hash of soundType.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
	[RequireComponent(typeof(Button))]
	public class ButtonSound : MonoBehaviour
	{
		public string soundType;
		public AudioClip customSound;
		private int _typeHash;

		private void Start()
		{
			// The hash is computed once, so changing soundType afterwards does not change the
			// lookup.
			_typeHash = soundType.GetHashCode();
		}

		private void OnEnable()
		{
			GetComponent<Button>().onClick.AddListener(PlaySound);
		}

		private void OnDisable()
		{
			GetComponent<Button>().onClick.RemoveListener(PlaySound);
		}

		private void PlaySound()
		{
			var clip = (customSound != null) ? customSound : AudioManager.GetUISound(_typeHash);
			if(clip == null)
			{
				return;
			}

			AudioManager.Instance.Play(clip, AudioMixerType.UI);
		}
	}
}
