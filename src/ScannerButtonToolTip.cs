/*
 * Shows the scanner radius and energy cost tooltip while the pointer is over the button, reading
 * fresh values on each enter.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace Derelicts {
	public class ScannerButtonToolTip :MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
		public GameObject scannerInfoToolTip;
		public TextMeshProUGUI radiusText;
		public TextMeshProUGUI costText;

		// Use this for initialization
		void Start () {
			scannerInfoToolTip.SetActive (false);
		}

		public void OnPointerEnter (PointerEventData eventData) {
			// Magnetic interference without hazard protection suppresses the tooltip. Exiting
			// still clears and hides it.
			if(PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) 
				&& GameManager.State.HazardProtectionDuration <= 0) {
				return;
			}
			scannerInfoToolTip.SetActive (true);
			radiusText.text = GameManager.State.GetScanRadius().ToString();
			costText.text = GameManager.State.GetScanEnergyCost().ToString();
		}

		public void OnPointerExit (PointerEventData eventData) {
			radiusText.text = "";
			costText.text = "";
			scannerInfoToolTip.SetActive (false);
		}
	}
}
