/*
 * Character creation screen. CreateCharacter loads the database if needed, collects the classes
 * and player portraits, shows the first of each, fades the panel in and stores the callback; the
 * other handlers depend on those arrays, so it must run first. The previous and next handlers
 * cycle through the arrays with wraparound, and OK is enabled only while the name is non-empty.
 * OnOkButton builds the player from the chosen class's default template into character slot 0,
 * applies the name, portrait, a level-1 ability and full health, then invokes the callback and
 * deactivates the panel.
 */
using DG.Tweening;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class CharacterEntryPanel : MonoBehaviour
    {
        public Image           characterPortrait;
        public TMP_InputField  nameField;
        public TextMeshProUGUI classText;
        public Button          okButton;

        private CharacterClass[] _classes;
        private Sprite[] _portraits;
        /// <summary>
        /// Positions in _portraits and _classes; both wrap around at either end.
        /// </summary>
        private int _portraitIndex;
        private int _classIndex;

        private System.Action _callback;

        public void CreateCharacter(System.Action callback)
        {
            if (!Database.HasInstance())
            {
                DatabaseManager.Load( false );
            }

            _classes = Database.Instance.GetEntries<CharacterClass>();

            _portraits = CharacterPortrait.GetAllPlayerPortraits();

            characterPortrait.sprite = _portraits[0];
            classText.text = _classes[0].Name;

            _callback = callback;
            GetComponent<CanvasGroup>().DOFade( 1, 0.3f );
            okButton.interactable = false;
        }

        public void OnPreviousPortrait()
        {
            _portraitIndex--;

            // Wraps backwards, so stepping back from index 0 of 5 portraits lands on 4.
            if (_portraitIndex < 0)
            {
                _portraitIndex = _portraits.Length - 1;
            }

            characterPortrait.sprite = _portraits[ _portraitIndex ];
        }

        public void OnNextPortrait()
        {
            _portraitIndex++;

            if (_portraitIndex > _portraits.Length - 1)
            {
                _portraitIndex = 0;
            }

            characterPortrait.sprite = _portraits[_portraitIndex];
        }

        public void OnPreviousClass()
        {
            _classIndex--;

            if ( _classIndex < 0 )
            {
                _classIndex = _classes.Length - 1;
            }

            classText.text = _classes[ _classIndex ].Name;
        }

        public void OnNextClass()
        {
            _classIndex++;

            if ( _classIndex > _classes.Length - 1 )
            {
                _classIndex = 0;
            }

            classText.text = _classes[_classIndex].Name;
        }

        public void OnNameChanged(string name)
        {
            // A null or empty name disables OK, while a whitespace-only name still enables it.
            okButton.interactable = !string.IsNullOrEmpty(name);
        }

        public void OnOkButton()
        {
            UnitTemplate playerTemplate = GameManager.Config.GetDefaultCharacterForClass( _classes[ _classIndex ].DatabaseID.ToString() );
            Character player = playerTemplate.GetCharacter( null, true );
            GameManager.State.Characters[ 0 ] = player;
            player.Inventory.Initialize();

            // The name is lowercased and then title-cased, so "sPACE rat" becomes "Space Rat".
            player.Name = CultureInfo.CurrentCulture.TextInfo.ToTitleCase( nameField.text.ToLower() );
            player.Portrait = _portraits[ _portraitIndex ];

            // Takes the first level-1 ability whose tree equals the class's ability tree.
            CharacterAbility ability = Database.Instance.GetEntries<CharacterAbility>().Where( a => a.Tree.Equals( player.Class.AbilityTree ) ).First( a => a.Level == 1 );

            if ( ability != null )
            {
                player.SetAbilityRank( ability, 1 );
            }

            player.UpdateMaxShieldsAndHealth();
            // Maximums are recomputed first so that health is filled to the new maximum.
            player.Health = player.MaxHealth;

            // The callback and the deactivation wait for the 0.3 second tween to complete.
            GetComponent<CanvasGroup>().DOFade( 1, 0.3f ).OnComplete( () =>
            {
                _callback.SafeInvoke();
                gameObject.SetActive( false );
            } );
        }
    }
}
