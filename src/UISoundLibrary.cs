/*
 * Asset, created from the Derelicts menu, that pairs each named UI sound type with an audio clip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	[CreateAssetMenu(menuName = "Derelicts/UI Sound Library")]
	public class UISoundLibrary : ScriptableObject
	{
		[System.Serializable]
		public class UISound
		{
			public string soundType;
			public AudioClip sound;
		}

		public List<UISound> buttonSounds = new List<UISound>();
	}
}
