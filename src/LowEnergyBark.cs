/*
 * Warns through a crew bark when the player's energy nears what is needed to walk back to the
 * landing tile. The threshold is that path's energy cost plus energyWarningMargin times 10.
 * CheckMove tests it before a move and OnEnergyChanged tests it after each change. _isShown keeps
 * the bark from repeating until energy climbs back above the threshold, and a cooldown counted in
 * game time from the last Show blocks both checks. Either path stops the player if it is moving
 * and picks a random living crew member as the speaker.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    public class LowEnergyBark : MonoBehaviour
    {
        /// <summary>
        /// Multiplied by 10 in the threshold, so the default of 5 adds 50 energy on top of the
        /// return-path cost.
        /// </summary>
        public int energyWarningMargin = 5;
        
        BarkUITrigger _barkUITrigger;
        PlayerController _playerController;
        bool _isShown;
        /// <summary>
        /// Set only by Show. It starts at 0, so both checks stay quiet while State.Time is below
        /// the configured cooldown.
        /// </summary>
        int _lastShownTime;

        void Start()
        {
            _barkUITrigger = transform.GetComponent<BarkUITrigger>();
            _playerController = transform.parent.GetComponent<PlayerController>();
        }

        void OnEnable()
        {
            Events.OnEnergyChanged += OnEnergyChanged;
        }

        void OnDisable()
        {
            Events.OnEnergyChanged -= OnEnergyChanged;
        }

        public bool CheckMove(int moveCost)
        {
            if (GameManager.State.Time - _lastShownTime < GameManager.Config.lowEnergyWarningCooldownTurns) return false;

            var pathEnergyCost = PathController.GetPathEnergyCost(GameManager.Player.GetPathToLandingTile());
            // Example: with energy 120, move cost 10, return path 65 and margin 5, 110 <= 115, so
            // the bark shows and true is returned.
            if (!_isShown && GameManager.State.Energy - moveCost <= pathEnergyCost + energyWarningMargin * 10)
            {
                Show();
                return true;
            }

            return false;
        }

        void OnEnergyChanged(int amount, int old)
        {
            // This early return also skips the tutorial triggers below during the cooldown.
            if (GameManager.State.Time - _lastShownTime < GameManager.Config.lowEnergyWarningCooldownTurns) return;

            var pathEnergyCost = PathController.GetPathEnergyCost(GameManager.Player.GetPathToLandingTile());
            if (!_isShown && GameManager.State.Energy <= pathEnergyCost + energyWarningMargin * 10)
            {
                var character = PickPortraitCharacter();
                UIHelpers.SetCharacterName(DerelictsDialogueUI.Instance.barkUI.nameText, character.Name, character.OriginalLanguageCode);
                _barkUITrigger.portraitName = character.Name;
                _barkUITrigger.overridePortrait = character.Portrait;
                _barkUITrigger.Bark();
                _isShown = true;

                if (_playerController.IsMoving)
                {
                    _playerController.FullStop();
                }
            }
            else if (_isShown && GameManager.State.Energy > pathEnergyCost + energyWarningMargin * 10)
            {
                // The flag clears only once energy is strictly above the threshold, so the next
                // drop can warn again.
                _isShown = false;
            }
            
            // With MaxEnergy 200, these fire below 180 and below 80.
            if (GameManager.State.Energy < GameManager.State.MaxEnergy * 0.9f)
            {
                Events.Tutorial("05_EP_Used");
            }
            if (GameManager.State.Energy < GameManager.State.MaxEnergy * 0.4f)
            {
                Events.Tutorial("10_EP_Low");
            }
        }

        void Show()
        {
            _lastShownTime = GameManager.State.Time;
            var character = PickPortraitCharacter();
            UIHelpers.SetCharacterName(DerelictsDialogueUI.Instance.barkUI.nameText, character.Name, character.OriginalLanguageCode);
            _barkUITrigger.portraitName = character.Name;
            _barkUITrigger.overridePortrait = character.Portrait;
            _barkUITrigger.Bark();
            _isShown = true;

            if (_playerController.IsMoving)
            {
                _playerController.FullStop();
            }
        }

        private Character PickPortraitCharacter()
        {
            // In combat, only living player-team units that are crew members qualify; outside
            // combat, any crew member with health above 0 does. Both branches return null when
            // nobody qualifies.
            if (CombatManager.HasInstance && CombatManager.Instance.IsCombatActive)
            {
                var living = CombatManager.Instance.Units
                    .Where(u => u.Team == CombatTeam.Player && GameManager.State.Characters.Contains(u.Character) && !u.IsDead).ToList();
                return living.Count > 0 ? living[UnityEngine.Random.Range(0, living.Count)].Character : null;
            }
            else
            {
                var living = GameManager.State.Characters.Where(c => c.Health > 0).ToArray();
                return living.Length == 0 ? null : living[UnityEngine.Random.Range(0, living.Length)];
            }
        }
    }
}
