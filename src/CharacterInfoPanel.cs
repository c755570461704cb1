/*
 * Fills a portrait, name, class, level, XP bar, health and shields from either a crew Character or
 * a CombatUnit. A Character shown through SetCharacter is redrawn whenever an XP, shield or health
 * event names it while the object is active. SetUnit clears Character, so a unit display ignores
 * those events. The subscriptions last from Start to OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

#pragma warning disable 0649

namespace Derelicts
{
	/// <summary>
	/// Shows character name, level and XP.
	/// </summary>
	public class CharacterInfoPanel: MonoBehaviour
	{
		public Image portrait;
		public TextMeshProUGUI characterName;
		public TextMeshProUGUI nickname;
		public TextMeshProUGUI characterClass;
		public TextMeshProUGUI level;
		public Image xpBar;
		public TextMeshProUGUI health;
		public TextMeshProUGUI shields;
		
		public Character Character { get; private set; }
		
		void Start()
		{
			// Subscribed in Start rather than OnEnable, so events also arrive while the object is
			// inactive; the handlers drop them by checking activeSelf.
			Events.OnXPGained += OnXPGained;
			Events.OnCharacterShieldsChanged += OnShieldsChanged;
			Events.OnCharacterHealthChanged += OnHealthChanged;
		}
		
		void OnDestroy()
		{
			Events.OnXPGained -= OnXPGained;
			Events.OnCharacterShieldsChanged -= OnShieldsChanged;
			Events.OnCharacterHealthChanged -= OnHealthChanged;
		}
	
		public void SetCharacter(Character c)
		{
			Character = c;
			
			portrait.sprite = c.Portrait;
			portrait.color = Color.white;
			UIHelpers.SetCharacterName(characterName, c.Name, c.OriginalLanguageCode);
			// The nickname line shows a fixed localized label, not the character's own nickname.
			nickname.text = Localize.GetText("Unit/Biomechanical");
			characterClass.text = c.Class != null ? c.Class.LocalizedName : "";
			level.text = string.Format(Localize.GetText("Character/LevelFormat"), c.Level).ToUpper();
			health.text = $"{Localize.GetText("Character/Health").ToUpper()}: {Stats.RoundToInt(c.Health)}/{Stats.RoundToInt(c.MaxHealth)}";
			shields.text = $"{Localize.GetText("Character/Shields").ToUpper()}: {Stats.RoundToInt(c.Shields)}/{Stats.RoundToInt(c.MaxShields)}";
			xpBar.fillAmount = c.GetFractionToNextLevel();
			
			var tooltip = xpBar.transform.parent.GetComponent<DetailsTooltip>();
			// The tooltip on the XP bar's parent is optional; it shows current XP over the total
			// needed for the next level.
			if (tooltip != null)
				tooltip.SetText($"{c.Experience}/{GameManager.Config.GetLevelXP(c.Level + 1)}");
		}

		public void SetUnit(CombatUnit u)
		{
			// Cleared so the event handlers stop refreshing from a character set earlier.
			Character = null;
			portrait.sprite = u.Portrait;
			
			if (u.Template != null)
				UIHelpers.SetCharacterName(characterName, u.Template.GetLocalizedName());
			else
				UIHelpers.SetCharacterName(characterName, u.DisplayName);

			health.text = $"{Localize.GetText("Character/Health").ToUpper()}: {Stats.RoundToInt(u.Stats[StatType.Health])}/{Stats.RoundToInt(u.Stats[StatType.MaxHealth])}";
			shields.text = $"{Localize.GetText("Character/Shields").ToUpper()}: {Stats.RoundToInt(u.Stats[StatType.Shields])}/{Stats.RoundToInt(u.Stats[StatType.MaxShields])}";
			level.text = string.Format(Localize.GetText("Character/LevelFormat"), u.Level).ToUpper();

			// Only player crew (player team, backed by a Character, no AI script) get their own
			// name, class and XP. Other units keep the template or display name, no class and an
			// empty bar.
			if (u.Team == CombatTeam.Player && u.Character != null && u.AIScript == null)
			{
				UIHelpers.SetCharacterName(characterName, u.Character.Name, u.Character.OriginalLanguageCode);
				characterClass.text = u.Character.Class != null ? u.Character.Class.LocalizedName : "";
				xpBar.fillAmount = u.Character.GetFractionToNextLevel();
			}
			else
			{
				characterClass.text = "";
				xpBar.fillAmount = 0;
			}
			
			nickname.text = CombatUnit.UnitTypeToString(u.Type);
		}

		void OnXPGained(Character c, int xp)
		{
			// Redraws everything rather than applying the change; events for other characters are
			// dropped.
			if ((c != Character) || !gameObject.activeSelf)
				return;

			SetCharacter(Character);
		}

		void OnShieldsChanged(Character c, int oldShields, int newShields)
		{
			if ((c != Character) || !gameObject.activeSelf)
				return;
			
			SetCharacter(Character);
		}

		void OnHealthChanged(Character c, int oldHealth, int newHealth)
		{
			if ((c != Character) || !gameObject.activeSelf)
				return;
			
			SetCharacter(Character);
		}
	}
}
