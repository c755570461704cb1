/*
 * Builds and tops up the player's starmap of explorable derelict ships, and declares serializable
 * data types for tile content. PopulateStarmap either copies the configured default contents or
 * calls UpdateStarmap, which reads the per-tier data-found counters from game state and calls
 * EnsureShips with level quotas for each unlocked stage. EnsureShips asks GetShipsToAdd for the
 * shortfall per level, flags entries that must carry a data quest or must avoid or be a planetary
 * grid, and hands each entry to MakeShip, which picks a template, name, registry, position,
 * conditions and quests. Every generator reads the shared GameManager.State.Starmap list, so each
 * ship added earlier in a pass affects the quotas, name and registry uniqueness, and spacing of
 * later ones. The tile-content classes carry protobuf-net contract numbers, and EncounterTileData
 * converts its object-valued dialogue variables to a typed wrapper around serialization.
 */
using PixelCrushers.DialogueSystem;
using System.Text;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;
using UnityEngine;

namespace Derelicts
{
    public static class StarmapGenerator
    {
        static StarmapGenerator()
        {
        }

        /// <summary>
        /// Counter appended to every generated map name, so two ships with the same name and level
        /// still get distinct map names; it starts at zero whenever the type is initialized.
        /// </summary>
        static int shipId;

        /// <summary>
        /// Distance bands in light years: levels 1–3 use 5–20, levels 4–7 use 22–30, levels 8–9 use
        /// 31–36, and level 10 sits at exactly 42; the gaps between bands keep each tier in its own
        /// ring.
        /// </summary>
        private const float minDistance = 5f;
        private const float tier1MaxDistance = 20f;
        private const float tier2MinDistance = 22f;
        private const float tier2MaxDistance = 30f;
        private const float tier3MinDistance = 31f;
        private const float tier3MaxDistance = 36f;
        private const float mothershipDistance = 42f;
        /// <summary>
        /// Minimum spacing, in light years, that GetHeadingAndDistance tries to keep between a new
        /// ship and every ship already on the map.
        /// </summary>
        private const float distanceSeparation = 8f;

        /// <summary>
        /// Fills the player's starmap with discoverable ships.
        /// </summary>
        public static void PopulateStarmap()
        {
            // With no save file name set, the configured default contents are used unless
            // alwaysUseGeneratedStarmap forces generation.
            if (string.IsNullOrEmpty(GameManager.Instance.SaveFileName) && !GameManager.Instance.alwaysUseGeneratedStarmap)
            {
                foreach (SceneShipInfo shipInfo in GameManager.Config.defaultStarmapContents)
                {
                    // Each SceneShipInfo is wrapped in a SavedShipInfo; this branch returns
                    // without calling UpdateStarmap, so no quotas are applied.
                    GameManager.State.Starmap.Add(new SavedShipInfo(shipInfo));
                }
                return;
            }
            UpdateStarmap();
        }

        /// <summary>
        /// A pending ship request: GetShipsToAdd sets only its level, EnsureShips sets the flags,
        /// and MakeShip consumes all four fields.
        /// </summary>
        public class ShipToAdd
        {
            public int level;
            /// <summary>
            /// Passed to PickUnusedQuest when choosing the main quest, asking for a quest that
            /// carries location data.
            /// </summary>
            public bool alwaysHasData;
            /// <summary>
            /// Excludes PlanetaryGrid templates; PickShipTemplate checks this before forcePlanet,
            /// so it wins if both are set.
            /// </summary>
            public bool noPlanet;
            /// <summary>
            /// Restricts the template pick to PlanetaryGrid piece sets; MakeShip clears it when
            /// DLC1 is not installed.
            /// </summary>
            public bool forcePlanet;
        }

