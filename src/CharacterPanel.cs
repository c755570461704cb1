/*
 * Crew-screen panel that titles itself "index of count" and passes a Character to its info and
 * equipment child panels. Initialize caches the children only once, and every SetCharacter
 * overload calls it first, so callers need no separate setup step.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

#pragma warning disable 0649

namespace Derelicts
{
	/// <summary>
	/// A panel on the crew screen that shows character stats.
	/// </summary>
	public class CharacterPanel: MonoBehaviour
	{
		TextMeshProUGUI _titleText;
		bool _isInitialized;
		Character _character;
		CharacterInfoPanel _infoPanel;
		EquipmentStatsPanel _equipmentPanel;
		
		public void Initialize()
		{
			if (!_isInitialized)
			{
				_isInitialized = true;
				
				_titleText = transform.Find("Frame/Title").GetComponent<TextMeshProUGUI>();
				_infoPanel = GetComponentInChildren<CharacterInfoPanel>();
				_equipmentPanel = GetComponentInChildren<EquipmentStatsPanel>();
			}
		}
		
		public void SetCharacter(Character c, int index, int numCharacters)
		{
			Initialize();
			
			SetTitle(index + 1, numCharacters);

			_character = c;
			_infoPanel.SetCharacter(c);
			_equipmentPanel.SetCharacter(c);
		}
		
		/// <summary>
		/// Looks the character up by position in the game state's list; the index is zero-based,
		/// but the title shows index + 1.
		/// </summary>
		public void SetCharacter(int index)
		{
			Initialize();
			
			Character c = GameManager.State.Characters[index];
			SetTitle(index + 1);

			_character = c;
			_infoPanel.SetCharacter(c);
			_equipmentPanel.SetCharacter(c);
		}
		
		public void UpdatePanel()
		{
			if (_character != null)
			{
				_character.UpdateMaxShieldsAndHealth();
				// Looks up the index again, so the title stays right if the crew list has changed;
				// CrewUI then refreshes its cards.
				SetCharacter(_character, GameManager.State.Characters.IndexOf(_character), GameManager.State.Characters.Count);
				CrewUI.Instance.UpdateCards();
			}
		}
		
		void SetTitle(int index, int numCharacters = 0)
		{
			// A count of 0, the default, means the current crew size is used.
			if (numCharacters > 0)
				_titleText.text = string.Format(Localize.GetText("CharacterPanel/Title"), index, numCharacters);
			else
				_titleText.text = string.Format(Localize.GetText("CharacterPanel/Title"), index, GameManager.State.Characters.Count);
		}
	}
}
