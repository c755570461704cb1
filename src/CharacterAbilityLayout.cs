/*
 * Maps a character's ability slots onto buttons: one level-1 button plus primary and secondary
 * columns of nine, indexed by level. ResetButtons, run in Awake, clears and disables every button
 * and sets this object as owner, so focus events come back here and are forwarded to CrewUI for
 * the details popup. SetAbility enables a button only while IsEditingAllowed is set.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;

#pragma warning disable 0649

namespace Derelicts
{
	// Displays character abilities and selects the chosen ones.
	public class CharacterAbilityLayout: MonoBehaviour, IAbilityButtonOwner
	{	
		public AbilityButton level1Button;
		public Transform primaryColumn;
		public Transform secondaryColumn;

		public bool IsEditingAllowed { get; set; }
		public Character Character { get; set; }
		
		const int NumRows = 9;

		AbilityButton[] _primaryButtons;
		AbilityButton[] _secondaryButtons;
		
		void Awake()
		{
			ResetButtons();
		}
		
		public void ResetButtons()
		{
			// Each column needs at least nine AbilityButton children; the loop reads only the
			// first nine.
			var primaryButtons = primaryColumn.GetComponentsInChildren<AbilityButton>();
			_primaryButtons = new AbilityButton[NumRows];
			for (int i = 0; i < NumRows; i++)
			{
				// Reverse order!
				_primaryButtons[NumRows - i - 1] = primaryButtons[i];
				
				primaryButtons[i].Initialize();
				primaryButtons[i].SetInteractable(false);
				primaryButtons[i].SetAbility(null, 0, false);
				primaryButtons[i].Owner = this;
			}
						
			var secondaryButtons = secondaryColumn.GetComponentsInChildren<AbilityButton>();
			_secondaryButtons = new AbilityButton[NumRows];
			for (int i = 0; i < NumRows; i++)
			{
				// Reverse order!
				_secondaryButtons[NumRows - i - 1] = secondaryButtons[i];
				
				secondaryButtons[i].Initialize();
				secondaryButtons[i].SetInteractable(false);
				secondaryButtons[i].SetAbility(null, 0, false);
				secondaryButtons[i].Owner = this;
			}
			
			level1Button.Initialize();
			level1Button.SetInteractable(false);
			level1Button.SetAbility(null, 0, false);
			level1Button.Owner = this;
		}

		public void SetAbility(int level, bool primary, CharacterAbility ability, int rank, bool enable)
		{
			AbilityButton btn;
			if (level == 1)
				btn = level1Button;
			else
				btn = primary ? _primaryButtons[level - 2] : _secondaryButtons[level - 2];
				
			btn.SetAbility(ability, rank);
			btn.SetInteractable(IsEditingAllowed ? enable : false);
		}

		public void OnAbilityButtonFocus(AbilityButton button, CharacterAbility ability)
		{
			CrewUI.Instance.ShowAbilityDetails(Character, ability, button.transform as RectTransform);
		}

		public void OnAbilityButtonUnfocus(AbilityButton button, CharacterAbility ability)
		{
			CrewUI.Instance.HideDetails();
		}
	}
}