        /// <summary>
        /// Checks if starmap needs to be updated.
        /// </summary>
        public static int UpdateStarmap()
        {
            // Captured before any ships are added, so the alert below fires only when the map
            // already had ships, not on the first fill.
            int oldCountStarmap = GameManager.State.Starmap.Count;
            StringBuilder builder = new StringBuilder();

            #region Old progress sometimes is incorrect
            builder.Append("UpdateStarmap: ");
            if (GameManager.State.Tier1DataFound == 0)
            {
                // Gives SaveFixes.FindTierData a chance to set the tier counters before the checks
                // below read them.
                SaveFixes.FindTierData();
            }
            #endregion

            int shipCount = 0;

            // Quota arrays are (minimum count, level) pairs, and the second argument is how many
            // ships in the tier's level range must carry a data quest; for example {1,1,1,2} means
            // at least one level-1 and one level-2 ship. The 1/0 block runs only before any tier 1
            // data is found; the later blocks are cumulative, so with Tier1DataFound = 2 both the
            // 1/1 and 2/0 blocks run.
            if (GameManager.State.Tier1DataFound < 1) // First area
            {
                shipCount += EnsureShips(1, 1, new int[]{ 1, 1, 1, 2 });
                builder.Append("1/0 ");
            }
            if (GameManager.State.Tier1DataFound >= 1)
            {
                GameManager.Achievements.UnlockAchievement("ACH_ONE_LOCATION_DATA");
                // After the first tier 1 data find, the quota rises to two level-2 and two level-3
                // ships, with at least two data ships among levels 1–3.
                shipCount += EnsureShips(1, 2, new int[]{ 2, 2, 2, 3 });
                builder.Append("1/1 ");
            }
            if (GameManager.State.Tier1DataFound >= 2)
            {
                // Opens tier 2 with one level-4 and one level-5 ship and one data ship among
                // levels 4–7.
                shipCount += EnsureShips(2, 1, new int[]{ 1, 4, 1, 5 });
                GameManager.Achievements.UnlockAchievement("ACH_UNLOCK_TIER_2");
                builder.Append("2/0 ");
            }

            if (GameManager.State.Tier2DataFound >= 1)
            {
                shipCount += EnsureShips(2, 2, new int[]{ 1, 6, 1, 7 });
                builder.Append("2/1 ");
            }
            if (GameManager.State.Tier2DataFound >= 2)
            {
                // Opens tier 3 with one level-8 and one level-9 ship and one data ship among
                // levels 8–9.
                shipCount += EnsureShips(3, 1, new int[]{ 1, 8, 1, 9 });
                GameManager.Achievements.UnlockAchievement("ACH_UNLOCK_TIER_3");
                builder.Append("3/0 ");
            }

            if (GameManager.State.Tier3DataFound >= 1)
            {
                // Tier 4 asks only for one level-10 ship and requires no data quest.
                shipCount += EnsureShips(4, 0, new int[]{ 1, 10 });
                builder.Append("3/1 ");
            }

            builder.Append("\n");
            Debug.Log(builder.ToString());

            // The sound, alert and side-quest check run only if this call added ships and the map
            // was not empty beforehand.
            if (shipCount > 0 && oldCountStarmap > 0)
            {
                AudioManager.PlayUISound("Level Up", false);

                (DerelictsDialogueUI.Instance as AbstractDialogueUI).ShowAlert(Localize.GetText("UI/NewShipsAvailable"), 2f);
                GameManager.AchievementTracker.CheckAllSideQuests();
            }

            // Total ships added across all EnsureShips calls in this pass.
            return shipCount;
        }

        /// <summary>
        /// Walks minShipsPerLevel two entries at a time, reading the count at i and the level at i
        /// + 1, so the array must have even length. For each pair it queues one entry per missing
        /// ship; for example the pair (2, 3) with one level-3 ship already present queues one
        /// level-3 entry, and a level already at or above its count queues nothing.
        /// </summary>
        public static List<ShipToAdd> GetShipsToAdd(int tier, int minDataQuestsInTier, params int[] minShipsPerLevel)
        {
            int minShipIndex = 0;
            List<ShipToAdd> addQueue = new List<ShipToAdd>();

            for (; minShipIndex < minShipsPerLevel.Length; minShipIndex += 2)
            {
                int minShipsCount = minShipsPerLevel[minShipIndex];
                int level = minShipsPerLevel[minShipIndex + 1];
                // Counts every ship of that level on the whole map, including ones added by other
                // stages, so they all count toward the quota.
                int shipsInStarmap = GameManager.State.Starmap.Count(ship => (ship.ShipParameters.ShipLevel == level));
                for (int i = 0; i < (minShipsCount - shipsInStarmap); i++)
                {
                    addQueue.Add(new ShipToAdd
                        {
                            level = level
                        }
                    );
                }
            }

            return addQueue;
        }

        /// <summary>
        /// Makes more ships to explore if player needs them.
        /// </summary>
        /// <returns>Number of newly added ships.</returns>
        public static int EnsureShips(int tier, int minDataQuestsInTier, params int[] minShipsPerLevel)
        {
            List<ShipToAdd> addQueue = GetShipsToAdd(tier, minDataQuestsInTier, minShipsPerLevel);

            // Level range per tier, used only to count existing data ships: tier 1 is 1–3, tier 2
            // is 4–7, tier 3 is 8–9, tier 4 is 10; these match MakeShip's level thresholds.
            int minLevel = 1;
            int maxLevel = 3;

            if (tier == 2)
            {
                minLevel = 4;
                maxLevel = 7;
            }
            else if (tier == 3)
            {
                minLevel = 8;
                maxLevel = 9;
            }
            else if (tier == 4)
            {
                minLevel = 10;
                maxLevel = 10;
            }


            // Existing ships in the range that already hold a quest flagged AlwaysHasData.
            int shipsWithDatasInStarmap = GameManager.State.Starmap.Count(ship => ship.ShipParameters.ShipLevel >= minLevel && ship.ShipParameters.ShipLevel <= maxLevel && ShipHasDataQuest(ship)); // Ships with DATA unlocked/solved
            var availableShipsWithoutData = new List<ShipToAdd>(addQueue);
            // Ships still needing a data quest, capped by the queue size; for example needing 2,
            // having 1, with 3 queued flags one entry, and a zero or negative result flags none.
            int dataShipsToMark = Mathf.Min(minDataQuestsInTier - shipsWithDatasInStarmap, availableShipsWithoutData.Count);
            for (int i = 0; i < dataShipsToMark; i++)
            {
                // Picks without replacement: removing the flagged entry from the copy keeps later
                // picks distinct, while addQueue itself keeps its order.
                var shipToAdd = availableShipsWithoutData[UnityEngine.Random.Range(0, availableShipsWithoutData.Count)];
                shipToAdd.alwaysHasData = true;
                availableShipsWithoutData.Remove(shipToAdd);
            }

            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1))
            {
                foreach (var ship in addQueue)
                {
                    // With DLC1 installed, levels 1 and 2 never get planetary-grid templates.
                    if (ship.level < 3)
                    {
                        ship.noPlanet = true;
                    }
                }

                // Once tier 2 data has been found, if no ship on the map has a PlanetaryGrid piece
                // set, one random queued ship is forced to be one; the tier 2 calls above queue
                // levels 4–7, so that entry never also carries noPlanet.
                if (tier == 2 &&
                    GameManager.State.Tier2DataFound >= 1)
                {
                    int planetShipsInStarmap = 0;
                    foreach (var ship in GameManager.State.Starmap)
                    {
                        if (ship.ShipParameters.PieceSet.Contains("PlanetaryGrid"))
                        {
                            planetShipsInStarmap++;
                        }
                    }

                    if (planetShipsInStarmap == 0 && addQueue.Count > 0)
                    {
                        addQueue[UnityEngine.Random.Range(0, addQueue.Count)].forcePlanet = true;
                    }
                }
            }

