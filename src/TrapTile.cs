/*
 * Runs a trap on a tile: entering the tile stops the player and moves to the generated room, and
 * entering the room starts a conversation chosen from the Trap database entry. The first entry
 * marks the trap spotted and switches the map icon to the trap icon, then a detection check picks
 * the disarm or trigger conversation, while later entries always start the disarm conversation.
 * TriggerTrap fires the trap and runs a coroutine that hides the dialogue, plays the comic trap
 * scene, applies PostTrigger while a fade covers the screen, and shows the damage each crew unit
 * took. The end of the conversation unhooks its listener and runs the crew health game-over check.
 */
using System.Collections;
using System.Linq;
using Prime31.TransitionKit;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Events;

namespace Derelicts
{
    public class TrapTile : TileContents
    {
        public TrapTileData saveData;

        /// <summary>
        /// Set by ShowTriggerAnimation before each wait and cleared by OnTransition when
        /// TransitionKit signals.
        /// </summary>
        private bool _isInTransition;
        
        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (TrapTileData) value; }
        }

        public override void Initialize()
        {
            // ContentId is set on every Initialize, whatever the save data holds.
            ContentId = "TrapTile";
        }

        public Trap GetTrap()
        {
            return Database.Instance.GetEntry<Trap>(saveData.TrapId);
        }
        
        public void TriggerTrap()
        {
            GetTrap().Trigger();
            StartCoroutine(ShowTriggerAnimation());        
        }
        
        private void OnTransition()
        {
            _isInTransition = false;
        }

        private IEnumerator ShowTriggerAnimation()
        {
            Card card = Card.CreateInstance(GetTrap().ComicPanelCardId);
            // Set by the callbacks to end each wait, and reset between the two waits.
            bool ready = false;
            DerelictsDialogueUI.Instance.ShowDialogueUI(false, () => ready = true);
            
            while (!ready)
            {
                yield return null;
            }
            ready = false;

            AnimationManager.Instance.StartAnimationBlock();
            ComicSceneDirector.Instance.ShowTrapScene(card, () => ready = true);
            while (!ready)
            {
                yield return null;
            }

            var transition = new FadeTransition()
            {
                duration = 0.5f,
                fadeToColor = Color.clear
            };
            
            _isInTransition = true;
            // OnTransition is hooked to both events: the first wait ends when the screen is
            // obscured, the second when the transition completes.
            TransitionKit.onScreenObscured += OnTransition;
            TransitionKit.onTransitionComplete += OnTransition;
            TransitionKit.instance.transitionWithDelegate(transition);
            while (_isInTransition)
            {
                yield return null;
            }
            // Unhooked before the second wait so only completion can clear the flag.
            TransitionKit.onScreenObscured -= OnTransition;
            
            // Runs while the fade covers the screen.
            GetTrap().PostTrigger();

            _isInTransition = true;
            while (_isInTransition)
            {
                yield return null;
            }
            TransitionKit.onTransitionComplete -= OnTransition;

            bool hadDamage = false;
            // Crew without a matching combat unit are skipped.
            foreach (Character character in GameManager.State.Characters)
            {
                var unit = CombatManager.Instance.Units.FirstOrDefault(u => u.Character == character);
                if (unit != null)
                {
                    // Damage is the stored value minus the unit's stat rounded by
                    // Stats.RoundToInt: stored shields 10 and a unit stat rounding to 6 show a
                    // popup of 4 and leave the character at 6; only positive differences are
                    // applied.
                    int shieldDamage = character.Shields - Stats.RoundToInt(unit.Stats[StatType.Shields]);
                    int healthDamage = character.Health - Stats.RoundToInt(unit.Stats[StatType.Health]);

                    if (shieldDamage > 0)
                    {
                        hadDamage = true;
                        unit.View.ShowTextPopup(shieldDamage.ToString(), Color.cyan);
                        character.Shields -= shieldDamage;
                    }
                    
                    if (healthDamage > 0)
                    {
                        hadDamage = true;
                        unit.View.ShowTextPopup(healthDamage.ToString(), Color.red);
                        character.Health -= healthDamage;
                    }
                }
            }

            if (hadDamage)
            {
                // A 1.5 second pause lets the damage popups show before the dialogue UI returns.
                yield return new WaitForSeconds(1.5f);
            }
            DerelictsDialogueUI.Instance.ShowDialogueUI(true, null);
        }

        public override void OnEnterTile()
        {
            GameManager.Player.FullStop();
            if (GameSceneManager.Instance.ActiveScene != ActiveScene.Room)
            {
                GameSceneManager.Instance.TransitionToGeneratedRoom(Tile.Position);
            }
        }

        public override void OnEnterRoom()
        {
            DerelictsDialogueUI.Instance.ConversationTile = transform;
            // Removed again in OnEndConversation, so each room entry's listener lasts for one
            // conversation.
            DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.AddListener(OnEndConversation);
            var trap = Database.Instance.GetEntry<Trap>(saveData.TrapId);
            if (!saveData.HasBeenSpotted)
            {
                saveData.HasBeenSpotted = true;
                var icon = GetComponent<TileIcon>();
                icon.saveData.UnexploredIconType = MapIconType.Trap;
                icon.saveData.MapIconType = MapIconType.Trap;
                GameManager.Instance.MapView.UpdateIcons();
                // A passing detection check starts the disarm conversation; a failing one starts
                // the trigger conversation.
                if (trap.CheckDetection())
                {
                    DialogueManager.StartConversation(trap.DisarmConversationTitle, GameManager.Player.transform);
                }
                else
                {
                    DialogueManager.StartConversation(trap.TriggerConversationTitle, GameManager.Player.transform);
                }
            }
            else
            {
                DialogueManager.StartConversation(trap.DisarmConversationTitle, GameManager.Player.transform);
            }
        }

        /// <summary>
        /// Applies the same spotted flag and icon change as the first room entry, without starting
        /// a conversation.
        /// </summary>
        public void Reveal()
        {
            saveData.HasBeenSpotted = true;
            var icon = GetComponent<TileIcon>();
            icon.saveData.UnexploredIconType = MapIconType.Trap;
            icon.saveData.MapIconType = MapIconType.Trap;
            GameManager.Instance.MapView.UpdateIcons();
        }

        public void OnEndConversation(Transform actor)
        {
            DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.RemoveListener(OnEndConversation);
            GameManager.Player.CheckCrewHealthGameOver();
        }
    }
}
