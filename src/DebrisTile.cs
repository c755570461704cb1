/*
 * Handles a debris obstacle on a map tile. When the player is about to move onto it, movement
 * pauses and a confirm dialog offers to clear it, either by paying energy or by spending a
 * scavenging kit charge. OnBeforeMoveToTile works out the discounted cost, builds the dialog and
 * registers this object as the dialog's link text provider, so GetTMPLinkText can fill in the
 * discount breakdown. The player's choice goes to ConfirmClearDebris, which pays, removes the
 * debris, blanks the tile icon and may queue extra loot. ContinueMoving then unregisters the
 * provider and resumes or stops the player.
 */
using System;
using UnityEngine;
using System.Linq;
using AssetPathAttribute;
using System.Text;
using DG.Tweening;
using TMPro;

namespace Derelicts
{
	public class DebrisTile : TileContents, ITMPLinkTextProvider
	{
		/// <summary>
		/// Typed backing for SaveData; the setter's cast throws InvalidCastException if given any
		/// other TileContentData subtype.
		/// </summary>
		public DebrisTileData saveData;

		public override TileContentData SaveData
		{
			get { return saveData; }
			set { saveData = (DebrisTileData)value; }
		}

		public bool IsCleared
		{
			// A cost of zero or less counts as cleared, so a tile authored with cost 0 never
			// prompts.
			get { return saveData.EnergyCostToClear <= 0; }
		}

		public override void OnBeforeMoveToTile()
		{
			// On a cleared tile movement continues untouched: there is no pause, no dialog and no
			// provider registration.
			if (IsCleared)
			{
				return;
			}

			// Dead crew count as 0, so only living characters set the best scavenging value; an
			// empty crew list would make Max throw.
			var bestScavengingChar = GameManager.State.Characters.Max(c => c.Health > 0 ? c.Stats[StatType.Scavenging] : 0);
			// Example: a best scavenging of 4 and a config factor of 5 give a discount of 20. The
			// crew's summed Efficient Clearing EnergyDiscount is added to that before
			// GetEnergyCost applies it.
			int discount = Stats.RoundToInt(Stats.RoundToInt(bestScavengingChar) * GameManager.Config.debrisClearScavengingEnergyCostDiscount);
			discount += (int)CharacterAbility.GetCrewAbilitySum("Efficient Clearing", "EnergyDiscount");

			var cost = GameManager.State.GetEnergyCost(saveData.EnergyCostToClear, discount);

			// Movement stays paused until ContinueMoving runs, so every dialog answer has to reach
			// ConfirmClearDebris.
			GameManager.Player.PauseMoving();
			CrewUI.Instance.confirmDialog.SetLinkTextProvider(this);

			// With no kit charges the option label is null, and that null is what the dialog
			// receives as its option text.
			int charges = ScavengingKit.GetTotalScavengingKitCharges();
			string option = charges > 0 ? string.Format(Localize.GetText("Map/UseScavengingKitFormat", Localize.TextTable.Default).ToUpper(), charges) : null;

			// Without enough energy the dialog has no Ok button. Any answer other than Cancel is
			// treated as the kit option, with cost 0 since no energy is spent.
			if (!GameManager.State.EnergyAvailable(cost))
			{
				var text = string.Format(Localize.GetText("Map/ClearDebrisNoEnergyFormat", Localize.TextTable.Default), saveData.EnergyCostToClear, cost);
				CrewUI.Instance.ShowConfirmDialog(
					Localize.GetText("Map/ClearDebrisTitle", Localize.TextTable.Default), text,
					Localize.GetText("Menu/Cancel", Localize.TextTable.Default), option,
					result => ConfirmClearDebris(result == ConfirmDialogResult.Cancel ? ConfirmDialogResult.Cancel : ConfirmDialogResult.Option, 0));
			}
			else
			{
				var text = string.Format(Localize.GetText("Map/ClearDebrisFormat", Localize.TextTable.Default), saveData.EnergyCostToClear, cost);
				CrewUI.Instance.ShowConfirmDialog(
					Localize.GetText("Map/ClearDebrisTitle", Localize.TextTable.Default), text,
					Localize.GetText("Menu/Ok", Localize.TextTable.Default), option,
					Localize.GetText("Menu/Cancel", Localize.TextTable.Default), result => ConfirmClearDebris(result, cost));
			}
		}