            // Each ship is built and appended before the next is made, so later MakeShip calls see
            // it when choosing unused names, registries and spacing.
            foreach (var tooAdd in addQueue)
            {
                SavedShipInfo newShip = MakeShip(tooAdd.level, true, tooAdd.alwaysHasData, tooAdd.noPlanet, tooAdd.forcePlanet);
                GameManager.State.Starmap.Add(newShip);
            }

            // Every queued entry becomes one ship, so the queue size is the number added.
            return addQueue.Count;
        }

        /// <summary>
        /// True as soon as any quest on the ship has its AlwaysHasData Lua field set; a ship with
        /// no quests returns false.
        /// </summary>
        public static bool ShipHasDataQuest(SavedShipInfo ship)
        {
            bool timeMarkFound = false;
            foreach (var quest in ship.Quests)
            {                
                if (DialogueLua.GetQuestField(quest, "AlwaysHasData").AsBool)
                {
                    timeMarkFound = true;
                    break;
                }
            }
            return timeMarkFound;
        }

        /// <summary>
        /// Generates a random ship with new quest(s) based on ship level and other criteria.
        /// </summary>
        public static SavedShipInfo MakeShip(int level, bool addMainQuest, bool alwaysHasData, bool noPlanet, bool forcePlanet)
        {
            QuestContentGenerator contentGenerator = GameManager.Instance.GetComponent<QuestContentGenerator>();

            string[] requiredTags;
            List<ShipParametersTemplate> shipTemplates = new List<ShipParametersTemplate>();
            // Level picks both the template pool and the quest tag: below 4 is Tier1, 4–7 is
            // Tier2, 8–9 is Tier3, and 10 or above is Mothership.
            if (level < 4)
            {
                requiredTags = new string[] { "Tier1" };
                shipTemplates.AddRange(GameManager.Config.tier1ShipParameters);
            }
            else if (level < 8)
            {
                requiredTags = new string[] { "Tier2" };
                shipTemplates.AddRange(GameManager.Config.tier2ShipParameters);
            }
            else if (level < 10)
            {
                requiredTags = new string[] { "Tier3" };
                shipTemplates.AddRange(GameManager.Config.tier3ShipParameters);
            }
            else
            {
                requiredTags = new string[] { "Mothership" };
                shipTemplates.AddRange(GameManager.Config.mothershipParameters);
            }

            SavedShipInfo ship = new SavedShipInfo();

            // Name & Map
            string[] shipNames = GetShipNamesForLevel(level);
            // Names come from GetShipNamesForLevel, which leaves out names already on the map,
            // except the single mothership name.
            ship.ShipName = shipNames[UnityEngine.Random.Range(0, shipNames.Length)];
            // For example a name N at level 5 with shipId 12 gives "Ship_N_5_12"; the counter is
            // incremented right after.
            ship.MapName = string.Format("Ship_{0}_{1}_{2}", ship.ShipName, level, shipId);
            shipId++;

            // Parameters

            if (!GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1))
            {
                // Without DLC1, planetary-grid templates are removed and forcePlanet is cleared,
                // so the only-planets filter is never applied to a list that has none.
                shipTemplates.RemoveAll(t => t.pieceSet.Contains("PlanetaryGrid"));
                forcePlanet = false;
            }

            var pickedShipTemplate = PickShipTemplate(shipTemplates.ToArray(), noPlanet, forcePlanet);
            ship.ShipParameters = pickedShipTemplate.GetParameters();
            // The requested level overrides whatever the template supplies; GetShipsToAdd and
            // EnsureShips count ships by this value.
            ship.ShipParameters.ShipLevel = level;

            // Other details, such as registry, mass and distance
            ship.Registry = GetUniqueRegistryName();

            // Random.Range with integers excludes the upper bound, so rand is 0–4 and mass is
            // 5,000,000–7,000,000 in steps of 500,000; rand 3 gives "6,500,000 T", with group
            // separators following the current culture.
            int rand = UnityEngine.Random.Range(0, 5);
            ship.Mass = string.Format("{0:0,0} T", 5000000 + (rand) * 500000);

            float heading, distance;
            GetHeadingAndDistance(level, out heading, out distance);
            ship.Heading = heading;
            // Scaling by ten before rounding keeps one decimal, so 12.347 becomes 123.47, then
            // 123, then 12.3.
            ship.Distance = Stats.RoundToInt(distance * 10f) / 10f;
            // Price is 250 plus 5 per light year beyond 5; 12.3 LY gives 250 + 7 × 5 = 285, and
            // the mothership at 42 LY gives 250 + 37 × 5 = 435.
            ship.TravelPrice = 250 + Stats.RoundToInt(ship.Distance - 5f) * 5;

            // Conditions are rolled only with DLC1, below level 10, and when the piece set is not
            // exactly "PlanetaryGrid"; the later check uses Contains instead.
            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1) &&
                level < 10 && // No conditions for the Mothership
                ship.ShipParameters.PieceSet != "PlanetaryGrid") // No conditions for planetary grids
            {
                PickShipConditions(ship);
                if (ship.ShipConditions.Length != 0)
                {
                    // A ship with any rolled condition marks the save as requiring DLC1.
                    GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
                }
            }

            if (ship.ShipParameters.PieceSet.Contains("PlanetaryGrid"))
            {
                GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
            }

            // Alerts stay muted while the ship's quests are bound, activated and checked, and are
            // unmuted after the tag loop.
            DerelictsDialogueUI.Instance.MuteAlerts = true;

            List<string> quests = new List<string>();
            if (addMainQuest)
            {
                string questLevel = "Main";
                // An empty result means no unused main quest matched the tag and data requirement,
                // and the ship gets no main quest.
                string questEntry = contentGenerator.PickUnusedQuest(questLevel, requiredTags, alwaysHasData);
                if (!String.IsNullOrEmpty(questEntry))
                {
                    DialogueLua.SetQuestField(questEntry, "Ship", ship.ShipName);
                    quests.Add(questEntry);
                    // Only the main quest is activated here; the side quest below just records its
                    // ship.
                    QuestLog.SetQuestState(questEntry, QuestState.Active);
                    DerelictsDialogueUI.Instance.SetQuestEntryState(questEntry, 1d, "active");
                }
            }

            string sideQuestLevel = "Side";

            // A side quest is always attempted, never with the data requirement.
            string sidequestEntry = contentGenerator.PickUnusedQuest(sideQuestLevel, requiredTags, false);
            if (!String.IsNullOrEmpty(sidequestEntry))
            {
                DialogueLua.SetQuestField(sidequestEntry, "Ship", ship.ShipName);
                quests.Add(sidequestEntry);
            }

            ship.Quests = quests.ToArray();

            foreach (string quest in ship.Quests)
            {
                string questTags = DialogueLua.GetQuestField(quest, "Tags").AsString;
                // Any quest tagged DLC1 marks the save as requiring DLC1.
                if (questTags.Contains("DLC1"))
                    GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
            }
            DerelictsDialogueUI.Instance.MuteAlerts = false;

            Debug.Log(String.Format("Quests for {0}: {1}", ship.LocalizedShipName, String.Join(",", ship.Quests)));

            return ship;
        }

        /// <summary>
        /// Generates a test ship of the given level with the given quests.
        /// </summary>
        public static SavedShipInfo MakeTestShip(int level, bool isPlanet, List<string> quests)
        {
            // Follows MakeShip's steps, but the name is fixed, no noPlanet flag is passed, and the
            // caller supplies the quests.
            GameManager.Instance.GetComponent<QuestContentGenerator>();

            List<ShipParametersTemplate> shipTemplates = new List<ShipParametersTemplate>();
            if (level < 4)
            {
                shipTemplates.AddRange(GameManager.Config.tier1ShipParameters);
            }
            else if (level < 8)
            {
                shipTemplates.AddRange(GameManager.Config.tier2ShipParameters);
            }
            else if (level < 10)
            {
                shipTemplates.AddRange(GameManager.Config.tier3ShipParameters);
            }
            else
            {
                shipTemplates.AddRange(GameManager.Config.mothershipParameters);
            }

            SavedShipInfo ship = new SavedShipInfo();

            // Name & Map
            GetShipNamesForLevel(level);
            // Every test ship shares this name, but shipId still increments, so map names stay
            // distinct.
            ship.ShipName = "TestShip";
            ship.MapName = string.Format("Ship_{0}_{1}_{2}", ship.ShipName, level, shipId);
            shipId++;

            // Parameters

            if (!GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1))
            {
                shipTemplates.RemoveAll(t => t.pieceSet.Contains("PlanetaryGrid"));
                // Without DLC1 the planetary-grid templates are gone, so the planet request is
                // dropped.
                isPlanet = false;
            }

            // noPlanets is always false here, so isPlanet alone decides the planet filter.
            var pickedShipTemplate = PickShipTemplate(shipTemplates.ToArray(), false, isPlanet);
            ship.ShipParameters = pickedShipTemplate.GetParameters();
            ship.ShipParameters.ShipLevel = level;

            // Other details, such as registry, mass and distance
            ship.Registry = GetUniqueRegistryName();

            int rand = UnityEngine.Random.Range(0, 5);
            ship.Mass = string.Format("{0:0,0} T", 5000000 + (rand) * 500000);

            float heading, distance;
            GetHeadingAndDistance(level, out heading, out distance);
            ship.Heading = heading;
            ship.Distance = Stats.RoundToInt(distance * 10f) / 10f;
            ship.TravelPrice = 250 + Stats.RoundToInt(ship.Distance - 5f) * 5;

            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1) &&
                level < 10 && // No conditions for the Mothership
                ship.ShipParameters.PieceSet != "PlanetaryGrid") // No conditions for planetary grids
            {
                PickShipConditions(ship);
                if (ship.ShipConditions.Length != 0)
                {
                    GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
                }
            }

            if (ship.ShipParameters.PieceSet.Contains("PlanetaryGrid"))
            {
                GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
            }

            DerelictsDialogueUI.Instance.MuteAlerts = true;

            // Unlike MakeShip, every given quest is bound to the ship and activated, including
            // side quests.
            foreach (var quest in quests)
            {
                DialogueLua.SetQuestField(quest, "Ship", ship.ShipName);
                QuestLog.SetQuestState(quest, QuestState.Active);
                DerelictsDialogueUI.Instance.SetQuestEntryState(quest, 1d, "active");
            }

            ship.Quests = quests.ToArray();

            foreach (string quest in ship.Quests)
            {
                string questTags = DialogueLua.GetQuestField(quest, "Tags").AsString;
                if (questTags.Contains("DLC1"))
                {
                    GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
                }
            }
            DerelictsDialogueUI.Instance.MuteAlerts = false;

            Debug.Log(String.Format("Quests for {0}: {1}", ship.LocalizedShipName, String.Join(",", ship.Quests)));

            return ship;
        }

        /// <summary>
        /// Weighted random pick: after the planet filters, it draws a roll from 1 to the total
        /// weight and subtracts template weights in order until the roll drops to zero or below.
        /// For example, with weights 3, 1, 2 (total 6) and roll 4, the steps are 4−3=1 and then
        /// 1−1=0, so the template at index 1 is returned.
        /// </summary>
        static ShipParametersTemplate PickShipTemplate(ShipParametersTemplate[] shipTemplates, bool noPlanets = false, bool onlyPlanets = false)
        {
            var availableTemplates = new List<ShipParametersTemplate>(shipTemplates);
            if (noPlanets)
            {
                availableTemplates.RemoveAll(t => t.pieceSet.Contains("PlanetaryGrid"));
            }
            else if (onlyPlanets)
            {
                availableTemplates.RemoveAll(t => !t.pieceSet.Contains("PlanetaryGrid"));
            }

            int totalWeight = 0;
            foreach (ShipParametersTemplate t in availableTemplates)
            {
                totalWeight += t.rollWeight;
            }

            // Random.Range with integers excludes the maximum, so the +1 yields a roll from 1 to
            // totalWeight inclusive.
            int rand = UnityEngine.Random.Range(0, totalWeight) + 1;
            int index = -1;
            do
            {
                index++;
                rand -= availableTemplates[index].rollWeight;
            } while (rand > 0 && index < availableTemplates.Count);
            return availableTemplates[index];
        }

        /// <summary>
        /// Rolls for a random condition for a randomly generated ship.
        /// </summary>
        static void PickShipConditions(SavedShipInfo ship)
        {
            // Major and minor conditions are rolled independently, so a ship gets zero, one or two
            // conditions; ShipConditions is always assigned, possibly as an empty array, which
            // MakeShip's Length check relies on.
            var majorCondition = RollShipCondition(ship.ShipParameters.ShipLevel, true);
            var minorCondition = RollShipCondition(ship.ShipParameters.ShipLevel, false);
            var conditions = new List<string>();
            if (!String.IsNullOrEmpty(majorCondition))
            {
                conditions.Add(majorCondition);
                Debug.Log(String.Format("Major condition: {0}", majorCondition));
            }
            if (!String.IsNullOrEmpty(minorCondition))
            {
                conditions.Add(minorCondition);
                Debug.Log(String.Format("Minor condition: {0}", minorCondition));
            }
            ship.ShipConditions = conditions.ToArray();
        }

        /// <summary>
        /// Keeps only the conditions matching the major flag whose inclusive level range covers
        /// shipLevel, then uses the same cumulative-weight walk as PickShipTemplate; it returns
        /// null when nothing matches or the weights sum to zero or less.
        /// </summary>
        static string RollShipCondition(int shipLevel, bool major)
        {
            var conditionsForLevel = new List<ShipConditionParameters>();
            var totalWeight = 0;
            foreach (ShipConditionParameters condition in GameManager.Config.shipConditions.conditions)
            {
                if (condition.majorCondition == major &&
                    shipLevel >= condition.minShipLevel &&
                    shipLevel <= condition.maxShipLevel)
                {
                    conditionsForLevel.Add(condition);
                    totalWeight += condition.spawnWeight;
                }
            }

            if (conditionsForLevel.Count == 0 || totalWeight <= 0)
                return null;

            var totalRoll = UnityEngine.Random.Range(0, totalWeight) + 1;
            var index = -1;
            do
            {
                index++;
                totalRoll -= conditionsForLevel[index].spawnWeight;
            } while (totalRoll > 0 && index < conditionsForLevel.Count);
            // If the walk runs past the last condition, null is returned instead of a name.
            if (index >= conditionsForLevel.Count)
                return null;
            else
                return conditionsForLevel[index].conditionName;
        }

        /// <summary>
        /// Gets ship names that haven't been used in the starmap.
        /// </summary>
        public static string[] GetShipNamesForLevel(int level)
        {
            List<string> result = new List<string>();
            // Out-of-range levels are clamped, so 0 is treated as 1 and 12 as 10; level 10 always
            // gets the single localized mothership name, whether or not it is already in use.
            level = Mathf.Clamp(level, 1, 10);
            if (level == 10)
            {
                return new string[] { Localize.GetText("ShipNames/Mothership") };
            }

            var levelPath = string.Format("ShipNames/Level{0}/", level);

            // Collects keys from the ActorsQuests table under "ShipNames/Level{n}/" and skips any
            // key that a ship on the map already uses as its ShipName; the keys themselves are
            // returned, not localized text.
            foreach (var field in Localize.GetTable(Localize.TextTable.ActorsQuests).fields)
            {
                if (field.name.StartsWith(levelPath) && GameManager.State.Starmap.Find(ship => ship.ShipName.Equals(field.name)) == null)
                {
                    result.Add(field.name);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Makes a unique registry name for the ship.
        /// </summary>
        static string GetUniqueRegistryName()
        {
            bool unique = false;
            string registry = "";
            while (!unique)
            {
                // Format is "D." plus a number from 100 to 999 (the upper bound is excluded), such
                // as "D.417"; it rerolls until no ship on the map has that registry.
                registry = string.Format("D.{0:D3}", UnityEngine.Random.Range(100, 1000));
                if (GameManager.State.Starmap.Find(ship => (ship.Registry.Equals(registry))) == null)
                {
                    unique = true;
                }
            }
            return registry;
        }

        /// <summary>
        /// Distance in LY
        /// </summary>
        static void GetHeadingAndDistance(int level, out float heading, out float distance)
        {
            // These locals hide the class constant minDistance, which is why the tier 1 lower
            // bound is qualified with the class name.
            float minDistance = 0f;
            float maxDistance = 0f;
            if (level < 4)
            {
                minDistance = StarmapGenerator.minDistance;
                maxDistance = tier1MaxDistance;
            }
            else if (level < 8)
            {
                minDistance = tier2MinDistance;
                maxDistance = tier2MaxDistance;
            }
            else if (level < 10)
            {
                minDistance = tier3MinDistance;
                maxDistance = tier3MaxDistance;
            }
            else
            {
                minDistance = mothershipDistance;
                maxDistance = mothershipDistance;
            }

            // Try to find a suitable place on the starmap
            int attempts = 100;
            do
            {
                float newNearestDistance = Mathf.Infinity;
                heading = UnityEngine.Random.Range(0f, 360f);
                // With an empty map the nearest distance stays Infinity, so the first roll is
                // accepted; for the mothership the band is a single value, so only the heading
                // varies.
                distance = UnityEngine.Random.Range(minDistance, maxDistance);

                // Find nearest ship
                foreach (SavedShipInfo ship in GameManager.State.Starmap)
                {
                    // Law of cosines between two polar points; for example, a new ship at 10 LY
                    // heading 0 and an existing one at 10 LY heading 60 are sqrt(100 + 100 − 200 ×
                    // 0.5) = 10 LY apart, which meets the 8 LY spacing.
                    float newDistance = Mathf.Sqrt((distance * distance) + (ship.Distance * ship.Distance) -
                        2 * distance * ship.Distance * Mathf.Cos(heading * Mathf.Deg2Rad - ship.Heading * Mathf.Deg2Rad));

                    newNearestDistance = Mathf.Min(newNearestDistance, newDistance);
                }

                // All spaced out
                if (newNearestDistance >= distanceSeparation)
                {
                    break;
                }
            } while (attempts-- > 0);
        }
    }
    /// <summary>
    /// Attribute that stores the Type given to its constructor and exposes it read-only through
    /// ContentType.
    /// </summary>
    public class TileContentAttribute : Attribute
    {
        Type _contentType;

        public TileContentAttribute(Type contentType)
        {
            _contentType = contentType;
        }

        public Type ContentType
        {
            get
            {
                return _contentType;
            }
        }
    }

    /// <summary>
    /// Protobuf contract around a string array; OverwriteList makes deserialization replace the
    /// constructor's empty array instead of appending to it.
    /// </summary>
    [ProtoContract]
    public class StringArrayWrapper
    {
        [ProtoMember(1, OverwriteList = true)]
        public string[] Strings { get; set; }

        public StringArrayWrapper()
        {
            Strings = new string[0];
        }
    }

    /// <summary>
    /// Abstract base for tile content; each ProtoInclude number from 100 to 116 tags one subclass
    /// in the protobuf stream, and these numbers must stay stable for saved data to load. Base
    /// members use tags 1–3, while each subclass numbers its own members from 1 in a separate
    /// message.
    /// </summary>
    [Serializable]
    [ProtoContract]
    [ProtoInclude(100, typeof(EncounterTileData))]
    [ProtoInclude(101, typeof(LandingTileData))]
    [ProtoInclude(102, typeof(LootSpawnData))]
    [ProtoInclude(103, typeof(EnemySpawnData))]
    [ProtoInclude(104, typeof(TileNPCData))]
    [ProtoInclude(105, typeof(SearchableLootTileData))]
    [ProtoInclude(106, typeof(TileIconData))]
    [ProtoInclude(107, typeof(StartConversationAfterCombatData))]
    [ProtoInclude(108, typeof(BarkTileTriggerData))]
    [ProtoInclude(109, typeof(PowerGeneratorData))]
    [ProtoInclude(110, typeof(FieldScannerData))]
    [ProtoInclude(111, typeof(MovingEnemyData))]
    [ProtoInclude(112, typeof(DebrisTileData))]
    [ProtoInclude(113, typeof(TrapTileData))]
    [ProtoInclude(114, typeof(HiddenContentData))]
    [ProtoInclude(115, typeof(HabitationTileData))]
    [ProtoInclude(116, typeof(QuestTargetLocationData))]
    public abstract class TileContentData
    {
        /// <summary>
        /// Backing fields are marked SerializeField for Unity, while the properties carry the
        /// ProtoMember numbers.
        /// </summary>
        [SerializeField]
        string[] _additionalPrefabPaths;
        [SerializeField]
        string[] _tags;

        [ProtoMember(1, OverwriteList = true)]
        public string[] AdditionalPrefabPaths
        {
            get
            {
                return _additionalPrefabPaths;
            }
            set
            {
                _additionalPrefabPaths = value;
            }
        }

        [ProtoMember(2)]
        public int MovableObjectId { get; set; }

        [ProtoMember(3, OverwriteList = true)]
        public string[] Tags
        {
            get
            {
                return _tags;
            }
            set
            {
                _tags = value;
            }
        }

        /// <summary>
        /// Both arrays start empty rather than null; protobuf-net replaces them on load because of
        /// OverwriteList.
        /// </summary>
        public TileContentData()
        {
            AdditionalPrefabPaths = new string[0];
            Tags = new string[0];
        }

        /// <summary>
        /// Builds a new array with the tag appended; a null array is treated as empty, and
        /// duplicate tags are not filtered out.
        /// </summary>
        public void AddTag(string tag)
        {
            List<string> newTags = new List<string>();
            if (_tags != null)
            {
                newTags.AddRange(_tags);
            }
            newTags.Add(tag);
            _tags = newTags.ToArray();
        }

        /// <summary>
        /// A null tag array gives false; otherwise Array.IndexOf uses default string equality, so
        /// the match is exact and case-sensitive.
        /// </summary>
        public bool HasTag(string tag)
        {
            if (_tags == null)
            {
                return false;
            }
            return Array.IndexOf(_tags, tag) != -1;
        }
    }

    /// <summary>
    /// Encounter content: conversation, display and visit flags, plus dialogue variables that are
    /// serialized through a typed wrapper.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class EncounterTileData : TileContentData
    {
        [SerializeField]
        [ConversationName]
        string _conversationTitle;
        [SerializeField]
        string _displayName;
        [SerializeField]
        bool _autoStartConversation;
        [SerializeField][HideInInspector]
        bool _hasBeenVisited;
        [SerializeField][HideInInspector]
        bool _stopPlayer;
        [SerializeField][HideInInspector]
        bool _isCleared;
        [SerializeField][HideInInspector]
        private string _randomNPCPortraitPath;
        /// <summary>
        /// Holds bool, string or float values as object; protobuf never sees it directly and stores
        /// it through DialogueVariablesWrapper, member 8.
        /// </summary>
        [SerializeField]
        Dictionary<string, object> _dialogueVariables;
        [SerializeField]
        bool _hideMapDetails;
        [SerializeField]
        bool _dontDeleteAfterCombat;
        [SerializeField]
        string _startCombatCallback;

        [ProtoMember(1)]
        public string ConversationTitle
        {
            get
            {
                return _conversationTitle;
            }
            set
            {
                _conversationTitle = value;
            }
        }

        [ProtoMember(2)]
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        [ProtoMember(3)]
        public bool HasBeenVisited
        {
            get
            {
                return _hasBeenVisited;
            }
            set
            {
                _hasBeenVisited = value;
            }
        }

        [ProtoMember(4)]
        public bool StopPlayer
        {
            get
            {
                return _stopPlayer;
            }
            set
            {
                _stopPlayer = value;
            }
        }

        [ProtoMember(5)]
        public bool AutoStartConversation
        {
            get
            {
                return _autoStartConversation;
            }
            set
            {
                _autoStartConversation = value;
            }
        }

        [ProtoMember(6)]
        public bool IsCleared
        {
            get
            {
                return _isCleared;
            }
            set
            {
                _isCleared = value;
            }
        }

        [ProtoMember(7)]
        public string RandomNPCPortraitPath
        {
            get
            {
                return _randomNPCPortraitPath;
            }
            set
            {
                _randomNPCPortraitPath = value;
            }
        }

        /// <summary>
        /// One nullable slot per supported value type, so each object value can be stored with a
        /// concrete protobuf type; at most one slot is filled per entry.
        /// </summary>
        [ProtoContract]
        public class DialogueVariablesObjectWrapper
        {
            [ProtoMember(1)]
            public bool? BoolValue { get; set; }
            [ProtoMember(2)]
            public string StringValue { get; set; }
            [ProtoMember(3)]
            public float? FloatValue { get; set; }
        }

        public Dictionary<string, object> DialogueVariables
        {
            get
            {
                return _dialogueVariables;
            }
            set
            {
                _dialogueVariables = value;
            }
        }

        [ProtoMember(9)]
        public bool HideMapDetails
        {
            get
            {
                return _hideMapDetails;
            }
            set
            {
                _hideMapDetails = value;
            }
        }

        [ProtoMember(10)]
        public bool DontDeleteAfterCombat
        {
            get
            {
                return _dontDeleteAfterCombat;
            }
            set
            {
                _dontDeleteAfterCombat = value;
            }
        }

        /// <summary>
        /// Protobuf member 8 holds the converted dialogue variables; the tag number, not its place
        /// in the class, decides the wire layout.
        /// </summary>
        [ProtoMember(8, OverwriteList = true)]
        public Dictionary<string, DialogueVariablesObjectWrapper> DialogueVariablesWrapper { get; set; }

        [ProtoMember(11)]
        public string StartCombatCallback
        {
            get
            {
                return _startCombatCallback;
            }
            set
            {
                _startCombatCallback = value;
            }
        }

        /// <summary>
        /// New encounters stop the player and auto-start their conversation by default, and start
        /// with an empty variable dictionary.
        /// </summary>
        public EncounterTileData()
        {
            StopPlayer = true;
            AutoStartConversation = true;
            DialogueVariables = new Dictionary<string, object>();
        }

        /// <summary>
        /// Rebuilds the wrapper from DialogueVariables just before protobuf writes it; only bool,
        /// string and float values are stored, and a value of any other type becomes a wrapper with
        /// every slot null, which OnDeserialized skips.
        /// </summary>
        [OnSerializing]
        void OnSerializing()
        {
            DialogueVariablesWrapper = new Dictionary<string, DialogueVariablesObjectWrapper>();
            foreach (var dVar in DialogueVariables)
            {
                var dVarWrapper = new DialogueVariablesObjectWrapper();
                if (dVar.Value is bool)
                {
                    dVarWrapper.BoolValue = (bool)dVar.Value;
                }
                else if (dVar.Value is string)
                {
                    dVarWrapper.StringValue = (string)dVar.Value;
                }
                else if (dVar.Value is float)
                {
                    dVarWrapper.FloatValue = (float)dVar.Value;
                }
                DialogueVariablesWrapper.Add(dVar.Key, dVarWrapper);
            }
        }

        /// <summary>
        /// Rebuilds DialogueVariables from the wrapper after loading, checking bool, then string,
        /// then float; a missing wrapper leaves an empty dictionary.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized()
        {
            DialogueVariables = new Dictionary<string, object>();
            if (DialogueVariablesWrapper != null)
            {
                foreach (var dVar in DialogueVariablesWrapper)
                {
                    if (dVar.Value.BoolValue.HasValue)
                    {
                        DialogueVariables.Add(dVar.Key, dVar.Value.BoolValue.Value);
                    }
                    else if (dVar.Value.StringValue != null)
                    {
                        DialogueVariables.Add(dVar.Key, dVar.Value.StringValue);
                    }
                    else if (dVar.Value.FloatValue.HasValue)
                    {
                        DialogueVariables.Add(dVar.Key, dVar.Value.FloatValue.Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Landing tile content: the return button prefab path and an unlocked flag, stored as protobuf
    /// members 1 and 2.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class LandingTileData : TileContentData
    {
        /// <summary>
        /// Asset path to a GameObject prefab, stored as a string so it can be serialized.
        /// </summary>
        [SerializeField]
        [AssetPathAttribute.AssetPath.Attribute(typeof(GameObject))]
        string _returnButtonPrefabPath;
        [SerializeField]
        bool _unlocked;

        [ProtoMember(1)]
        public string ReturnButtonPrefabPath
        {
            get
            {
                return _returnButtonPrefabPath;
            }
            set
            {
                _returnButtonPrefabPath = value;
            }
        }

        [ProtoMember(2)]
        public bool Unlocked
        {
            get
            {
                return _unlocked;
            }
            set
            {
                _unlocked = value;
            }
        }
    }
}
