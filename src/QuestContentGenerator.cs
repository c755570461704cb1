/*
 * Places quest content on a ship map by running each quest's recipe as a Panda behaviour tree
 * whose [Task] methods below do the placing. LoadRecipes builds two lookups once: recipe text
 * assets keyed by quest, and each base quest with its variations. GetBaseQuests, PickUnusedQuest
 * and MarkQuestUsed use these lookups and the quest "Used" field. PlaceQuests calls
 * GenerateContent for each quest; GenerateContent resets the per-run state, compiles the recipe
 * and ticks the tree until it finishes. Location tasks choose the current content tile, other
 * tasks collect content data, enemy waves and loot for it, and FinalizeTile writes that collection
 * to the tile when the location moves or the run ends.
 */
using Panda;
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// GenerateContent fetches the PandaBehaviour from this object and drives it by hand, so the
    /// component has to be present.
    /// </summary>
    [RequireComponent (typeof (PandaBehaviour))]
    public class QuestContentGenerator : MonoBehaviour
    {
        /// <summary>
        /// Resources folder that LoadRecipes reads every TextAsset from; recipes are matched to
        /// quests by asset name, not by subfolder.
        /// </summary>
        public static readonly string QuestRecipeResourcePath = "QuestRecipes";

        /// <summary>
        /// Base folder for unit prefabs; NPC, enemy and conversation templates are built as this
        /// folder plus a relative name plus ".prefab", and random or table spawns add an "Enemies/"
        /// subfolder.
        /// </summary>
        private static readonly string UnitTemplatePath = "Assets/Resources/UnitTemplates";

        /// <summary>
        /// Map being filled by the current GenerateContent run; the tile pickers and FinalizeTile
        /// read it.
        /// </summary>
        private Map _map;
        /// <summary>
        /// Ship graph for the run; it may be null, and in play mode a null graph makes FinalizeTile
        /// build tile contents on the live map view right away.
        /// </summary>
        private ShipGraph _graph;
        /// <summary>
        /// Ship parameters for the run; RandomEnemySpawn reads the ship level from it.
        /// </summary>
        private ShipParameters _ship;
        private PandaBehaviour _panda;
        /// <summary>
        /// Quest the recipe runs for; it is written into encounter dialogue variables and quest
        /// fields. When PlaceQuests works from recipe paths, it holds the recipe path instead of a
        /// quest name.
        /// </summary>
        private string _currentQuest;
        /// <summary>
        /// ContentTitle of the last finalized tile, used by the "previous" location;
        /// GenerateContent clears it, so it only links tiles within one recipe run.
        /// </summary>
        private string _previousContentTitle;
        /// <summary>
        /// Tile that receives content; while it is null, almost every task returns false and so
        /// fails its tree node.
        /// </summary>
        private MapTile _contentTile;
        /// <summary>
        /// Content data waiting to be written to _contentTile; FinalizeTile adds enemy and loot
        /// entries to it and then copies it to the tile.
        /// </summary>
        private List<TileContentData> _contentData;
        /// <summary>
        /// Index of the wave list in _enemyTemplatePaths that Enemy and the spawn tasks add to;
        /// AddEnemySpawn raises it.
        /// </summary>
        private int _enemySpawnIndex;
        /// <summary>
        /// One list of template paths per enemy wave; entry 0 becomes the main spawn and later
        /// entries become extra spawns in FinalizeTile.
        /// </summary>
        private List<List<string>> _enemyTemplatePaths;

        /// <summary>
        /// Set by the AutoAdvanceWaves task and copied onto the enemy spawn data at finalize;
        /// SetLocation clears it.
        /// </summary>
        private bool _autoAdvanceWaves;
        /// <summary>
        /// Item ids gathered by Loot for the current tile; they become one LootSpawnData at
        /// finalize.
        /// </summary>
        private List<string> _lootIds;
        /// <summary>
        /// Loot roll parameters from RollItem and RollMod; FinalizeTile attaches them to the first
        /// pending LootSpawnData.
        /// </summary>
        private List<LootSpawnParameters> _lootParameters;
        /// <summary>
        /// Quest name to recipe asset; the value is null when no asset name matched the quest.
        /// </summary>
        private Dictionary<string, TextAsset> _questRecipes;
        /// <summary>
        /// Base quest name to a list holding the base quest first and then every quest whose
        /// Variation field names it.
        /// </summary>
        private Dictionary<string, List<string>> _questVariations;

        /// <summary>
        /// Origin tile for the "habitation" location in SetLocation; it is set from outside this
        /// class.
        /// </summary>
        public MapTile HabitationOrigin { get; set; }

        // Content, enemies or loot gathered for the current tile and not yet written to it.
        private bool HasPendingContent => _contentData.Count > 0 || _enemyTemplatePaths.Count > 0 || _lootIds.Count > 0;

        /// <summary>
        /// Builds both lookups on first use only; every public entry point calls it first, so later
        /// calls cost nothing.
        /// </summary>
        void LoadRecipes ()
        {
            // A non-null recipe map means the lookups are already built; they are never rebuilt
            // for this component.
            if (_questRecipes != null) {
                return;
            }

            _questRecipes = new Dictionary<string, TextAsset> ();
            // All recipe assets are loaded once and then searched for each quest in the loop
            // below.
            var recipeTextAssets = Resources.LoadAll<TextAsset> (QuestRecipeResourcePath);
            // Only unassigned or active quests get recipe entries, so GetBaseQuests and
            // PlaceQuests see only those quests.
            foreach (var quest in QuestLog.GetAllQuests(QuestState.Unassigned | QuestState.Active)) {
                // DLC1-tagged quests are left out when that DLC isn't installed; the check only
                // runs when a GameManager exists, so without one every quest gets an entry.
                if (GameManager.HasInstance
                    && !GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1) && QuestTracker.QuestHasTag(quest, "DLC1")) {
                    continue;
                }

                // Quest names are turned into Lua table index form before they are compared with
                // asset names, without regard to case; the first matching asset wins.
                var tableName = DialogueLua.StringToTableIndex(quest);
                TextAsset recipeTextAsset = null;
                foreach (var recipe in recipeTextAssets) {
                    if (recipe.name.Equals(tableName, System.StringComparison.OrdinalIgnoreCase)) {
                        recipeTextAsset = recipe;
                        break;
                    }
                }
                // The quest is added even when no asset matched, with a null value; PlaceQuests
                // checks for that null. Dictionary.Add throws if the same quest name comes up
                // twice.
                _questRecipes.Add (quest, recipeTextAsset);
            }

            _questVariations = new Dictionary<string, List<string>> ();
            // Variations are gathered across every quest state, so finished or abandoned quests
            // still join their base quest's group.
            const QuestState allQuests = QuestState.Unassigned | QuestState.Active | QuestState.Success | QuestState.Failure | QuestState.Abandoned;
            // A base quest is one with an empty Variation field.
            var baseQuests = QuestLog.GetAllQuests (allQuests).Where (q => string.IsNullOrEmpty (DialogueLua.GetQuestField (q, "Variation").AsString));
            foreach (var quest in baseQuests) {
                var list = new List<string> ();
                list.Add (quest);
                // Variations are found by comparing their Variation field with the base name,
                // ignoring case; the base quest itself stays at index 0.
                list.AddRange (QuestLog.GetAllQuests (allQuests).Where (q => DialogueLua.GetQuestField (q, "Variation").AsString.Equals (quest, System.StringComparison.OrdinalIgnoreCase)));
                _questVariations.Add (quest, list);
            }
        }

        /// <summary>
        /// Returns the name of the ship (level design) set by some variation of the quest
        /// </summary>
        public string GetActiveVariationName (string quest)
        {
            // The variation lookup is needed below, so the lookups are built first.
            LoadRecipes ();
            // The quest's own Ship field wins when it is set.
            var ship = DialogueLua.GetQuestField (quest, "Ship").AsString;
            if (!string.IsNullOrEmpty (ship)) {
                return ship;
            }

            ship = "";
            foreach (var baseQuestAndVariations in _questVariations) {
                // Keys are compared in underscored form, so the quest argument is expected with
                // underscores instead of spaces.
                if (DialogueLua.SpacesToUnderscores (baseQuestAndVariations.Key) != quest) {
                    continue;
                }
                // The list begins with the base quest, so its Ship field is checked before the
                // variations, in list order; the first non-empty value is returned.
                foreach (string variation in baseQuestAndVariations.Value) {
                    var variationQuest = DialogueLua.SpacesToUnderscores (variation);
                    var variationShip = DialogueLua.GetQuestField (variationQuest, "Ship").AsString;
                    if (!string.IsNullOrEmpty (variationShip)) {
                        return variationShip;
                    }
                }
                // Only one base quest can match, so the search stops here; with no Ship field
                // anywhere the empty string is returned.
                break;
            }
            return ship;
        }

        /// <summary>
        /// Returns base quests of the group that carry all the given tags, with options to skip
        /// used quests or to keep only those flagged AlwaysHasData.
        /// </summary>
        public List<string> GetBaseQuests (string group, string[] tags, bool unusedOnly = true, bool alwaysHasData = false)
        {
            LoadRecipes();
            var list = new List<string> ();
            // Only quests with recipe entries are looked at, which means unassigned or active ones
            // that survived the DLC filter.
            foreach (var questRecipePair in _questRecipes) {
                var quest = questRecipePair.Key;
                // Variation quests have no key in _questVariations, so this check keeps base
                // quests only.
                if (!_questVariations.ContainsKey (quest) || QuestTracker.GetQuestGroup (quest) != group) {
                    continue;
                }

                if (unusedOnly) {
                    // "Used" is set for a whole family by PickUnusedQuest and MarkQuestUsed, so a
                    // used base quest hides all its variations here.
                    if (DialogueLua.GetQuestField (quest, "Used").AsBool) {
                        continue;
                    }
                }

                if (alwaysHasData) {
                    if (!DialogueLua.GetQuestField (quest, "AlwaysHasData").AsBool) {
                        continue;
                    }
                }

                // Tags are split on commas and spaces and compared case-sensitively. For example,
                // "combat, rescue" gives ["combat","rescue"]; the request {"rescue"} matches,
                // {"rescue","loot"} does not, and an empty request matches every quest.
                var listTags = DialogueLua.GetQuestField (quest, "Tags").AsString.Split (new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                var match = true;
                foreach (var tag in tags) {
                    if (System.Array.IndexOf (listTags, tag) == -1) {
                        match = false;
                        break;
                    }
                }
                if (match) {
                    list.Add (quest);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null when no unused base quest matches; otherwise it returns a base quest or one
        /// of its variations.
        /// </summary>
        public string PickUnusedQuest (string group, string[] tags, bool alwaysHasData = false)
        {
            LoadRecipes();
            string chosenQuest = null;
            var list = GetBaseQuests (group, tags, true, alwaysHasData);
            if (list.Count > 0) {
                // A base quest is picked first and then one member of its family, each uniformly.
                // A base with two variations gives each of the three quests a one-in-three chance.
                var randomBase = list[Random.Range(0, list.Count)];
                var vars = _questVariations[randomBase];
                chosenQuest = vars[Random.Range (0, vars.Count)];
                // The whole family is marked used, so no later pick can return any member of it.
                foreach (var variation in vars) {
                    DialogueLua.SetQuestField (variation, "Used", true);
                }
            }
            return chosenQuest;
        }

        public void MarkQuestUsed (string quest)
        {
            LoadRecipes();
            // Marks every family whose list contains the quest, matched exactly; a base quest is
            // in its own list, so passing a base works as well.
            foreach (var baseTemplate in _questVariations.Keys) {
                if (_questVariations[baseTemplate].Contains (quest)) {
                    foreach (var variation in _questVariations[baseTemplate]) {
                        DialogueLua.SetQuestField (variation, "Used", true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a template entry of the Dialogue System's Lua Item table into a new entry under a
        /// free numbered name and returns that name, or null when the template is missing.
        /// </summary>
        public string InstantiateTemplateQuest (string quest)
        {
            // The Item table is fetched through Lua so the copy is written straight into the live
            // database.
            var itemTable = Lua.Run ("return Item").AsTable;
            var tableName = DialogueLua.StringToTableIndex (quest);

            var template = itemTable.luaTable.GetValue (tableName) as Language.Lua.LuaTable;
            if (template == null) {
                return null;
            }

            var detinstantiated = new Language.Lua.LuaTable ();
            // Each key and value is rebuilt through CopyValue, so strings, numbers and booleans
            // are carried over and any other value becomes nil.
            foreach (var kv in template.KeyValuePairs) {
                detinstantiated.SetKeyValue (CopyValue (kv.Key), CopyValue (kv.Value));
            }

            // The copy has its Template field set to nil, and BaseQuest records the table index it
            // came from.
            detinstantiated.SetNameValue ("Template", Language.Lua.LuaNil.Nil);
            detinstantiated.SetNameValue ("BaseQuest", new Language.Lua.LuaString (tableName));
            var i = 0;
            string questName = null;
            // Looks for the first free numeric suffix. If Rescue_0 exists and Rescue_1 does not,
            // the new entry is named Rescue_1.
            while (true) {
                questName = string.Format ("{0}_{1}", tableName, i);
                if (itemTable.luaTable.GetValue (questName) == Language.Lua.LuaNil.Nil) {
                    break;
                }
                i++;
            }
            detinstantiated.SetNameValue ("Name", new Language.Lua.LuaString (questName));

            // The new table is stored under its name, and the same name is written inside it as
            // Name.
            itemTable.luaTable.SetNameValue (questName, detinstantiated);
            return questName;
        }

        /// <summary>
        /// Makes a new Lua value from a converted CLR object: strings become new LuaStrings, ints,
        /// floats and doubles all become double LuaNumbers, booleans become LuaBooleans, and
        /// anything else becomes nil.
        /// </summary>
        Language.Lua.LuaValue CopyValue (Language.Lua.LuaValue other)
        {
            Language.Lua.LuaValue next = Language.Lua.LuaNil.Nil;
            var value = Language.Lua.LuaInterpreterExtensions.LuaValueToObject (other);
            if (value is string)
            {
                next = new Language.Lua.LuaString (string.Copy (value as string));
            }
            else if (value is double || value is float || value is int)
            {
                next = new Language.Lua.LuaNumber (System.Convert.ToDouble (value));
            }
            else if (value is bool)
            {
                next = Language.Lua.LuaBoolean.From ((bool)value);
            }
            return next;
        }

        /// <summary>
        /// Returns false as soon as one quest's generation fails; quests without a recipe are only
        /// logged and skipped.
        /// </summary>
        public bool PlaceQuests (Map map, ShipGraph graph, SavedShipInfo shipInfo, ShipParameters shipParameters)
        {
            LoadRecipes();

            // No saved ship info and no recipe paths means there is nothing to place, which counts
            // as success.
            if (shipInfo == null
                && (shipParameters.QuestRecipePaths == null || shipParameters.QuestRecipePaths.Length == 0)
            ) {
                return true;
            }

            // Quests from saved ship info take priority over the recipe paths in the ship
            // parameters.
            if (shipInfo != null && shipInfo.Quests != null) {
                foreach (var quest in shipInfo.Quests) {
                    Debug.Log("trying to generate content for Quest " + quest);
                    if (!_questRecipes.ContainsKey(quest) || _questRecipes[quest] == null) {
                        Debug.LogError("Quest recipe not found for quest " + quest);
                        continue;
                    }
                    var recipe = _questRecipes[quest];
                    if (!GenerateContent(map, graph, shipParameters, quest, recipe)) {
                        return false;
                    }
                    Debug.Log ("quest generated: " + quest);
                }
            } else if (shipParameters.QuestRecipePaths != null && shipParameters.QuestRecipePaths.Length != 0) {
                // In this branch the asset path itself becomes the quest name for the run.
                foreach (var recipePath in shipParameters.QuestRecipePaths) {
                    var recipe = AssetPathAttribute.AssetPath.Load<TextAsset>(recipePath);
                    Debug.Log("trying to generate content for quest " + recipePath);
                    if (!GenerateContent(map, graph, shipParameters, recipePath, recipe)) {
                        return false;
                    }
                }
            } else {
                // Reached when ship info exists but holds no quest list and there are no recipe
                // paths.
                return false;
            }

            return true;
        }

        public bool GenerateContent (Map map, ShipGraph graph, ShipParameters shipParameters, string quest, TextAsset recipe)
        {
            // Quest fields are read and written through DialogueLua, so the database is loaded
            // first if there isn't one yet.
            if (!Database.HasInstance ()) {
                DatabaseManager.Load (false);
            }
            LoadRecipes();

            // Every run starts with fresh per-tile lists; content from an earlier run has already
            // been finalized onto its tiles.
            _map = map;
            _graph = graph;
            _ship = shipParameters;
            _currentQuest = quest;
            _contentTile = null;
            _previousContentTitle = null;
            _contentData = new List<TileContentData> ();
            _enemyTemplatePaths = new List<List<string>>{};
            _lootIds = new List<string>();
            _lootParameters = new List<LootSpawnParameters>();
            _panda = GetComponent<PandaBehaviour> ();
            // The recipe becomes the tree's only script, with a matching single-entry source info
            // array, before Apply and Compile build the tree.
            _panda.scripts = new[]{recipe};
            _panda.sourceInfos = new[]{new BehaviourTree.InspectorGuiData()};
            _panda.Apply ();
            _panda.Compile ();
            // Manual ticking lets only the loop below advance the tree, so the whole recipe runs
            // inside this call and the [Task] methods are invoked from Tick.
            _panda.tickOn = BehaviourTree.UpdateOrder.Manual;
            _panda.enabled = true;
            while (_panda.status != Status.Succeeded && _panda.status != Status.Failed) {
                _panda.Tick();
            }
            
            // On failure the pending content of the last tile is not written, although tiles
            // finalized earlier in the run keep theirs.
            if (_panda.status != Status.Succeeded) {
                Debug.Log ("Quest content generation failed");
                return false;
            }
            // The last location's collected content is written here, because no later location
            // change would do it.
            FinalizeTile ();
            return true;
        }

        /// <summary>
        /// Does nothing without a content tile. The lists are not cleared here; the location tasks
        /// clear them after finalizing.
        /// </summary>
        private void FinalizeTile ()
        {
            if (_contentTile != null) {
                if (_enemyTemplatePaths.Count > 0) {
                    var enemySpawnData = new EnemySpawnData();
                    // Wave lists map in order. Enemy "a", AddEnemySpawn, Enemy "b" gives
                    // [[a],[b]], so UnitTemplatePaths is [a] and ExtraSpawnTemplatePaths is [[b]].
                    enemySpawnData.UnitTemplatePaths = _enemyTemplatePaths[0].ToArray();
                    if (_enemyTemplatePaths.Count > 1) {
                        enemySpawnData.ExtraSpawnTemplatePaths = new List<string[]>();
                        for (int i = 1; i < _enemyTemplatePaths.Count; i++) {
                            enemySpawnData.ExtraSpawnTemplatePaths.Add(_enemyTemplatePaths[i].ToArray());
                        }
                    }
                    if (_autoAdvanceWaves) {
                        enemySpawnData.AutoAdvanceWaves = true;
                    }
                    _contentData.Add(enemySpawnData);
                }
                if (_lootIds.Count > 0) {
                    // Collected loot ids become a separate LootSpawnData added after the enemy
                    // data.
                    var lootData = new LootSpawnData();
                    lootData.LootIds = _lootIds.ToArray();
                    _contentData.Add(lootData);
                }
                if (_lootParameters.Count > 0) {
                    // Roll parameters go to the first LootSpawnData in the list, which is the one
                    // from LootSpawn when that task ran; RollItem and RollMod already require such
                    // data before they add parameters.
                    var lootData = _contentData.Find(t => t is LootSpawnData) as LootSpawnData;
                    if (lootData != null) {
                        lootData.GenerateParameters = new List<LootSpawnParameters>(_lootParameters);
                    }
                }
                // The tile's ContentData is replaced, not appended to, and only when something was
                // collected; NPCLocation preloads the existing entries so they survive.
                if (_contentData.Count > 0) {
                    _contentTile.ContentData = _contentData.ToArray();
                }
                // Remembered for a later "previous" location in the same run.
                _previousContentTitle = _contentTile.ContentTitle;
                // In play mode with no ship graph, the contents are built on the live map view and
                // initialized right away.
                if (Application.isPlaying && _graph == null) {
                    GameManager.Instance.MapView.CreateTileContents(_contentTile, null);
                    foreach (TileContents content in _contentTile.Contents) {
                        content.Initialize();
                    }
                }
            }
        }

        /// <summary>
        /// A tile must pass two filters: map distance inside [min, max] inclusive, then a found
        /// path whose Count is strictly between min and max.
        /// </summary>
        private List<MapTile> GetTilesWithinPathDistance (MapTile origin, int distanceMin, int distanceMax)
        {
            var pathfinder = new TileMapPathfinder (_map);
            var path = new List<MapTile> ();
            var list = new List<MapTile> ();
            var tilesInDistanceRange = _map.Tiles.Where (t => _map.Distance (origin.Position, t.Position) >= distanceMin && _map.Distance (origin.Position, t.Position) <= distanceMax);
            foreach (var tile in tilesInDistanceRange.ToArray ()) {
                if (tile == origin) {
                    continue;
                }
                if (!pathfinder.FindPath (origin, tile, path, PathFinderOptions.NoRestrictions)) {
                    continue;
                }
                // The strict bounds pair with ParseOffset's widening: "3" becomes (2, 4), so only
                // a path Count of 3 passes.
                if (path.Count <= distanceMin || path.Count >= distanceMax) {
                    continue;
                }
                list.Add (tile);
            }

            return list;
        }

        /// <summary>
        /// A null content type matches tiles with no content title; otherwise the tile must hold
        /// data of that type.
        /// </summary>
        private bool MatchContents (MapTile tile, System.Type content)
        {
            if (content == null) {
                return string.IsNullOrEmpty (tile.ContentTitle);
            }
            return tile.GetContentData (content) != null;
        }

        /// <summary>
        /// Reads a distance text into bounds that callers compare strictly. The defaults 0 and
        /// 1000000 mean no constraint, and text that fits no form keeps them and still returns
        /// true.
        /// </summary>
        private bool ParseOffset (string offset, out int distanceMin, out int distanceMax)
        {
            distanceMin = 0;
            distanceMax = 1000000;
            if (string.IsNullOrEmpty(offset)) {
                return true;
            }

            // "<N" sets only the upper bound: "<4" gives (0, 4).
            if (offset.StartsWith("<")) {
                offset = offset.Substring (1);
                if (!int.TryParse (offset, out distanceMax)) {
                    Debug.LogError ("Invalid offset: " + offset);
                    return false;
                }
            } else if (offset.StartsWith(">")) {
                offset = offset.Substring (1);
                if (!int.TryParse (offset, out distanceMin)) {
                    Debug.LogError ("Invalid offset: " + offset);
                    return false;
                }
            } else {
                // The range form is found anywhere in the text, since the pattern isn't anchored.
                var match = new Regex(@"(\d+)-(\d+)").Match(offset);
                if (match.Success) {
                    if (!int.TryParse (match.Groups[1].Value, out distanceMin) || !int.TryParse (match.Groups[2].Value, out distanceMax)) {
                        Debug.LogError ("Invalid offset: " + offset);
                        return false;
                    }
                    // Both ends widen by one so the strict comparisons include them: "2-4" gives
                    // (1, 5), which accepts lengths 2, 3 and 4.
                    distanceMin = distanceMin - 1;
                    distanceMax = distanceMax + 1;
                } else {
                    if (int.TryParse (offset, out distanceMin)) {
                        // A single number N gives (N-1, N+1), which accepts only N.
                        distanceMax = distanceMin + 1;
                        distanceMin = distanceMin - 1;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The offset holds a distance and an optional content type, such as "3, enemy"; the chosen
        /// tile must sit at that distance from matching content.
        /// </summary>
        private MapTile PickRandomTile (string offset, bool unlockedOnly)
        {
            var split = offset.Split (new char[]{ ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var distanceMin = 0;
            var distanceMax = 1000000;
            var targetMatches = true;
            if (split.Length > 0) {
                if (!ParseOffset (split[0], out distanceMin, out distanceMax)) {
                    return null;
                }
                // ">N" changes meaning here: the bounds become (0, N) and the tile is accepted
                // only when no matching content lies within that range. ">3" therefore picks a
                // tile with no matching content nearer than 3.
                if (split[0].StartsWith (">")) {
                    distanceMax = distanceMin;
                    distanceMin = 0;
                    targetMatches = false;
                }
            }
            System.Type targetContent = null;
            if (split.Length > 1) {
                // Only "enemy", "npc" and "loot" set a type; any other text leaves it null, and
                // then any tile with a content title counts as matching.
                if (split[1] == "enemy") {
                    targetContent = typeof(EnemySpawnData);
                } else if (split[1] == "npc") {
                    targetContent = typeof(TileNPCData);
                } else if (split[1] == "loot") {
                    targetContent = typeof(LootSpawnData);
                }
            }
            var useTiles = new List<MapTile>();
            if (unlockedOnly) {
                // Unlocked tiles come from the GridShipGenerator on the same object.
                useTiles = GetComponent<GridShipGenerator>().GetCurrentlyUnlockedTiles();
            } else {
                useTiles = _map.Tiles;
            }

            MapTile chosen = null;
            bool found = false;
            int limit = 1000;
            // Makes up to 1000 random draws, then gives up and returns null.
            while (!found && limit-- > 0) {
                chosen = useTiles[Random.Range(0, useTiles.Count)];
                // Landing tiles and tiles that already have a content title are never chosen.
                if (chosen.GetContentData<LandingTileData> () != null || !string.IsNullOrEmpty (chosen.ContentTitle)) {
                    continue;
                }
                // With no distance constraint, the first free tile drawn is taken without checking
                // nearby content.
                if (distanceMin == 0 && distanceMax == 1000000) {
                    found = true;
                    break;
                }

                var tiles = GetTilesWithinPathDistance (chosen, distanceMin, distanceMax);
                var contentMatches = false;
                if (targetContent == null) {
                    if (tiles.Exists (t => !string.IsNullOrEmpty (t.ContentTitle))) {
                        contentMatches = true;
                    }
                } else {
                    if (tiles.Exists (t => MatchContents (t, targetContent))) {
                        contentMatches = true;
                    }
                }
                // targetMatches is true unless the ">" form was used, so the tile is accepted when
                // matching content is present, or, for ">", when it is absent.
                if (targetMatches == contentMatches) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return null;
            }
            return chosen;
        }

        private MapTile PickTileWithOrigin (MapTile origin, bool unlockedOnly, int distanceMin, int distanceMax)
        {
            var pathfinder = new TileMapPathfinder (_map);
            var path = new List<MapTile> ();
            var useTiles = new List<MapTile>();
            if (unlockedOnly) {
                useTiles = GetComponent<GridShipGenerator>().GetCurrentlyUnlockedTiles();
            } else {
                useTiles = _map.Tiles;
            }

            // Candidates exclude the origin and titled tiles and need a path whose Count lies
            // strictly between the bounds; one path list is shared, so it is cleared for each
            // candidate.
            var possibles = useTiles.Where (t => {
                if (t == origin || !string.IsNullOrEmpty (t.ContentTitle)) {
                    return false;
                }
                path.Clear ();
                if (!pathfinder.FindPath (origin, t, path, PathFinderOptions.NoRestrictions)) {
                    return false;
                }
                return path.Count > 0 && path.Count > distanceMin && path.Count < distanceMax;
            }).ToArray();
            if (possibles.Length == 0) {
                Debug.LogWarning("Couldn't find a tile; origin = " + origin.Position + ", distanceMin = " + distanceMin + ", distanceMax = " + distanceMax);
                return null;
            }
            // One of all valid candidates is picked uniformly.
            return possibles[Random.Range(0, possibles.Length)];
        }

        private MapTile PickRandomNodeTile (ShipGraphNode node)
        {
            // Only tiles of the node's piece that are neither locked nor already holding content
            // data qualify.
            var possibles = node.piece.Tiles.Select (pt => _map.GetTile (pt.Position)).Where (t => !t.HasStatus (MapTile.StatusFlags.Locked) && !t.HasContentData ()).ToArray ();
            if (possibles.Length == 0) {
                return null;
            }
            return possibles[Random.Range(0, possibles.Length)];
        }

        // -------------------------------BEHAVIORS AND CONDITIONS-------------------------------

        // TRANSFORMS

        [Task]
        private bool SetLocation (string location, string offset)
        {
            // Sets the tile later tasks fill. Pending content for the previous tile is written
            // first, then all per-tile state is reset. The location is "landing", "end", "random",
            // "habitation", "player", "previous", a graph node name or a tile's content title; the
            // offset is a ParseOffset distance, optionally prefixed with "unlocked:".
            if (HasPendingContent) {
                FinalizeTile ();
            }
            _contentTile = null;
            _contentData.Clear ();
            _enemySpawnIndex = 0;
            _enemyTemplatePaths.Clear ();

            _autoAdvanceWaves = false;
            _lootIds.Clear();
            _lootParameters.Clear();

            var useOffset = offset;
            var unlockedOnly = false;
            // "unlocked:" has nine characters, so "unlocked:2-4" leaves "2-4" and limits picks to
            // unlocked tiles.
            if (useOffset.StartsWith("unlocked:", System.StringComparison.OrdinalIgnoreCase)) {
                unlockedOnly = true;
                useOffset = offset.Substring (9);
            }

            MapTile origin = null;
            if (location.Equals ("landing", System.StringComparison.OrdinalIgnoreCase)) {
                // The first landing tile is the origin.
                origin = _map.GetLandingTiles () [0];
            } else if (location.Equals ("end", System.StringComparison.OrdinalIgnoreCase)) {
                // "end" tries up to 1000 random tiles of the end node's piece until one has a path
                // from the first landing tile.
                var tiles = _graph.EndNode.piece.Tiles;
                int limit = 1000;
                while (origin == null && limit-- > 0) {
                    origin = _map.GetTile (tiles[Random.Range(0, tiles.Length)].Position);
                    var pathfinder = new TileMapPathfinder (_map);
                    var path = new List<MapTile> ();
                    if (!pathfinder.FindPath (_map.GetLandingTiles () [0], origin, path, PathFinderOptions.NoRestrictions)) {
                        origin = null;
                    }
                }
                Debug.Log("end " + origin);
                if (origin == null) {
                    Debug.LogError ("Couldn't find tile with end origin, offset = " + offset);
                    return false;
                }
            } else if (location.Equals ("random", System.StringComparison.OrdinalIgnoreCase)) {
                // "random" skips the origin logic entirely; the offset follows PickRandomTile's
                // rules, including the reversed ">" meaning.
                _contentTile = PickRandomTile (useOffset, unlockedOnly);
                return _contentTile != null;
            } else if (location.Equals ("habitation", System.StringComparison.OrdinalIgnoreCase)) {
                origin = HabitationOrigin;
            } else if (location.Equals ("player", System.StringComparison.OrdinalIgnoreCase)) {
                origin = GameManager.Player.CurrentTile;
            } else if (location.Equals("previous")) {
                if (_previousContentTitle == null) {
                    Debug.Log ("No previous content set");
                    return false;
                }
                origin = _map.Tiles.FirstOrDefault (t => t.ContentTitle == _previousContentTitle);
                if (origin == null) {
                    Debug.Log ("Couldn't find previous content tile: " + _previousContentTitle);
                    return false;
                }
            } else {
                // Any other text is tried first as a graph node name, ignoring case, giving a free
                // tile in that node; it then falls back to the tile whose ContentTitle equals it.
                ShipGraphNode node = null;
                if (_graph != null) {
                    node = _graph.Nodes.FirstOrDefault (n => n.name != null && n.name.Equals (location, System.StringComparison.OrdinalIgnoreCase));
                }
                
                if (node != null) {
                    origin = PickRandomNodeTile (node);
                    if (origin == null) {
                        Debug.Log ("No space for origin in locked node: " + location);
                        return false;
                    }
                } else {
                    origin = _map.Tiles.FirstOrDefault (t => t.ContentTitle == location);
                    if (origin == null) {
                        Debug.Log ("Couldn't find named tile: " + location);
                        return false;
                    }
                }
            }
            var distanceMin = 0;
            var distanceMax = 1000000;
            // Here ">" keeps its plain meaning, unlike in PickRandomTile: "habitation", ">5" seeks
            // a tile more than 5 path steps from the origin.
            if (!ParseOffset (useOffset, out distanceMin, out distanceMax)) {
                return false;
            }
            // With no constraint, a non-null origin becomes the content tile itself. With
            // "habitation", "3" the bounds are (2, 4), so a free tile at path Count 3 is picked.
            if (distanceMin == 0 && distanceMax == 1000000 && origin != null) {
                _contentTile = origin;
                return true;
            }
            _contentTile = PickTileWithOrigin (origin, unlockedOnly, distanceMin, distanceMax);
            return _contentTile != null;
        }

        [Task]
        private bool NPCLocation (string npcName)
        {
            // Targets an existing tile found by title. Its current ContentData is loaded into the
            // pending list, so FinalizeTile writes it back along with new entries, and the enemy
            // and loot lists start empty.
            _contentTile = _map.Tiles.FirstOrDefault (t => t.ContentTitle == npcName);
            if (_contentTile == null) {
                Debug.LogError ("Couldn't find named NPC tile: " + npcName);
                return false;
            }
            _contentData.Clear ();
            _contentData.AddRange (_contentTile.ContentData);
            _enemySpawnIndex = 0;
            _enemyTemplatePaths.Clear ();

            _lootIds.Clear();
            _lootParameters.Clear();
            return true;
        }

        [Task]
        private bool SetTileLocked (string lockId)
        {
            if (_contentTile == null) {
                return false;
            }
        
            // The lock id is added to the tile's tags, and the Locked flag is set on the tile at
            // once rather than at finalize.
            var tagList = new List<string> (_contentTile.Tags);
            tagList.Add (lockId);
            _contentTile.Tags = tagList.ToArray ();
            _contentTile.SetStatusFlag (MapTile.StatusFlags.Locked, true);

            return true;
        }

        [Task]
        private bool SetLockedLocation (string sectionName, string preferredDistance)
        {
            // Locks a reachable graph node for the section and puts the content tile in it, after
            // finalizing the previous tile and resetting per-tile state. The start node itself is
            // never used.
            if (HasPendingContent) {
                FinalizeTile ();
            }
            _contentTile = null;
            _contentData.Clear ();
            _enemySpawnIndex = 0;
            _enemyTemplatePaths.Clear ();

            _lootIds.Clear();
            _lootParameters.Clear();

            var nodes = _graph.GetReachableNodes (_graph.StartNode).ToList ();
            nodes.Remove (_graph.StartNode);
            // "near" orders nodes by rising shortest-path length from the start node, and "far" by
            // falling length; the paths are recomputed on each comparison.
            if (preferredDistance.Equals ("near", System.StringComparison.OrdinalIgnoreCase)) {
                nodes.Sort ((ShipGraphNode a, ShipGraphNode b) => {
                    var pathToA = _graph.ShortestPath (_graph.StartNode, a, true, null);
                    var pathToB = _graph.ShortestPath (_graph.StartNode, b, true, null);
                    return pathToA.Count.CompareTo (pathToB.Count);
                });
            } else if (preferredDistance.Equals ("far", System.StringComparison.OrdinalIgnoreCase)) {
                nodes.Sort ((ShipGraphNode a, ShipGraphNode b) => {
                    var pathToA = _graph.ShortestPath (_graph.StartNode, a, true, null);
                    var pathToB = _graph.ShortestPath (_graph.StartNode, b, true, null);
                    return pathToB.Count.CompareTo (pathToA.Count);
                });
            } else {
                // Any other preference shuffles the nodes with a Fisher-Yates shuffle, so each
                // order is equally likely.
                System.Random rng = new System.Random();  
                int n = nodes.Count;  
                while (n > 1) {  
                    n--;  
                    int k = rng.Next(n + 1);  
                    ShipGraphNode value = nodes[k];  
                    nodes[k] = nodes[n];  
                    nodes[n] = value;  
                }  
            }

            var generator = GetComponent<GridShipGenerator>();
            foreach (var node in nodes) {
                // The first node the generator agrees to lock is used. The task succeeds even if
                // that node has no free tile, in which case the content tile stays null and later
                // tile tasks fail.
                if (generator.LockNode (node, sectionName)) {
                    _contentTile = PickRandomNodeTile (node);
                    return true;
                }
            }
            return false;
        }

        [Task]
        private bool GenericConsole (string lockId)
        {
            // Pending content data is written first, and only the _contentData count is checked
            // here; the console is then created directly on the tile, using its lock id and the
            // tile's title.
            if (_contentData.Count > 0) {
                FinalizeTile ();
            }
            if (_contentTile == null) {
                return false;
            }

            ShipContentGenerator.CreateGenericConsole (_contentTile, lockId, _contentTile.ContentTitle);

            return true;
        }

        [Task]
        private bool TileContent (string title)
        {
            if (_contentTile == null) {
                return false;
            }

            // Makes the title unique across the map by adding a counter: if "Cache" and "Cache1"
            // are taken, the tile gets "Cache2".
            var i = 1;
            var unique = false;
            var newTitle = title;
            while (!unique) {
                var conflicting = _map.Tiles.FirstOrDefault (t => t.ContentTitle == newTitle);
                if (conflicting == null) {
                    unique = true;
                } else {
                    newTitle = string.Format ("{0}{1}", title, i++);
                }
            }
            _contentTile.ContentTitle = newTitle;
            return true;
        }

        [Task]
        private bool SetTileTag (string tagName)
        {
            if (_contentTile == null) {
                return false;
            }
            // Replaces all of the tile's tags with this single tag, while SetTileLocked appends to
            // them.
            _contentTile.Tags = new[] { tagName };
            return true;
        }

        [Task]
        private bool DisplayName (string title)
        {
            if (_contentTile == null) {
                return false;
            }
            // Set on the tile directly, not through the pending list.
            _contentTile.DisplayName = title;
            return true;
        }

        [Task]
        private bool Encounter (string conversationTitle, bool allowMultipleVisits)
        {
            if (_contentTile == null) {
                return false;
            }
            // Each call adds another encounter entry. The current quest is stored under the
            // "Quest" dialogue variable of the encounter.
            var encounterData = new EncounterTileData ();
            encounterData.ConversationTitle = conversationTitle;
            _contentData.Add (encounterData);
            encounterData.DialogueVariables["Quest"] = _currentQuest;

            return true;
        }

        [Task]
        private bool Encounter (string conversationTitle, bool allowMultipleVisits, bool hideMapDetails)
        {
            if (_contentTile == null) {
                return false;
            }
            // Same as the two-argument form, but also sets HideMapDetails on the encounter.
            var encounterData = new EncounterTileData();
            encounterData.ConversationTitle = conversationTitle;
            encounterData.HideMapDetails = hideMapDetails;
            encounterData.DialogueVariables["Quest"] = _currentQuest;
            _contentData.Add (encounterData);
            return true;
        }

        [Task]
        private bool StickyEncounter (string conversationTitle, bool allowMultipleVisits)
        {
            if (_contentTile == null) {
                return false;
            }
            // The encounter is marked DontDeleteAfterCombat; otherwise it matches the two-argument
            // Encounter.
            var encounterData = new EncounterTileData ();
            encounterData.ConversationTitle = conversationTitle;
            encounterData.DontDeleteAfterCombat = true;
            _contentData.Add (encounterData);
            encounterData.DialogueVariables["Quest"] = _currentQuest;

            return true;
        }

        [Task]
        private bool TileIcon (string iconType, string unexploredIconType)
        {
            if (_contentTile == null) {
                return false;
            }
            // A tile keeps one pending icon entry, and later calls overwrite it. Enum.Parse is
            // case-sensitive and throws on an unknown icon name.
            var iconData = _contentData.Find (d => d is TileIconData) as TileIconData;
            if (iconData == null) {
                iconData = new TileIconData {
                    MapIconType = (MapIconType)System.Enum.Parse (typeof(MapIconType), iconType),
                    UnexploredIconType = (MapIconType)System.Enum.Parse (typeof(MapIconType), unexploredIconType)
                };
                _contentData.Add (iconData);
            } else {
                iconData.MapIconType = (MapIconType)System.Enum.Parse (typeof(MapIconType), iconType);
                iconData.UnexploredIconType = (MapIconType)System.Enum.Parse (typeof(MapIconType), unexploredIconType);
            }
            return true;
        }

        [Task]
        private bool TileNPC (string npcPrefabName, string buttonText)
        {
            if (_contentTile == null) {
                return false;
            }
            // A tile keeps one pending NPC entry. Each call appends another template path, and the
            // button text is taken only from the call that creates the entry.
            var npcData = _contentData.Find (d => d is TileNPCData) as TileNPCData;
            if (npcData == null) {
                npcData = new TileNPCData {
                    UnitTemplatePaths = new string [0],
                    ButtonText = buttonText
                };
                _contentData.Add (npcData);
            }
            var paths = new List<string>();
            paths.AddRange(npcData.UnitTemplatePaths);
            paths.Add(System.IO.Path.Combine(UnitTemplatePath, npcPrefabName + ".prefab"));
            npcData.UnitTemplatePaths = paths.ToArray();
            return true;
        }

        [Task]
        private bool AddEnemySpawn ()
        {
            if (_contentTile == null) {
                return false;
            }
            // Starts a new wave and makes later enemies go into it. Called on an empty list it
            // first adds wave 0, giving [[],[]] with index 1; after Enemy "a" it gives [[a],[]].
            if (_enemyTemplatePaths.Count == 0) {
                _enemyTemplatePaths.Add (new List<string>{ });
            }
            _enemySpawnIndex++;
            _enemyTemplatePaths.Add (new List<string>{ });

            return true;
        }

        [Task]
        private bool AutoAdvanceWaves ()
        {
            if (_contentTile == null) {
                return false;
            }
            _autoAdvanceWaves = true;

            return true;
        }

        [Task]
        private bool Enemy (string enemyPrefabName)
        {
            if (_contentTile == null) {
                return false;
            }
            // Wave 0 is created on demand, so Enemy works without AddEnemySpawn and fills the main
            // spawn.
            if (_enemyTemplatePaths.Count == 0) {
                _enemyTemplatePaths.Add (new List<string>{ });
            }
            _enemyTemplatePaths [_enemySpawnIndex].Add (System.IO.Path.Combine (UnitTemplatePath, enemyPrefabName + ".prefab"));

            return true;
        }

        [Task]
        private bool RandomEnemySpawn (bool addConversation)
        {
            if (_contentTile == null) {
                return false;
            }
            var enemySpawnGenerator = new EnemySpawnGenerator (_map, _graph);
            // The spawn is generated for the ship level; its enemies join the current wave from
            // the "Enemies/" subfolder.
            var spawn = enemySpawnGenerator.CreateEnemySpawn (_ship.ShipLevel, null, _ship, true);

            // The spawn's own conversation is attached only when asked for.
            if (addConversation) {
                var encounterData = new EncounterTileData ();
                encounterData.ConversationTitle = spawn.conversationTitle;
                _contentData.Add (encounterData);
            }

            foreach (var enemy in spawn.enemies) {
                if (_enemyTemplatePaths.Count == 0) {
                    _enemyTemplatePaths.Add (new List<string>{ });
                }
                _enemyTemplatePaths [_enemySpawnIndex].Add (System.IO.Path.Combine (UnitTemplatePath, "Enemies/" + enemy.name + ".prefab"));
            }

            return true;
        }

        [Task]
        private bool SetEnemyType (string behaviour, int moveTurnCost, int patrolLength)
        {
            if (_contentTile == null) {
                return false;
            }
            // Needs at least one wave list, so Enemy or a spawn task must run before this one.
            if (_enemyTemplatePaths.Count == 0) {
                Debug.LogError ("No enemies added for MovingEnemy");
                return false;
            }

            MovingEnemy.BehaviourType type = MovingEnemy.BehaviourType.Static;
            // The behaviour is matched by prefix, ignoring case; text that matches none stays
            // Static and adds no data.
            if (behaviour.StartsWith("guarding", System.StringComparison.OrdinalIgnoreCase)) {
                type = MovingEnemy.BehaviourType.Guarding;
            } else if (behaviour.StartsWith("patrolling", System.StringComparison.OrdinalIgnoreCase)) {
                type = MovingEnemy.BehaviourType.Patrolling;
            } else if (behaviour.StartsWith("roaming", System.StringComparison.OrdinalIgnoreCase)) {
                type = MovingEnemy.BehaviourType.Roaming;
            }
            if (type != MovingEnemy.BehaviourType.Static) {
                var enemyData = new MovingEnemyData {
                    MoveTurnCost = moveTurnCost,
                    PatrolLength = patrolLength,
                    BehaviourType = type
                };
                _contentData.Add(enemyData);
                // Every entry already stored on the tile gets the map's current movable id, and
                // the serial then advances so the next moving group gets a different id.
                foreach (var content in _contentTile.ContentData) {
                    content.MovableObjectId = _map.MovableIdSerial;
                }
                _map.MovableIdSerial++;
            }

            return true;
        }

        [Task]
        private bool EnemySpawn (string tableName, bool addConversation)
        {
            if (_contentTile == null) {
                return false;
            }
            var enemySpawnGenerator = new EnemySpawnGenerator (_map, _graph);
            // Enemies come from the named table; a null result fails the task and adds nothing.
            var spawn = enemySpawnGenerator.CreateSpawnFromTable (tableName);
            if (spawn == null) {
                return false;
            }

            if (addConversation) {
                var encounterData = new EncounterTileData ();
                encounterData.ConversationTitle = spawn.conversationTitle;
                _contentData.Add (encounterData);
            }

            foreach (var enemy in spawn.enemies) {
                if (_enemyTemplatePaths.Count == 0) {
                    _enemyTemplatePaths.Add (new List<string>{ });
                }
                _enemyTemplatePaths [_enemySpawnIndex].Add (System.IO.Path.Combine (UnitTemplatePath, "Enemies/" + enemy.name + ".prefab"));
            }

            return true;
        }

        [Task]
        private bool StartConversationAfterCombat (string conversationName, string npcTemplate)
        {
            if (_contentTile == null) {
                return false;
            }

            var startingConversationData = new StartConversationAfterCombatData ();
            startingConversationData.ConversationTitle = conversationName;
            // An empty NPC template leaves NPCTemplate unset.
            if (!string.IsNullOrEmpty (npcTemplate)) {
                startingConversationData.NPCTemplate = System.IO.Path.Combine (UnitTemplatePath, npcTemplate + ".prefab");
            }

            _contentData.Add (startingConversationData);
            return true;
        }

        [Task]
        private bool StartConversationAfterRetreat (string conversationName, string npcTemplate)
        {
            if (_contentTile == null) {
                return false;
            }

            // Uses the same data type as the combat variant, with StartAfterRetreat set.
            var startingConversationData = new StartConversationAfterCombatData ();
            startingConversationData.ConversationTitle = conversationName;
            if (!string.IsNullOrEmpty (npcTemplate)) {
                startingConversationData.NPCTemplate = System.IO.Path.Combine (UnitTemplatePath, npcTemplate + ".prefab");
            }
            startingConversationData.StartAfterRetreat = true;

            _contentData.Add (startingConversationData);
            return true;
        }

        [Task]
        private bool Loot (string lootIdOrName)
        {
            if (_contentTile == null) {
                return false;
            }
            // Takes an item id or name. An unknown item is logged, but the task still succeeds so
            // the recipe goes on.
            var itemId = InventoryItem.GetItemId(lootIdOrName);
            if (itemId != null) {
                _lootIds.Add(itemId);
            } else {
                Debug.LogError("Item not found: " + lootIdOrName);
            }
            return true;
        }

        [Task]
        private bool LootSpawn (bool searchable)
        {
            if (_contentTile == null) {
                return false;
            }

            // Searchable data is optional, while a LootSpawnData with auto generation is always
            // added; RollItem and RollMod need this entry before they can run.
            if (searchable) {
                var searchableData = ShipContentGenerator.CreateSearchableLoot (_contentTile);
                _contentData.Add (searchableData);
            }
            var lootData = new LootSpawnData { AutoGenerateLoot = true };
            _contentData.Add (lootData);

            return true;
        }

        [Task]
        private bool RollItem (string tableOrItemName, int overrideShipLevel)
        {
            // LootSpawn must have run for this tile first, because RollItem needs a pending
            // LootSpawnData to attach its parameters to at finalize.
            if (_contentTile == null || _contentData.Find (t => t is LootSpawnData) == null) {
                return false;
            }
            var lootSpawnData = new LootSpawnParameters {
                LootTableOrItem = tableOrItemName,
                Level = overrideShipLevel
            };
            _lootParameters.Add(lootSpawnData);
            return true;
        }

        [Task]
        private bool RollMod (string equipmentType, string coreOrExtension, int minModifiers, int minLevel, int maxLevel, int overrideShipLevel)
        {
            if (_contentTile == null || _contentData.Find (t => t is LootSpawnData) == null) {
                return false;
            }
            // Text other than "core" or "extension", ignoring case, allows any mod type.
            var modType = LootParameters.ModType.Any;
            if (coreOrExtension.Equals ("core", System.StringComparison.OrdinalIgnoreCase)) {
                modType = LootParameters.ModType.Core;
            } else if (coreOrExtension.Equals ("extension", System.StringComparison.OrdinalIgnoreCase)) {
                modType = LootParameters.ModType.Extension;
            }
            // The parameters go into the shared roll list that FinalizeTile hands to the pending
            // LootSpawnData.
            var lootSpawnData = new LootSpawnParameters {
                RollEquipment = true,
                EquipmentType = equipmentType,
                ModType = modType,
                MinEquipmentModifiers = minModifiers,
                MinEquipmentLevel = minLevel,
                MaxEquipmentLevel = maxLevel,
                Level = overrideShipLevel
            };
            _lootParameters.Add(lootSpawnData);
            return true;
        }

        [Task]
        private bool Debris (int energyCost)
        {
            if (_contentTile == null) {
                return false;
            }
            // All data entries from the debris helper are added to the pending list.
            var data = ShipContentGenerator.CreateDebris (_contentTile, energyCost, false);
            _contentData.AddRange (data);
            return true;
        }

        // QUEST

        [Task]
        private bool SetQuestTarget (int questEntry, string trackedContentType, string tooltip)
        {
            if (_contentTile == null) {
                return false;
            }

            // A tracked tile always gets an icon entry, with None icons when TileIcon has not run;
            // a later TileIcon call updates that same entry.
            var iconData = _contentData.Find (d => d is TileIconData) as TileIconData;
            if (iconData == null) {
                iconData = new TileIconData {
                    MapIconType = MapIconType.None,
                    UnexploredIconType = MapIconType.None
                };
                _contentData.Add (iconData);
            }

            // Links the tile to the given entry of the current quest, with a tooltip and the
            // content type to track.
            var trackingData = new QuestTargetLocationData ();
            trackingData.QuestId = _currentQuest;
            trackingData.QuestEntry = questEntry;
            trackingData.TrackedContentDataType = trackedContentType;
            trackingData.Tooltip = tooltip;
            _contentData.Add(trackingData);

            return true;
        }

        [Task]
        private bool SetGoalItem (int questEntry, string item)
        {
            if (_contentTile == null) {
                return false;
            }
            // Writes to the quest field that QuestTracker names for the entry; a content tile is
            // still required even though none is used here.
            var goalFieldName = QuestTracker.GetEntryItemGoalFieldName (questEntry);
            DialogueLua.SetQuestField (_currentQuest, goalFieldName, item);

            return true;
        }

        [Task]
        private bool SetKillGoal (int questEntry, string target)
        {
            if (_contentTile == null) {
                return false;
            }
            // The kill target is stored in the entry's kill-goal field of the current quest.
            var goalFieldName = QuestTracker.GetEntryKillGoalFieldName (questEntry);
            DialogueLua.SetQuestField (_currentQuest, goalFieldName, target);

            return true;
        }

        [Task]
        private bool SetRandomItemGoalAmount (int questEntry, int min, int max)
        {
            if (_contentTile == null) {
                return false;
            }
            var goalFieldName = QuestTracker.GetEntryGoalFieldName (questEntry);
            // UnityEngine.Random.Range with ints excludes the maximum, so max + 1 makes it
            // inclusive: min 3 and max 5 give 3, 4 or 5.
            DialogueLua.SetQuestField (_currentQuest, goalFieldName, UnityEngine.Random.Range (min, max + 1));

            return true;
        }

        [Task]
        private bool SetQuestPayment (int minBaseCredits, int maxBaseCredits, int minCreditsPerGoal, int maxCreditsPerGoal)
        {
            if (_contentTile == null) {
                return false;
            }
            // The base amount is rolled inclusively, then one per-goal amount is rolled for each
            // unit of goal summed over every quest entry. With a base of 100, goals of 2 and 3 and
            // a per-goal range of 10 to 20, the result lies from 150 to 200.
            var payment = UnityEngine.Random.Range (minBaseCredits, maxBaseCredits + 1);
            var goalAmount = 0;
            var count = PixelCrushers.DialogueSystem.QuestLog.GetQuestEntryCount (_currentQuest);
            // The goal fields are read here, so goal-setting tasks must run before this one.
            for (int index = 0; index < count; index++) {
                var goalFieldName = QuestTracker.GetEntryGoalFieldName (index);
                goalAmount += DialogueLua.GetQuestField (_currentQuest, goalFieldName).AsInt;
            }

            for (int i = 0; i < goalAmount; i++) {
                payment += (UnityEngine.Random.Range (minCreditsPerGoal, maxCreditsPerGoal + 1));
            }

            DialogueLua.SetQuestField (_currentQuest, "Payment", payment);

            return true;
        }

        [Task]
        private bool IncreaseGoal (int questEntry)
        {
            if (_contentTile == null) {
                return false;
            }
            // Reads the entry's goal field, adds one and writes it back to the current quest.
            var goalFieldName = QuestTracker.GetEntryGoalFieldName (questEntry);
            var value = DialogueLua.GetQuestField (_currentQuest, goalFieldName).AsInt;
            value++;
            DialogueLua.SetQuestField (_currentQuest, goalFieldName, value);

            return true;
        }
    }
}