		public void OnTMPLinkFocus(string linkId)
		{
			return;
		}

		/// <summary>
		/// Builds the hover text for links in the confirm dialog. linkId is ignored, so every link
		/// shows the same lines: the scavenging discount computed as in OnBeforeMoveToTile, the
		/// crew's summed energy efficiency when it is positive, and the highest energy cost
		/// research owned.
		/// </summary>
		public string GetTMPLinkText(string linkId)
		{
			var sb = new StringBuilder();

			var bestScavengingChar = GameManager.State.Characters.Max(c => c.Health > 0 ? c.Stats[StatType.Scavenging] : 0);
			int discountPercent = Stats.RoundToInt(Stats.RoundToInt(bestScavengingChar) * GameManager.Config.debrisClearScavengingEnergyCostDiscount);
			sb.Append(string.Format(Localize.GetText("Map/ScavengingEnergyDiscountFormat", Localize.TextTable.Default), discountPercent));
			sb.Append("\n");

			// Add energy efficiency stat
			int efficiencyPercent = Stats.RoundToInt(GameManager.State.Characters.Sum(c => c.Stats.GetValue(StatType.EnergyEfficiency)));
			if (efficiencyPercent > 0)
			{
				sb.Append("+ " + efficiencyPercent + "% " + Localize.GetText("Stat/EnergyEfficiency", Localize.TextTable.Stats) + "\n");
			}

			// Level 2 is checked first, so only one research line appears even when both levels
			// are owned.
			if (GameManager.State.HasResearch("Research_Energy_Cost_2"))
			{
				sb.Append("+ ");
				sb.Append(Localize.GetText("Research/Research_Energy_Cost_2/Name", Localize.TextTable.Default));
				sb.Append("\n");
			}
			else if (GameManager.State.HasResearch("Research_Energy_Cost_1"))
			{
				sb.Append("+ ");
				sb.Append(Localize.GetText("Research/Research_Energy_Cost_1/Name", Localize.TextTable.Default));
				sb.Append("\n");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Ok spends the discounted energy and Option consumes one kit charge; any other result
		/// stops the player without changes.
		/// </summary>
		void ConfirmClearDebris(ConfirmDialogResult result, int cost)
		{
			if (result == ConfirmDialogResult.Ok|| result == ConfirmDialogResult.Option)
			{
				if (result == ConfirmDialogResult.Ok)
				{
					GameManager.State.UseEnergyRaw(cost, true, false);
				}
				else
				{
					ScavengingKit.UseCharge();
				}

				// The debris content is taken off the tile rather than having its cost set to
				// zero.
				Tile.RemoveContent(this, true);

				// Both icon types are set to None, so the debris marker disappears whether or not
				// the tile has been explored.
				var icon = Tile.GetContents<TileIcon>();
				if (icon != null)
				{
					icon.saveData.MapIconType = MapIconType.None;
					icon.saveData.UnexploredIconType = MapIconType.None;
					icon.UpdateMapIcon();
				}

				// Each point of the crew's Efficient Clearing LootBonus adds one entry to the
				// tile's loot parameters. A 5% roll adds an equipment roll with any modifiers;
				// otherwise the shared AnyJunk object is added again. For example, a sum of 3 adds
				// three entries.
				int spareJunkCount = (int)CharacterAbility.GetCrewAbilitySum("Efficient Clearing", "LootBonus");
				if (spareJunkCount > 0)
				{
					var junkParams = new LootSpawnParameters { LootTableOrItem = "AnyJunk" };
					var lootData = Tile.GetContentData<LootSpawnData>();
					for (int i = 0; i < spareJunkCount; i++)
					{
						if (UnityEngine.Random.value < 0.05f)
						{
							lootData.GenerateParameters.Add(new LootSpawnParameters { RollEquipment = true, ModType = LootParameters.ModType.Any });
						}
						else
						{
							lootData.GenerateParameters.Add(junkParams);
						}
					}
				}

				ContinueMoving(true);
			}
			else
			{
				ContinueMoving(false);
			}
		}

		void ContinueMoving(bool result)
		{
			// The provider is reset before movement is released, so the dialog stops asking this
			// object for link text.
			CrewUI.Instance.confirmDialog.SetLinkTextProvider(null);

			if (result)
			{
				GameManager.Player.ResumeMoving();
			}
			else
			{
				GameManager.Player.StopMoving();
			}
		}
	}
}
