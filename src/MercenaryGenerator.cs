/*
 * Builds a randomized mercenary of a given level and class by picking a name, portrait, character
 * map and personality at random, then filling its ability ranks and starting equipment, and
 * finally setting health and shields to their maxima. AssignAbilityPoints replays levels one at a
 * time by changing the character's Level, so Class and Level must be set before it runs.
 * CreateEquipment rolls mods at that same Level. GetEquipmentValue totals mod sell prices across
 * an inventory's equipment.
 */
using UnityEngine;

using System;
using System.Linq;
using System.Collections.Generic;
using Color = UnityEngine.Color;
using UnityEngine.EventSystems;
using UnityEngine.Analytics;
using Polenter.Serialization;


namespace Derelicts{
	public class MercenaryGenerator
	{

		public static Character GenerateMercenary(int level, CharacterClass characterClass)
		{
			Character mercenary = new Character();
			
			mercenary.Name = Character.GetRandomName();
			
			mercenary.OriginalLanguageCode = Localize.CurrentLanguageCode;
			
			mercenary.Class = characterClass;
			mercenary.Level = level;
			mercenary.Experience = GameManager.Config.GetLevelXP(mercenary.Level);
			
			List<CharacterPortrait> portraits = CharacterPortrait.GetAllPlayerPortraitEntries();
			CharacterPortrait determinedPortrait = portraits[UnityEngine.Random.Range(0, portraits.Count)];
			mercenary.Portrait = determinedPortrait.GetPortraitSprite();
			// Choosing a portrait from a DLC1 bundle flags DLC index 0 as required on the save
			// manager.
			if(determinedPortrait.BundleName.Contains("DLC1"))
			{
				GameManager.SaveManager.SetDLCRequired(0);
			}
			
			mercenary.CharacterMap = characterClass.CharacterMaps[UnityEngine.Random.Range(0, characterClass.CharacterMaps.Length)];
			
			CharacterPersonality[] personalities = Database.Instance.GetEntries<CharacterPersonality>();
			CharacterPersonality determinedPersonality = personalities[UnityEngine.Random.Range(0, personalities.Length)];
			mercenary.Personality = new DatabaseEntryRef<CharacterPersonality>(determinedPersonality.DatabaseID);
			
			AssignAbilityPoints(mercenary);
			CreateEquipment(mercenary);
			// This runs after abilities and equipment are in place, and health and shields are
			// then filled to the resulting maxima.
			mercenary.UpdateMaxShieldsAndHealth();
			mercenary.Health = mercenary.MaxHealth;
			mercenary.Shields = mercenary.MaxShields;
			
			return mercenary;
		}
		
		/// <summary>
		/// Only mods are priced: the result is the sum of SellPrice over each non-null mod on each
		/// non-null equipment piece, and it is 0 for an empty inventory.
		/// </summary>
		public static int GetEquipmentValue(CharacterInventory inventory)
		{
			int value = 0;
			
			foreach(var e in inventory.Equipment)
			{
				if(e != null)
				{
					foreach(var m in e.Mods)
					{
						if(m != null)
						{
							value += m.SellPrice;
						}
					}
				}
			}
			
			return value;
		}
		
		public static void AssignAbilityPoints(Character c)
		{
			c.Abilities = new Dictionary<string, OwnedAbility>();
			int targetLevel = c.Level;
			var abilities = Database.Instance.GetEntries<CharacterAbility>().Where(a => a.Tree.Equals(c.Class.AbilityTree));
			var globalTrees = Database.Instance.GetEntries<AbilityTree>().OrderBy(t => t.Name).ToArray();
			var classTrees = Database.Instance.GetEntries<CharacterClass>().Select(cl => cl.AbilityTree.Entry).ToList();
			// Specialization trees are all ability trees, sorted by name, except those used as
			// some class's ability tree.
			var specTrees = globalTrees.Except(classTrees).ToArray();			

			
			List<CharacterAbility> trackedSpecAbilities = new List<CharacterAbility>();
			// The budget is the points available at full level scaled by 0.8 to 1.0 and rounded,
			// so 20 points times 0.9 gives 18. The loop stops early once the budget is spent.
			int pts = Stats.RoundToInt(c.GetAvailableAbilityPoints() * UnityEngine.Random.Range(0.8f, 1.0f));
			for(int level = 1; level <= targetLevel && pts > 0; level++)
			{
				// Level is lowered to each step so that point and upgrade checks see that level,
				// and it is restored afterwards.
				c.Level = level;
				
				// This spends whichever is smaller, the points available at this level or the
				// remaining budget. With 5 available and 3 left, it spends 3.
				var pntDifference = Mathf.Min(c.GetAvailableAbilityPoints(), pts);
				pts -= pntDifference;

				// At level 4 a random specialization is chosen, and its abilities join the pool
				// from then on.
				if(level == 4 && c.Specialization == null)
				{
					c.Specialization = new DatabaseEntryRef<AbilityTree>(specTrees[UnityEngine.Random.Range(0, specTrees.Length)].DatabaseID);
					trackedSpecAbilities.AddRange(Database.Instance.GetEntries<CharacterAbility>().Where(a => a.Tree.Equals(c.Specialization)));
				}
				
				for(int point = 0; point < pntDifference; point++)
				{                  
                    var availableAbilities = abilities.Where(a => a.Level <= level && c.CanUpgradeAbility(a)).ToList();
                    availableAbilities.AddRange(trackedSpecAbilities.Where(a => a.Level <= level && c.CanUpgradeAbility(a)));
					var ab = availableAbilities[UnityEngine.Random.Range(0, availableAbilities.Count)];
                    c.SetAbilityRank(ab, c.GetAbilityRank(ab) + 1);

                    OwnedAbility oab = c.Abilities[ab.DatabaseID.ToString()];
                    // The selected card count is reset to the number the new rank allows.
                    oab.numCardsSelected = ab.GetNumberOfCards(oab.rank);
				}
			}
			c.Level = targetLevel;
		}
		
		public static void CreateEquipment(Character c)
		{
			//Generate starting equipment
			
			c.Inventory = new CharacterInventory();
			c.Inventory.AllowedEquipmentTypes = c.Class.EquipmentSlotTypes;
			for(int i = 0; i < c.Inventory.AllowedEquipmentTypes.Length; i++)
			{
				DatabaseEntryRef<EquipmentType> ceType = c.Inventory.AllowedEquipmentTypes[i];
				if(ceType != null && !ceType.Equals(EquipmentType.None))
				{
					InventoryItem coreMod = DialogueHelpers.RollMod(c.Level, ceType._IDSurrogate, LootParameters.ModType.Core, 0, 0, 10);
					Equipment startingEquipment = ScriptableObject.CreateInstance<Equipment>();
					startingEquipment.Initialize(5);
					startingEquipment.Name = string.Format("{0}_Equipment_{1}", c.Name, i);
					startingEquipment.Character = c;
					startingEquipment.SetCoreMod(coreMod);
					
					// The bound is redrawn on each pass, so zero to two extension mods fill slots
					// from 1 upward.
					for(int j = 0; j < UnityEngine.Random.Range(0, 3); j++)
					{
						InventoryItem extensionMod = DialogueHelpers.RollMod(c.Level, ceType._IDSurrogate, LootParameters.ModType.Extension, 0, 0, 10);
						startingEquipment.SetExtensionMod(j + 1, extensionMod);
					}
					
					// Slot i matches AllowedEquipmentTypes[i], and slots whose type is null or
					// None are left unset.
					c.Inventory.Equipment[i] = startingEquipment;
				}
			}
		}

		
	}
}
