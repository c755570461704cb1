/*
 * Shows the game time: the value from GameManager.State at Start, then each value sent by OnTick
 * until the object is destroyed.
 */
using UnityEngine;
using TMPro;

#pragma warning disable 0649

namespace Derelicts
{
	public class ClockDisplay: MonoBehaviour
	{
		public TextMeshProUGUI timeText;

        // Use this for initialization
        void Start()
        {
			Events.OnTick += OnTick;
			timeText.text = GameManager.State.Time.ToString();
        }

		void OnDestroy()
		{
			Events.OnTick -= OnTick;
		}
		
		void OnTick(int time)
		{
			timeText.text = time.ToString();
		}
	}
}
