/*
 * Stores one run's progress and serializes it with protobuf-net, using the ProtoMember numbers on
 * its properties. The crew and mercenary lists carry ExcludeFromSerialization and no ProtoMember,
 * so protobuf-net leaves them out. Most methods compute costs and limits from the crew's summed
 * stats, the set of active research ids, and the room conditions at the player's tile. Energy and
 * credit changes all go through ChangeEnergy and ChangeCredits, which clamp the value and raise
 * Events notifications. Several methods read GameManager.State and GameManager.Config instead of
 * this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ProtoBuf;
using Polenter.Serialization;
using System.Text;

namespace Derelicts {
    [ProtoContract()]
    public class GameState {
        [ProtoMember(50)]
        public bool ArenaMode { get; set; }

        [ProtoMember(51)]
        public ArenaScore ArenaScore { get; set; }

        [ProtoMember(52)]
        public string MapName { get; set; }

        [ProtoMember(53)]
        public int LastVisitedStarmapIndex { get; set; }

        [ProtoMember(54)]
        public Vector2i MapPosition { get; set; }

        [ProtoMember(55)]
        public int Time { get; set; }

        [ProtoMember(56)]
        public ItemInventory ShopInventory { get; set; }

        [ProtoMember(57)]
        public int NextShopRestockTime { get; set; }

        [ExcludeFromSerialization]
        public List<Character> Characters { get; set; }

        [ExcludeFromSerialization]
        public List<Mercenary> MercenaryInventory { get; set; }

        /// <summary>
        /// Computed from research on every read, so the range is 1000 to 2000, e.g. reserves 1 and
        /// 3 give 1700. The setter is empty, so a loaded value is discarded.
        /// </summary>
        [ProtoMember(58)]
        public int MaxEnergy {
            get {
                int max = 1000;
                if (HasResearch("Research_Energy_Reserve_1")) {
                    max += 200;
                }

                if (HasResearch("Research_Energy_Reserve_2")) {
                    max += 300;
                }

                if (HasResearch("Research_Energy_Reserve_3")) {
                    max += 500;
                }

                return max;
            }
            set { }
        }

        [ProtoMember(59)]
        public int Energy { get; set; }
        [ProtoMember(60)]
        public int Credits { get; set; }
        [ProtoMember(61)]
        public MovementStance Stance { get; set; }

        /// <summary>
        /// OverwriteList makes protobuf-net replace the list created in the constructor rather than
        /// append to it when loading. The other OverwriteList members do the same.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<SavedShipInfo> Starmap { get; set; }

        [ProtoMember(62)]
        public int MaxTierUnlocked { get; set; }

        [ProtoMember(63)]
        public int Tier1DataFound { get; set; }

        [ProtoMember(64)]
        public int Tier2DataFound { get; set; }

        [ProtoMember(65)]
        public int Tier3DataFound { get; set; }

        [ProtoMember(66)]
        public ItemInventory Inventory { get; set; }

        [ProtoMember(67)]
        public InventoryFilter InventoryFilter { get; set; }

        [ProtoMember(68, OverwriteList = true)]
        public List<string> GeneratedUniqueItemIds { get; set; }

        [ProtoMember(69, OverwriteList = true)]
        public List<string> GeneratedUniqueNPCs { get; set; }

        [ProtoMember(70)]
        public bool StarmapEnergyRefill { get; set; }

        [ProtoMember(71, OverwriteList = true)]
        public HashSet<string> ActiveResearchUpgrades { get; set; }

        [ProtoMember(72)]
        public int HazardProtectionDuration { get; set; }

        [ProtoMember(73)]
        public int RestBonusDuration { get; set; }

        [ProtoMember(74)]
        public int NumRetreats { get; set; }

        [ProtoMember(75)]
        public int NumOutOfEnergy { get; set; }

        /// <summary>
        /// Creates every collection so callers and loading never find null. LastVisitedStarmapIndex
        /// starts at -1, below any valid list index.
        /// </summary>
        public GameState() {
            Inventory = new ItemInventory();
            Inventory.CanStretch = true;
            InventoryFilter = new InventoryFilter();
            Characters = new List<Character>();
            MercenaryInventory = new List<Mercenary>();
            Starmap = new List<SavedShipInfo>();
            GeneratedUniqueItemIds = new List<string>();
            GeneratedUniqueNPCs = new List<string>();
            ActiveResearchUpgrades = new HashSet<string>();
            StarmapEnergyRefill = true;
            MaxTierUnlocked = 1;
            LastVisitedStarmapIndex = -1;
            Stance = MovementStance.Normal;
        }

        /// <summary>
        /// Tiers outside 1..3 are ignored. Two or more tier 1 data unlocks tier 2, and two or more
        /// tier 2 data unlocks tier 3; tier 3 data never changes the unlock. Mathf.Max keeps
        /// MaxTierUnlocked from going down.
        /// </summary>
        public void AddLocationData(int tier, int numData) {
            if (tier < 1 || tier > 3) {
                return;
            }

            if (tier == 1) {
                Tier1DataFound += numData;
            } else if (tier == 2) {
                Tier2DataFound += numData;
            } else if (tier == 3) {
                Tier3DataFound += numData;
            }

            int maxTier = 1;
            if (Tier1DataFound >= 2) {
                maxTier = 2;
            }
            if (Tier2DataFound >= 2) {
                maxTier = 3;
            }
            MaxTierUnlocked = Mathf.Max(MaxTierUnlocked, maxTier);

            if (GameManager.AchievementTracker != null) {
                GameManager.AchievementTracker.CheckAllSideQuests();
            }
        }
        
        /// <summary>
        /// Picks the living character with the highest Speech; the sort is stable, so ties go to
        /// the earlier character in the list. Returns null when nobody has health above zero.
        /// </summary>
        public Character GetLeader() {
            return Characters.OrderByDescending(c => c.Stats[StatType.Speech]).Where(c => c.Health > 0).FirstOrDefault();
        }

        /// <summary>
        /// Passes the new total time, not the tick count, to Events.Tick.
        /// </summary>
        public void AdvanceTime(int ticks = 1) {
            Time += ticks;
            Events.Tick(Time);
        }

        /// <summary>
        /// amount is the requested new value, not a delta. It is clamped to 0..MaxEnergy before the
        /// change event fires.
        /// </summary>
        void ChangeEnergy(int amount, bool invokeCallbacks) {
            int startingEnergy = Energy;
            Energy = Mathf.Clamp(amount, 0, MaxEnergy);
            if (invokeCallbacks) {
                Events.EnergyChanged(Energy, startingEnergy);
            }
            // This test uses the unclamped request, so OutOfEnergy(true) fires whenever a spend
            // would take energy below zero even though Energy is stored as 0. OutOfEnergy(false)
            // fires when energy rises from zero to a positive value.
            if (startingEnergy >= 0 && amount < 0) {
                Events.OutOfEnergy(true);
            } else if (startingEnergy <= 0 && Energy > 0) {
                Events.OutOfEnergy(false);
            }
        }

        /// <summary>
        /// Adds the inventory's energy reserve to stored energy, so a cost can count as affordable
        /// while Energy alone is short.
        /// </summary>
        public bool EnergyAvailable(int amount) {
            return (Energy + Inventory.GetEnergyReserve()) >= amount;
        }

        public bool OutOfEnergy() {
            if (GameManager.Player != null && GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered)) {
                return false;
            }
            return (Energy == 0 && Inventory.GetEnergyReserve() == 0);
        }

        /// <summary>
        /// fillAmount starts as the missing energy and cost as its price, e.g. max 1000, energy
        /// 600, 0.5 credits per point gives 400 for 200. With only 150 credits the affordable
        /// amount is 300, so fillAmount becomes 300 and the cost becomes all 150 credits.
        /// </summary>
        public int GetEnergyRefillCost(out int fillAmount) {
            fillAmount = MaxEnergy - Energy;
            int cost = Stats.RoundToInt(fillAmount * GameManager.Config.energyRefillCostPerPoint);

            int maxEnergy = Stats.RoundToInt(GameManager.State.Credits / GameManager.Config.energyRefillCostPerPoint);
            if (maxEnergy < fillAmount) {
                fillAmount = maxEnergy;
                cost = GameManager.State.Credits;
            }

            // Any non-zero fill costs at least 1 credit and never more than the credits held.
            if (fillAmount > 0) {
                cost = Mathf.Clamp(cost, 1, GameManager.State.Credits);
            }
            return cost;
        }

        /// <summary>
        /// Efficiency is a percentage cut: the crew's EnergyEfficiency sum, plus 20 or 10 from the
        /// higher cost research only, minus 50 for high gravity and 100 for hull breach unless
        /// hazard protection is active. It is capped at 100, so the cost is never negative, but it
        /// has no floor. For example, 30 minus 50 gives -20, and 10 energy then costs 12.
        /// </summary>
        public int GetEnergyCost(int energy, float bonusEfficiency = 0) {
            float charEfficiency = Characters.Sum(c => c.Stats.GetValue(StatType.EnergyEfficiency));
            if (HasResearch("Research_Energy_Cost_2")) {
                charEfficiency += 20;
            } else if (HasResearch("Research_Energy_Cost_1")) {
                charEfficiency += 10;
            }
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HighGravity) && GameManager.State.HazardProtectionDuration <= 0) {
                charEfficiency -= 50;
            }
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HullBreach) && GameManager.State.HazardProtectionDuration <= 0) {
                charEfficiency -= 100;
            }
            charEfficiency += bonusEfficiency;
            charEfficiency = Mathf.Min(charEfficiency, 100);
            return Stats.RoundToInt(energy * ((100f - charEfficiency) / 100f));
        }

        /// <summary>
        /// A negative amount is a gain, scaled by the crew's EnergyGain percentages and
        /// bonusMultiplier. A positive amount is a cost, which is free on a powered tile and
        /// otherwise reduced by GetEnergyCost. Returns the unclamped result, which can be negative
        /// while the stored Energy is clamped.
        /// </summary>
        public int UseEnergy(int amount, float bonusMultiplier = 0, bool invokeCallbacks = true) {
            if (GameManager.Settings.GetBool("Debug/Infinite Energy")) {
                return Energy;
            }
            if (amount < 0) {
                float efficiencyMultiplier = 1 + Characters.Sum(c => c.Stats.GetValue(StatType.EnergyGain) / 100f);
                efficiencyMultiplier += bonusMultiplier;
                amount = Stats.RoundToInt(amount * efficiencyMultiplier);
            } else {
                if (GameManager.Player != null && GameManager.Player.CurrentTile != null && GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered)) {
                    return Energy;
                }
                amount = GetEnergyCost(amount);
                // Cells are used before subtracting, so ChangeEnergy works from the refilled
                // Energy.
                if (amount > Energy) {
                    // Use energy cells to pay for whatever is above 0
                    UseEnergyCells(amount);
                }
            }

            int newEnergy = Energy - amount;
            ChangeEnergy(newEnergy, invokeCallbacks);
            return newEnergy;
        }

        /// <summary>
        /// The same gain scaling as UseEnergy, plus 0.5 from the restoration research, e.g. a crew
        /// EnergyGain total of 20 with that research gives 1.7, so 100 becomes 170.
        /// </summary>
        public int AddEnergy(int amount, float bonusMultiplier = 0, bool invokeCallbacks = true) {
            float efficiencyMultiplier = 1 + Characters.Sum(c => c.Stats.GetValue(StatType.EnergyGain) / 100f);
            if (HasResearch("Research_Energy_Restoration_1")) {
                efficiencyMultiplier += 0.5f;
            }
            efficiencyMultiplier += bonusMultiplier;
            amount = Stats.RoundToInt(amount * efficiencyMultiplier);

            int newEnergy = Energy + amount;
            ChangeEnergy(newEnergy, invokeCallbacks);
            return newEnergy;
        }

        /// <summary>
        /// Charges the amount as given, without efficiency or research. ignorePoweredTiles lets a
        /// cost be charged even on a powered tile.
        /// </summary>
        public int UseEnergyRaw(int amount, bool invokeCallbacks = true, bool ignorePoweredTiles = false) {
            if (GameManager.Settings.GetBool("Debug/Infinite Energy")) {
                return Energy;
            }
            if (amount < 0) {
                float efficiencyMultiplier = 1 + Characters.Sum(c => c.Stats.GetValue(StatType.EnergyGain) / 100f);
                amount = Stats.RoundToInt(amount * efficiencyMultiplier);
            } else {
                if (GameManager.Player != null && GameManager.Player.CurrentTile != null && GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered) && !ignorePoweredTiles) {
                    return Energy;
                }
                if (amount > Energy) {
                    // Use energy cells to pay for whatever is above 0
                    UseEnergyCells(amount);
                }
            }
            
            int newEnergy = Energy - amount;
            ChangeEnergy(newEnergy, invokeCallbacks);
            return newEnergy;
        }

        /// <summary>
        /// Small cells are taken before medium ones. The loop checks Energy again after each item's
        /// Use and stops when Energy reaches neededEnergy or the counted cells reach zero.
        /// </summary>
        public void UseEnergyCells(int neededEnergy) {
            int energyCells = Inventory.GetItemCount("Small Energy Cell") + Inventory.GetItemCount("Medium Energy Cell");
            StringBuilder itemString = new StringBuilder();
            while (Energy < neededEnergy && energyCells > 0) {
                int index = Inventory.FindIndex("Small Energy Cell", false);
                if (index == -1) {
                    index = Inventory.FindIndex("Medium Energy Cell", false);
                }
                if (index != -1) {
                    InventoryItem it = Inventory.GetItem(index);
                    it.Use();
                    // Collects one localized line per cell used. A red line is added when the
                    // counted cells run out, and everything is shown in a single alert after the
                    // loop.
                    itemString.Append(string.Format(Localize.GetText("UI/UsedItemFormat", Localize.TextTable.Default), it.LocalizedName));
                    itemString.Append("\n");
                    Inventory.SetItem(index, null, true);

                    energyCells--;

                    if (energyCells == 0) {
                        itemString.Append("\n");
                        itemString.Append(string.Format("<color=#b04040>{0}</color>", Localize.GetText("UI/NoEnergyCellsRemaining", Localize.TextTable.Default)));
                    }
                }
            }
            if (itemString.Length > 0 && DerelictsDialogueUI.Instance != null) {
                DerelictsDialogueUI.Instance.ShowAlert(itemString.ToString(), 1);
            }
        }

        /// <summary>
        /// Goes through ChangeEnergy, so values outside 0..MaxEnergy are clamped and the
        /// out-of-energy events still apply.
        /// </summary>
        public void SetEnergy(int amount, bool invokeCallbacks = true) {
            ChangeEnergy(amount, invokeCallbacks);
        }

        public void SetStance(MovementStance stance) {
            this.Stance = stance;
        }

        /// <summary>
        /// An empty crew reports level 1; null entries count as level 0.
        /// </summary>
        public int GetMaxCharacterLevel() {
            if (Characters.Count == 0) {
                return 1;
            }
            return Characters.Max(c => c == null ? 0 : c.Level);
        }

        /// <summary>
        /// Null entries are filtered out before averaging, and the average is rounded to a whole
        /// level.
        /// </summary>
        public int GetAverageCharacterLevel() {
            if (Characters.Count == 0) {
                return 1;
            }
            return Stats.RoundToInt((float)Characters.Where(c => c != null).Average(c => c.Level));
        }

        /// <summary>
        /// PriceBonus percentages are summed and subtracted when buying or added when selling, e.g.
        /// a total of 10 on price 200 gives 180 to buy and 220 to sell.
        /// </summary>
        public int GetDiscountedPrice(int price, bool selling) {
            float priceMult = Characters.Sum(c => c.Stats.GetValue(StatType.PriceBonus) / 100f);
            if (!selling) {
                priceMult = -priceMult;
            }
            return Stats.RoundToInt(price * (1 + priceMult));
        }

        /// <summary>
        /// QuestRewardBonus counts every character, but Speech counts only living ones. The boosted
        /// reward is then passed through Skills.SpeechCredits.
        /// </summary>
        public int GetQuestRewardWithBonus(int reward) {
            float questBonus = Characters.Sum(c => c.Stats.GetValue(StatType.QuestRewardBonus) / 100f);
            float speechSkill = Characters.Sum(c => c.Health > 0 ? c.Stats.GetValue(StatType.Speech) : 0f);

            float questReward = reward * (1 + questBonus);
            questReward = Skills.SpeechCredits(speechSkill, questReward);

            return Stats.RoundToInt(questReward);
        }

        /// <summary>
        /// amount is the new total and is floored at zero, so overspending leaves 0 credits rather
        /// than a debt.
        /// </summary>
        void ChangeCredits(int amount, bool invokeCallbacks) {
            int startingCredits = Credits;
            Credits = Mathf.Max(amount, 0);
            if (invokeCallbacks) {
                Events.CreditsChanged(Credits, startingCredits);
            }
        }

        /// <summary>
        /// A negative amount adds credits.
        /// </summary>
        public void UseCredits(int amount, bool invokeCallbacks = true) {
            ChangeCredits(Credits - amount, invokeCallbacks);
        }

        public void SetCredits(int amount, bool invokeCallbacks = true) {
            ChangeCredits(amount, invokeCallbacks);
        }

        /// <summary>
        /// The crew's ScanRange values are summed and truncated to int only after summing. Each
        /// scan range research adds 1, and the result is added to the configured default radius.
        /// </summary>
        public int GetScanRadius() {
            int radius = (int)GameManager.State.Characters.Sum(c => c.Stats[StatType.ScanRange]);
            if (HasResearch("Research_Scan_Range_1")) {
                radius += 1;
            }
            if (HasResearch("Research_Scan_Range_2")) {
                radius += 1;
            }
            if (HasResearch("Research_Scan_Range_3")) {
                radius += 1;
            }
            return GameManager.Instance.config.defaultScanRadius + radius;
        }

        /// <summary>
        /// A sandstorm or blizzard with no hazard protection blinds passive scanning, but only when
        /// a player object exists. Rush stance keeps the base radius and skips the research
        /// bonuses.
        /// </summary>
        public int GetPassiveScanRadius() {
            if (GameManager.Player != null) {
                if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm) || PlayerController.RoomHasCondition(MapTile.StatusFlags.Blizzard)) {
                    if (HazardProtectionDuration <= 0) {
                        return 0;
                    }
                }
            }

            int radius = GameManager.Instance.config.passiveScanRadius;
            if (Stance == MovementStance.Rush) {
                return radius;
            }
            if (HasResearch("Research_Scan_Passive_1")) {
                radius += 1;
            }
            if (HasResearch("Research_Scan_Passive_2")) {
                radius += 1;
            }
            return radius;
        }

        /// <summary>
        /// Only the highest scan range research applies, giving 1.15, 1.30 or 1.45. For example,
        /// base 20 at tier 2 becomes 26 and is then reduced by GetEnergyCost. A powered tile makes
        /// scanning free.
        /// </summary>
        public int GetScanEnergyCost() {
            float energyCost = GameManager.Instance.config.scanEnergy;
            if (HasResearch("Research_Scan_Range_3")) {
                energyCost *= 1.45f;
            } else if (HasResearch("Research_Scan_Range_2")) {
                energyCost *= 1.30f;
            } else if (HasResearch("Research_Scan_Range_1")) {
                energyCost *= 1.15f;
            }
            int result = GetEnergyCost(Stats.RoundToInt(energyCost));

            if (GameManager.Player != null && GameManager.Player.CurrentTile != null && GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered)) {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Base of 3 plus one for each duration research, so 3 to 6.
        /// </summary>
        public int GetScanDuration() {
            int time = 3;
            if (HasResearch("Research_Scan_Duration_1")) {
                time += 1;
            }
            if (HasResearch("Research_Scan_Duration_2")) {
                time += 1;
            }
            if (HasResearch("Research_Scan_Duration_3")) {
                time += 1;
            }
            return time;
        }

        /// <summary>
        /// Outside Rush, passive scan research raises the cost to 1.25 or 1.5. Stealth adds 0.5,
        /// Rush subtracts 0.5 and low gravity subtracts 0.2. For example, moveEnergy 10 with
        /// Passive_2 in Stealth costs 20, while Rush in low gravity costs 3.
        /// </summary>
        public int GetMoveEnergyCost() {
            int result = GameManager.Config.moveEnergy;
            float moveMult = 1;
            if (Stance != MovementStance.Rush) {
                if (HasResearch("Research_Scan_Passive_2")) {
                    moveMult = 1.5f;
                } else if (HasResearch("Research_Scan_Passive_1")) {
                    moveMult = 1.25f;
                }
            }
            if (Stance == MovementStance.Stealth) {
                moveMult += 0.5f;
            } else if (Stance == MovementStance.Rush) {
                moveMult -= 0.5f;
            }
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.LowGravity)) {
                moveMult -= 0.2f;
            }
            return Stats.RoundToInt(result * moveMult);
        }

        /// <summary>
        /// Writes to GameManager.State's set rather than this one; adding an id that is already
        /// there changes nothing. Button energy texts are refreshed because scan and move costs
        /// depend on research.
        /// </summary>
        public void SetResearch(string upgradeId, bool active) {
            if (active) {
                GameManager.State.ActiveResearchUpgrades.Add(upgradeId);
                GameManager.AchievementTracker.CheckResearch();
            } else {
                GameManager.State.ActiveResearchUpgrades.Remove(upgradeId);
            }
            if (UIManager.HasInstance) {
                UIManager.Instance.UpdateButtonEnergyTexts();
            }
        }

        /// <summary>
        /// Matches the exact id string.
        /// </summary>
        public bool HasResearch(string upgradeId) {
            return ActiveResearchUpgrades.Contains(upgradeId);
        }
    }
}
