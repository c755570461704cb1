/*
 * Popup showing a combat unit's info, equipment, active effects and hand. SetUnit only stores the
 * unit and raises a flag, and the next Update rebuilds the contents, so the rebuild runs at most
 * once per frame however many calls arrive. Show fades the canvas group in or out over 0.1 s.
 * Releasing the left mouse button outside the popup closes it through CombatUIManager.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;

#pragma warning disable 0649

namespace Derelicts
{
	public class CharacterCombatPopup : MonoBehaviour,
		IPointerEnterHandler, IPointerExitHandler
	{
		public TextMeshProUGUI activeEffectsText;
	
		public bool IsVisible { get; private set; }
		public CombatUnit Unit { get; private set; }
	
		CanvasGroup _canvasGroup;
		CharacterInfoPanel _infoPanel;
		EquipmentStatsPanel _equipmentPanel;
		TextMeshProUGUI _activeEffectsText;
		HandPanel _handPanel;
		bool _hasFocus;
		bool _unitWasChanged;

		void Awake()
		{
			_canvasGroup = GetComponent<CanvasGroup>();
			_infoPanel = GetComponentInChildren<CharacterInfoPanel>();
			_equipmentPanel = GetComponentInChildren<EquipmentStatsPanel>();
			_handPanel = transform.Find("Contents/HandPanelLayout/HandPanel").GetComponent<HandPanel>();
			_handPanel.Initialize(false);
			_handPanel.IsActive = false;
			
			_canvasGroup.alpha = 0;
		}
	
		public void SetUnit(CombatUnit unit)
		{
			Unit = unit;
			_unitWasChanged = true;
		}
		
		void UpdateUnit()
		{
			_infoPanel.SetUnit(Unit);
			_equipmentPanel.SetUnit(Unit);
			var text = new StringBuilder();
			
			// Show tick effects first
			foreach (var effect in Unit.Effects)
			{
				string s = UIHelpers.GetEffectDetailsText(effect);
				if (!string.IsNullOrEmpty(s))
					text.Append(s);
			}

			// Show modifiers after tick effects
			for (int i = 0; i < Unit.Stats.modifiers.Count; i++)
			{
				var mod = Unit.Stats.modifiers[i];
				string s = UIHelpers.GetEffectDetailsText(mod);
				if (!string.IsNullOrEmpty(s))
					text.Append(s);
			}
			
			activeEffectsText.text = text.ToString();
						
			// The hand panel is activated and refilled on each unit change, with enemy cards
			// hidden unless CombatUIManager reveals them.
			_handPanel.gameObject.SetActive(true);
			_handPanel.ShowHiddenCards = CombatUIManager.Instance.AreEnemyCardsVisible;
			_handPanel.ShowHand(Unit.Hand);
			_handPanel.IsActive = true;
			_handPanel.LayoutCards(false);
		}
	
		public void Show(bool show)
		{
			if (show)
			{
				_canvasGroup.DOKill();
				gameObject.SetActive(true);
				_handPanel.ShowHiddenCards = CombatUIManager.Instance.AreEnemyCardsVisible;
				_canvasGroup.DOFade(1, 0.1f);
				IsVisible = true;
			}
			else
			{
				// Hiding clears Unit at once; the object deactivates only after the fade finishes.
				Unit = null;
				IsVisible = false;
				_canvasGroup.DOFade(0, 0.1f).OnComplete(() => 
					gameObject.SetActive(false));
			}
		}

		void Update()
		{
			if (IsVisible)
			{
				// A release in the same frame as a unit change is ignored, so a click that also
				// changed the unit does not close the popup.
				if (Input.GetMouseButtonUp(0) && !_hasFocus && !_unitWasChanged)
				{
					CombatUIManager.Instance.HideCharacterInfo();
				}
			}

			if (_unitWasChanged)
				UpdateUnit();
				
			// Cleared every frame, so the flag blocks closing only during the first Update after
			// SetUnit.
			_unitWasChanged = false;
		}
		
		public void OnPointerEnter(PointerEventData data)
		{
			_hasFocus = true;
		}

		public void OnPointerExit(PointerEventData data)
		{
			_hasFocus = false;
		}		
	}
}
