/*
 * Ties a map tile to a dialogue quest: while the quest is active, the tile is flagged scanned and
 * explored and shows a tooltip. Delivering the tracked kind of content data to the tile advances a
 * quest entry by one. Initialize subscribes to quest state changes and tile content additions, and
 * OnDestroy removes both. When no player exists yet, the first state check waits for the
 * game-started event. OnQuestStateChanged sets the active state from the quest log, and
 * OnTileContentDataAdded consumes the target once matching data arrives.
 */
using PixelCrushers.DialogueSystem;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// A <see cref="TileContents"/> class meant to store the needed variables to create a gameobject. Has listeners to track the 
    /// <see cref="QuestLog.GetQuestState"/>'s progress in <see cref="DialogueManager"/>.
    /// </summary>
    public class QuestTargetLocation : TileContents
    {
        public QuestTargetLocationData saveData;
        private Type _trackedContentType;

        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (QuestTargetLocationData)value; }
        }

        /// <summary>
        /// Intializes the quest status update and loads the quest data that is determine if a quest has been started.
        /// If the quest is tracking a content type then it will be loaded if the <see cref="MapTile"/> location matches with the 
        /// contents tile position.
        /// </summary>
        public override void Initialize()
        {
            ContentId = "QuestTargetLocation";

            //Setup quest event handler
            var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
            if (events != null)
                events.questEvents.onQuestStateChange.AddListener(OnQuestStateChanged);
            Events.OnTileContentDataAdded += OnTileContentDataAdded;
            if (!string.IsNullOrEmpty(saveData.TrackedContentDataType))
            {
                // Resolved by name inside the Derelicts namespace; Type.GetType returns null when
                // no such type is found, and then no added data can match.
                _trackedContentType = Type.GetType("Derelicts." + saveData.TrackedContentDataType);
            }
            // With no player yet, the initial quest check waits for game start; if a player
            // already exists, no initial check is made here.
            if (GameManager.Player == null)
            {
                GameManager.Instance.OnGameStarted += CheckInitialState;
            }
        }

        private void CheckInitialState()
        {
            // Unsubscribes first so the check runs only once.
            GameManager.Instance.OnGameStarted -= CheckInitialState;
            OnQuestStateChanged(saveData.QuestId);
        }

        private void OnDestroy()
        {
            // Each manager is touched only if it has an instance.
            if (GameManager.HasInstance)
                GameManager.Instance.OnGameStarted -= CheckInitialState;
            if (DialogueManager.HasInstance)
            {
                var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
                if (events != null)
                    events.questEvents.onQuestStateChange.RemoveListener(OnQuestStateChanged);
            }
            Events.OnTileContentDataAdded -= OnTileContentDataAdded;
        }

        private void OnQuestStateChanged(string quest)
        {
            // The listener fires for every quest; others are ignored.
            if (quest != saveData.QuestId)
            {
                return;
            }
            if (QuestLog.GetQuestState(quest) == QuestState.Active)
            {
                saveData.IsActive = true;
                Tile.SetStatusFlag(MapTile.StatusFlags.Scanned, true);
                Tile.IsExplored = true;
                GameManager.Player.ScanTile(Tile.Position, 0);
                if (!string.IsNullOrEmpty(saveData.TrackedContentDataType))
                {
                    var trackedContent = Type.GetType("Derelicts." + saveData.TrackedContentDataType);
                    // If the tracked data is already on the tile when the quest becomes active, it
                    // counts once right away.
                    if (Tile.GetContentData(trackedContent) != null)
                    {
                        GameManager.QuestTracker.IncreaseEntryProgress(saveData.QuestId, saveData.QuestEntry, 1);
                    }
                }
            }
            else
            {
                // Any state other than Active hides the target and clears its scan flag.
                saveData.IsActive = false;
                Tile.SetStatusFlag(MapTile.StatusFlags.Scanned, false);
                GameManager.Instance.MapView.UpdateIcons();
            }
        }

        private void OnTileContentDataAdded(MapTile tile, IEnumerable<TileContentData> data)
        {
            if (tile != Tile || string.IsNullOrEmpty(saveData.TrackedContentDataType))
                return;
            foreach (var content in data)
            {
                // Matching is by exact type, so subclasses of the tracked type do not count;
                // IsActive is cleared on the first match, so one batch advances progress at most
                // once.
                if (saveData.IsActive && content.GetType() == _trackedContentType)
                {
                    GameManager.QuestTracker.IncreaseEntryProgress(saveData.QuestId, saveData.QuestEntry, 1);
                    AudioManager.PlayUISound("Mission Updated", false);

                    Tile.SetStatusFlag(MapTile.StatusFlags.Scanned, false);
                    saveData.IsActive = false;

                    GameManager.Instance.MapView.UpdateIcons();
                }
            }
        }

        public override string GetTooltip()
        {
            // Inactive targets, or ones without tooltip text, show no tooltip; otherwise it is the
            // quest title, a colon, then the localized tooltip.
            if (!saveData.IsActive || string.IsNullOrEmpty(saveData.Tooltip))
                return null;
            return $"{QuestTracker.GetQuestTitle(saveData.QuestId)}: {Localize.GetText(saveData.Tooltip, Localize.TextTable.ActorsQuests)}";
        }
    }
}
