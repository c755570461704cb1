/*
 * Shows a character's level and XP and animates an XP gain. AddXP starts a coroutine that eases
 * the shown XP from the character's Experience to Experience plus the gain over animationDuration.
 * Each time a level threshold is crossed, it raises the shown level and flashes the level text.
 * The animation reads Character, so SetCharacter must come first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using PixelCrushers.DialogueSystem;

#pragma warning disable 0649

namespace Derelicts
{
	public class CharacterLevelUpPanel: MonoBehaviour
	{
		public Image portrait;
		public TextMeshProUGUI characterName;
		public TextMeshProUGUI nickname;
		public TextMeshProUGUI characterClass;
		public TextMeshProUGUI levelText;
		public TextMeshProUGUI xpText;
		public Image xpBar;
		public float animationDuration;
		
		public Character Character { get; private set; }
		
		public void SetCharacter(Character c)
		{
			Character = c;
			
			portrait.sprite = c.Portrait;
			portrait.color = Color.white;
			UIHelpers.SetCharacterName(characterName, c.Name, c.OriginalLanguageCode);
			nickname.text = c.Nickname;
			characterClass.text = c.Class != null ? c.Class.LocalizedName : "";
			levelText.text = string.Format(Localize.GetText("Character/LevelFormat"), c.Level);
			var levelXP = GameManager.Instance.config.GetLevelXP(c.Level + 1);
			SetXPText(c.Experience, levelXP);
			xpBar.fillAmount = c.GetFractionToNextLevel();
		}

		void SetXPText(int xp, int nextLevelXP)
		{
			xpText.text = $"{Localize.GetText("Character/XP")} {xp}/{nextLevelXP}";
		}

		public void AddXP(int xp)
		{
			// Don't animate if at max level
			if (Character.Level >= GameManager.Config.GetMaxCharacterLevel())
				return;
				
			StartCoroutine(AnimateXP(xp));
		}

		IEnumerator AnimateXP(int xp)
		{
			int target = Character.Experience + xp;
			int level = Character.Level;
			int levelXP = GameManager.Instance.config.GetLevelXP(Character.Level);
			int nextLevelXP = GameManager.Instance.config.GetLevelXP(Character.Level + 1);
			int currentXP = 0;
			int maxLevelXP = GameManager.Instance.config.GetLevelXP(GameManager.Config.GetMaxCharacterLevel());

			System.Action update = () =>
			{
				// Advances at most one level per call; a bigger jump is caught up on later calls.
				if (currentXP >= nextLevelXP)
				{
					level++;
					levelXP = nextLevelXP;
					nextLevelXP = GameManager.Instance.config.GetLevelXP(level + 1);
					
					levelText.text = string.Format(Localize.GetText("Character/LevelFormat"), level);
					
					var seq = DOTween.Sequence();
					var col = levelText.color;
					seq.Append(levelText.DOColor(Color.white, 0.15f));
					seq.Append(levelText.DOColor(col, 0.45f).SetEase(Ease.OutCubic));
					
					Events.Tutorial("09_LevelUp");
				}

				SetXPText(currentXP, nextLevelXP);
				// The fill is progress within the current level: with levelXP 100, next level 300
				// and current 200, the bar is 0.5.
				xpBar.fillAmount = (float)(currentXP - levelXP) / (float)(nextLevelXP - levelXP);
			};

			float t = 0;
			while (t < animationDuration)
			{
				// t / animationDuration stays below 1 inside the loop, so the exact target is
				// applied after it.
				currentXP = (int)DOVirtual.EasedValue(Character.Experience, target, t / animationDuration, Ease.OutQuad);
				update();
				// Stops once the eased value reaches max-level XP, leaving the display as last
				// updated.
				if (currentXP >= maxLevelXP)
					yield break;
				
				t += Time.deltaTime;
				yield return null;
			}

			currentXP = target;
			update();
		}
	}
}
