/*
 * Runs a single crew screen that holds a character mode and an inventory mode. One horizontal
 * panel layout slides between the two modes, and the canvas group fades in and out. Show
 * subscribes to inventory, slot and controller events, and Hide removes the same handlers, so the
 * two calls must stay paired. Switching character, opening the inventory and hiding all stop
 * behind a confirm dialog while the ability panel has unapplied changes. After Apply they run
 * themselves again. Character setup waits one frame in a coroutine, and input actions are bound
 * after that frame.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

namespace Derelicts {
	public class CrewUI : MonoBehaviour {
		/// <summary>
		/// Set in Awake, so Instance still works after Start deactivates the object.
		/// FindObjectOfType alone does not find inactive objects.
		/// </summary>
		private static CrewUI _instance;
		
		public static CrewUI Instance {
			get {
				if (_instance == null)
					_instance = FindObjectOfType<CrewUI>();
				return _instance;
			}
		}

		/// <summary>
		/// True in either visible mode. Because Show does not change _uiMode, this still reflects
		/// the previous mode while ShowCharacter and ShowInventory run.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return _uiMode != UIMode.Hidden;
			}
		}
		
		public UIMode Mode
		{
			get
			{
				return _uiMode;
			}
		}
		
		public enum UIMode {
			Hidden,
			Character,
			Inventory
		}

		/// <summary>
		/// Keeps prefab references that were serialized under the old field name.
		/// </summary>
		[FormerlySerializedAs("itemDetailsPrefab")]
		public GameObject detailsPanelPrefab;

		public ToggleButton crewButton; // Character
		public ToggleButton inventoryButton; // Inventory
		
		public GameObject confirmPanelCanvas;
		public ConfirmDialog confirmDialog;
		
		public InventoryFilterButtons filterButtons;

		/// <summary>
		/// Hidden is the state that lets Show activate the object and add its event handlers.
		/// </summary>
		private UIMode _uiMode;
		
		private Canvas _canvas;
		private CanvasGroup _canvasGroup;
		
		private RectTransform _topPanel;
		
		private AbilityPanel _abilityPanel;
		private CharacterPanel _characterPanel;
		private EquipmentPanel _equipmentPanel;
		private SkillsPanel _skillsPanel;
		private InventoryPanel _inventoryPanel;
		
		private HandPanel _handPanel;
		private DetailsPanel _detailsPanel;
		private DetailsPanel _detailsPanel2;
		/// <summary>
		/// Slot whose item the details panel shows. OnInventoryItemChanged and click toggling
		/// compare against it, and HideDetails clears it.
		/// </summary>
		private DragAndDropSlot _currentDetailsSlot;
		
		/// <summary>
		/// Set when a click pins the details panel. While it is set, hovering other slots only
		/// changes the control hint and leaves the details alone.
		/// </summary>
		private bool _itemFocused;

		public HandPanel HandPanel {
			get {
				return _handPanel;
			}
		}

		public DetailsPanel DetailsPanel {
			get {
				return _detailsPanel;
			}
		}

		public AbilityPanel AbilityPanel {
			get {
				return _abilityPanel;
			}
		}

		public CharacterPanel CharacterPanel {
			get {
				return _characterPanel;
			}
		}

		public EquipmentPanel EquipmentPanel {
			get {
				return _equipmentPanel;
			}
		}

		public SkillsPanel SkillsPanel {
			get {
				return _skillsPanel;
			}
		}

		public InventoryPanel InventoryPanel {
			get {
				return _inventoryPanel;
			}
		}

		public Canvas Canvas {
			get {
				return _canvas;
			}
		}
		
		/// <summary>
		/// Index into GameManager.State.Characters. SwitchCharacter keeps it unchanged when passed
		/// -1.
		/// </summary>
		private int _characterIndex;

		/// <summary>
		/// Last slot hovered while nothing was pinned. A controller uses it to restore selection.
		/// </summary>
		private DragAndDropSlot _lastSelectedSlot;
		
		private CanvasGroup _confirmDialogBg;

		/// <summary>
		/// Holds the running fade tween. Killing a DOTween tween does not fire OnComplete by
		/// default, so killing a pending fade-out stops it from deactivating the object after a
		/// reopen.
		/// </summary>
		private Tweener _fader;

		private void Awake() {
			_instance = this;
			_canvas = transform.parent.GetComponent<Canvas>();
			_canvasGroup = GetComponent<CanvasGroup>();

			// The child panels below are found by hierarchy name and path, so renaming one of
			// these children breaks the lookup at startup.
			_topPanel =
				transform.Find("PanelLayout") as RectTransform; // panel layout is used to scroll the panel side to side
			_abilityPanel = _topPanel.Find("AbilityPanel").GetComponent<AbilityPanel>();
			_abilityPanel.abilityLayout.IsEditingAllowed = true;
			_characterPanel = _topPanel.Find("CharacterPanel").GetComponent<CharacterPanel>();
			_equipmentPanel = _topPanel.Find("EquipmentPanel").GetComponent<EquipmentPanel>();
			_skillsPanel = _characterPanel.transform.Find("Frame/SkillsPanel").GetComponent<SkillsPanel>();
			_inventoryPanel = _topPanel.Find("InventoryPanel").GetComponent<InventoryPanel>();
		
			_handPanel = transform.Find("HandPanel").GetComponent<HandPanel>();
			
			// The confirm dialog's parent supplies the background fade and starts fully
			// transparent.
			_confirmDialogBg = confirmDialog.transform.parent.GetComponent<CanvasGroup>();
			_confirmDialogBg.alpha = 0f;

			if ( _detailsPanel == null )
			{

				// The details panel is parented to this object's parent canvas, not the sliding
				// layout, so scrolling the layout does not move it.
				_detailsPanel = Instantiate( detailsPanelPrefab ).GetComponent<DetailsPanel>();
				_detailsPanel.transform.SetParent( transform.parent, false );
				_detailsPanel.Hide();
				
			}
		}

		/// <summary>
		/// Awake has already run while the object was active. Start then turns the screen off and
		/// clears both tab buttons until Show reactivates it.
		/// </summary>
		private void Start() {

			gameObject.SetActive(false);
			_canvasGroup.alpha = 0;
			_uiMode = UIMode.Hidden;
			crewButton.SetSelected( false );
			inventoryButton.SetSelected( false );
			_characterIndex = 0;

			_handPanel.KeepCardsInside = true;

			_inventoryPanel.EnableItemUse = true;
			_inventoryPanel.EnableFilters = true;
		}

		/// <summary>
		/// Removes the same handlers as Hide. It checks HasInstance before touching GameManager or
		/// InputManager. Removing a C# event handler that was never added has no effect, so this is
		/// harmless after a Hide.
		/// </summary>
		private void OnDestroy() {
 			if ( GameManager.HasInstance ) {
 				GameManager.State.Inventory.OnItemChanged -= OnInventoryItemChanged;
 			}
			Events.OnSlotSelected -= OnSlotSelected;
			Events.OnSlotClicked -= OnSlotClicked;
			Events.OnSlotDeselected -= OnSlotDeselected;
			if ( InputManager.HasInstance ) {
				InputManager.Instance.onControllerChanged -= OnControllerChanged;
			}
			UnbindActions();
			if ( InventoryPanel != null ) {
				InventoryPanel.OnSlotMenuClick -= OnSlotMenuClick;
				InventoryPanel.OnShowPage -= OnInventoryPageChanged;				
			}
		}

		/// <summary>
		/// Guards BindActions, because DelayedShowCharacter runs on every show and would otherwise
		/// add the listeners again.
		/// </summary>
		private bool _actionsBound;
		
		private void BindActions() {
			
			if ( !_actionsBound && InputManager.HasInstance ) {
				InputManager.Instance.AddListener( InputManager.InventoryActions.NextCharacter, NextCharacter );
				InputManager.Instance.AddListener( InputManager.InventoryActions.PreviousCharacter, PreviousCharacter );

				InputManager.Instance.AddListener( InputManager.Actions.Tab1, OnShowCharacter );
				InputManager.Instance.AddListener( InputManager.Actions.Tab2, OnShowInventory );
				_actionsBound = true;
			}
		}
		
		/// <summary>
		/// Also removes the controller-change handler, so it stays paired with the subscription
		/// made in Show.
		/// </summary>
		private void UnbindActions() {
			if ( _actionsBound && InputManager.HasInstance ) {
				InputManager.Instance.onControllerChanged -= OnControllerChanged;
				
				InputManager.Instance.RemoveListener( InputManager.InventoryActions.NextCharacter, NextCharacter );
				InputManager.Instance.RemoveListener( InputManager.InventoryActions.PreviousCharacter,
					PreviousCharacter );

				InputManager.Instance.RemoveListener( InputManager.Actions.Tab1, OnShowCharacter );
				InputManager.Instance.RemoveListener( InputManager.Actions.Tab2, OnShowInventory );
				_actionsBound = false;
			}
		}

		/// <summary>
		/// Handler for the first tab action. It is ignored while the pause menu is open, and -1
		/// keeps the current character.
		/// </summary>
		public void OnShowCharacter() {
			if ( !UIManager.IsPauseMenuVisible ) {
				ShowCharacter(-1);
			}
		}
		
		public void OnShowInventory() {
			if ( !UIManager.IsPauseMenuVisible ) {
				ShowInventory(-1);
			}
		}

		/// <summary>
		/// Show does nothing when the screen is already open, so moving here from inventory mode
		/// only scrolls the layout and swaps the tab highlights.
		/// </summary>
		public void ShowCharacter( int index = -1 ) {
			
			Show();
			EquipmentPanel.ResetFilter();
			// Animates only when the screen was already visible, meaning a tab change. On a first
			// open it snaps into place.
			ScrollPanel( UIMode.Character, IsVisible );
			_fader = _canvasGroup.DOFade( 1f, 0.25f );
			_uiMode = UIMode.Character;
			_inventoryPanel.Show();

			crewButton.SetSelected(true);
			inventoryButton.SetSelected(false);
			
			// a 1 frame delay that allows everything to get initialized for the character panel
			StartCoroutine( DelayedShowCharacter( index ) );
		}

		/// <summary>
		/// Shared by both show paths: after one frame it sets up the character, then binds the
		/// character-cycling and tab actions.
		/// </summary>
		private IEnumerator DelayedShowCharacter( int index ) {
			yield return null;
			SwitchCharacter( index );
			
			BindActions();
		}

		public Character GetCurrentCharacter() {
			return GameManager.State.Characters[_characterIndex];
		}

		/// <summary>
		/// On a Cancel from the dialog, changes are discarded but the screen stays in its previous
		/// mode and does not switch. On Ok, changes are applied and the method runs again.
		/// </summary>
		public void ShowInventory( int index = -1 ) {
			
			Show();

			// if the ability panel info has changes that were not yet applied, display a confirm dialog giving the option to apply changes,
			// or cancel the changes (start fresh)
			if ( _abilityPanel.HasUnsavedChanges() ) {
				ShowConfirmDialog(
					Localize.GetText( "Ability/AbilityChanges", Localize.TextTable.Default ),
					Localize.GetText( "Ability/Confirm", Localize.TextTable.Default ),
					Localize.GetText( "Menu/Apply", Localize.TextTable.Default ), Localize.GetText( "Menu/Cancel", Localize.TextTable.Default ), delegate( ConfirmDialogResult result ) {
						if ( result == ConfirmDialogResult.Ok ) {
							_abilityPanel.ApplyChanges();
							ShowInventory( index );
						} else {
							_abilityPanel.CancelChanges();
						}
					} );
				return;
			}

			ScrollPanel( UIMode.Inventory, IsVisible );
			// After the fade, controller users get a selected slot: the last hovered one, or id 0,
			// which SelectSlot routes to equipment slot 0.
			_canvasGroup.DOFade( 1f, 0.25f ).OnComplete( () => {
				if ( InputManager.HasInstance && InputManager.Instance.IsControllerActive ) {
					SelectSlot( _lastSelectedSlot != null ? _lastSelectedSlot.SlotId : 0 );
				}
			} );
			_uiMode = UIMode.Inventory;
			_inventoryPanel.Show();

			crewButton.SetSelected(false);
			inventoryButton.SetSelected(true);
			
			// a 1 frame delay that allows everything to get initialized for the character panel
			StartCoroutine( DelayedShowCharacter( index ) );
		}
		
		/// <summary>
		/// Width and height are the rect size times the lossy scale. Y is flipped from a bottom-up
		/// origin to a top-down one, e.g. a screen height of 1080, position.y of 800 and
		/// anchoredPosition.y of 20 give y = 260.
		/// </summary>
		public static Rect RectTransformToScreenSpace( RectTransform transform ) {
			Vector2 size = Vector2.Scale( transform.rect.size, transform.lossyScale );
			float x = transform.position.x + transform.anchoredPosition.x;
			float y = Screen.height - transform.position.y - transform.anchoredPosition.y;
			return new Rect( x, y, size.x, size.y );
		}

		#region Details

		/// <summary>
		/// Item details appear on the left with a connector, auto width up to 800, at the slot
		/// view's world anchor.
		/// </summary>
		public void ShowItemDetails( DragAndDropSlot slot, InventoryItem item ) {
			_detailsPanel.SetRightSide( false );
			_detailsPanel.ShowConnector(true);
			_detailsPanel.FixedWidth = 0f;
			_detailsPanel.MaxWidth = 800f;
			_detailsPanel.SetItem( item );
			// The hand preview inside the details is active only for inventory panel slots, not
			// equipment slots.
			_detailsPanel.HandPanel.IsActive = slot is InventoryPanelSlot;
			_currentDetailsSlot = slot;
			item.HasBeenInspected = true;
			slot.View.UpdateIcon();
			Vector3 worldAnchor = slot.View.GetWorldAnchor( false );
			MoveDetails( worldAnchor );
			_detailsPanel.Show();
		}

		/// <summary>
		/// Shows ability details at fixed width 400, anchored to one side of the button. When the
		/// ability is owned below its top rank, a second panel previews the next rank.
		/// </summary>
		public void ShowAbilityDetails( Character character, CharacterAbility ability, RectTransform button, bool rightSide = true ) {
			_detailsPanel.SetRightSide( rightSide );
			_detailsPanel.ShowConnector( false );
			_detailsPanel.FixedWidth = 400f;
			int rank = 0;
			int numSelected = 0;
			// Owned abilities are keyed by the ability's DatabaseID as a string. Missing entries
			// leave rank and numSelected at 0, meaning not owned.
			if ( character.Abilities.ContainsKey( ability.DatabaseID.ToString() ) ) {
				OwnedAbility owned = character.Abilities[ability.DatabaseID.ToString()];
				rank = owned.rank;
				numSelected = owned.numCardsSelected;
			}

			Stats stats = character.Stats;
			// Inventory attack bonuses are added to the stats handed to the details panels.
			stats.AddStats( character.Inventory.GetBonusAttackStats() );
			
			// An unowned ability is described at rank 1 with NumberOfRanks and the flag set. An
			// owned one uses its real rank and selected-card count.
			if ( rank == 0 ) {
				_detailsPanel.SetAbility( ability, 1, ability.NumberOfRanks, true, stats );
			} else {
				_detailsPanel.SetAbility( ability, rank, numSelected, false, stats );
			}
			
			Vector3[] corners = new Vector3[4];
			button.GetWorldCorners(corners);
			// GetWorldCorners fills the array bottom-left, top-left, top-right, bottom-right.
			// Averaging 2 and 3 gives the right edge midpoint, and averaging 0 and 1 gives the
			// left.
			Vector3 dPos = rightSide ? (corners[2]+corners[3])/2f : (corners[0]+corners[1])/2f;
			MoveDetails( dPos );
			
			// For example, at rank 1 of 3 the second panel shows rank 2 with GetNumberOfCards(2).
			// It sits 400 units right of the first panel, matching the fixed width. The panel is
			// created once, on first need.
			if ( rank > 0 && rank < ability.NumberOfRanks ) { // e.g. if rank 1, show rank 2 as well
				if ( _detailsPanel2 == null ) {
					_detailsPanel2 = Instantiate( detailsPanelPrefab ).GetComponent<DetailsPanel>();
					_detailsPanel2.transform.SetParent( _detailsPanel.transform.parent, false );
				}
				_detailsPanel2.SetRightSide( true );
				_detailsPanel2.ShowConnector( false );
				_detailsPanel2.FixedWidth = 400f;
				_detailsPanel2.SetAbility( ability, rank + 1, ability.GetNumberOfCards( rank + 1 ), true, stats );
				RectTransform detailsTransform = _detailsPanel.transform as RectTransform;
				(_detailsPanel2.transform as RectTransform).anchoredPosition = new Vector2( detailsTransform.anchoredPosition.x + 400f, detailsTransform.anchoredPosition.y );
				_detailsPanel2.Show();
			}

			_detailsPanel.Show();
		}

		/// <summary>
		/// Moves only the first details panel. ShowAbilityDetails places the second panel relative
		/// to it afterwards.
		/// </summary>
		public void MoveDetails( Vector3 worldAnchor ) {

			Vector3 screenPoint;
			if ( _canvas.renderMode == RenderMode.ScreenSpaceCamera ) {
				screenPoint = _canvas.worldCamera.WorldToScreenPoint( worldAnchor );
			} else {
				screenPoint = RectTransformUtility.WorldToScreenPoint( null, worldAnchor );
			}
			RectTransform parent = transform.parent as RectTransform;
			// Screen pixels are scaled into the parent rect's units, e.g. point (960, 540) on a
			// 1920x1080 screen with a 1280x720 parent gives (640, 360).
			Vector2 pos = new Vector2( screenPoint.x / Screen.width * parent.rect.width, screenPoint.y / Screen.height * parent.rect.height );
			(_detailsPanel.transform as RectTransform).anchoredPosition = pos;
			
		}

		/// <summary>
		/// Both panels are null-checked because the second one exists only after an ability needed
		/// it.
		/// </summary>
		public void HideDetails() {
			if ( _detailsPanel != null ) {
				_detailsPanel.Hide();
				_currentDetailsSlot = null;
			}
			if ( _detailsPanel2 != null ) {
				_detailsPanel2.Hide();
			}
		}

		#endregion
		
		/// <summary>
		/// A Cancel from the dialog discards the ability changes and leaves the current character
		/// shown. On Ok, the changes are applied and the switch runs again.
		/// </summary>
		public void SwitchCharacter( int index = -1 ) {
			
			// if the ability panel info has changes that were not yet applied, display a confirm dialog giving the option to apply changes,
			// or cancel the changes (start fresh)
			if ( _abilityPanel.HasUnsavedChanges() ) {
				ShowConfirmDialog(
					Localize.GetText( "Ability/AbilityChanges", Localize.TextTable.Default ),
					Localize.GetText( "Ability/Confirm", Localize.TextTable.Default ),
					Localize.GetText( "Menu/Apply", Localize.TextTable.Default ), Localize.GetText( "Menu/Cancel", Localize.TextTable.Default ), delegate( ConfirmDialogResult result ) {
						if ( result == ConfirmDialogResult.Ok ) {
							_abilityPanel.ApplyChanges();
							SwitchCharacter( index );
						} else {
							_abilityPanel.CancelChanges();
						}
					} );
				return;
			}
			
			// reset the filter back to none when we switch characters to allow them to see their full equipment menu when switching
			EquipmentPanel.ResetFilter();
			_handPanel.Initialize( false );
			// The index is stored before any panel reads it, so every panel below shows the same
			// character.
			if ( index != -1 )  {
				_characterIndex = index;	
			}
			_characterPanel.SetCharacter( _characterIndex );
			Character character = GameManager.State.Characters[_characterIndex];
			_abilityPanel.SetCharacter( character );
			_skillsPanel.SetCharacter( character );
			_equipmentPanel.SetInventory( character.Inventory );
			
			_handPanel.Hand = new Hand( character.GetAllCards() );
			
			// if the details panel is being shown and we are switching characters - update with the item selected if we have one
			if ( _detailsPanel != null && _detailsPanel.gameObject.activeSelf ) {
				InventoryItem item = null;
				if ( _lastSelectedSlot != null ) {
					item = _lastSelectedSlot.Item as InventoryItem;
				}
				if ( item != null ) {
					_detailsPanel.SetItem( item );
				}
			}
			
		}
		
		/// <summary>
		/// Refreshes the character displayed on the panel by setting them up again for their index, because might be something like equipment that changed.
		/// </summary>
		public void Refresh() {
			SwitchCharacter( _characterIndex );
		}

		/// <summary>
		/// Refreshes the character's cards to the current list based on their CharacterAbilities and any cards still in their hand in play (not discarded, not drawn).
		/// </summary>
		public void UpdateCards() {
			Character character = GameManager.State.Characters[_characterIndex];
			
			// reinitialize the hand to update the cards that the character has - this must get called every time anything changes that can change the character's cards
			_handPanel.Hand = new Hand( character.GetAllCards() );
		}

		/// <summary>
		/// Wraps forward, e.g. with 4 characters, index 3 becomes (3 + 1) % 4 = 0.
		/// </summary>
		public void NextCharacter() {
			if ( UIManager.IsPauseMenuVisible ) {
				return;
			}
			int newIndex = (_characterIndex + 1) % GameManager.State.Characters.Count;
			SwitchCharacter( newIndex );
		}		
		
		/// <summary>
		/// Wraps backward, e.g. with 4 characters, index 0 becomes 3.
		/// </summary>
		public void PreviousCharacter() {
			if ( UIManager.IsPauseMenuVisible ) {
				return;
			}
			int newIndex = _characterIndex - 1;
			if ( newIndex < 0 ) {
				newIndex = GameManager.State.Characters.Count - 1;
			}
			SwitchCharacter(newIndex);
		}

		/// <summary>
		/// Any fade in progress is stopped before the unsaved-changes check. When the dialog path
		/// returns early, the screen stays open until Hide runs again after Apply.
		/// </summary>
		public void Hide() {
			
			if ( _fader != null && _fader.IsActive() ) {
				_fader.Kill();
			}
			
			// if the ability panel info has changes that were not yet applied, display a confirm dialog giving the option to apply changes,
			// or cancel the changes (start fresh)
			if ( _abilityPanel.HasUnsavedChanges() ) {
				ShowConfirmDialog(
					Localize.GetText( "Ability/AbilityChanges", Localize.TextTable.Default ),
					Localize.GetText( "Ability/Confirm", Localize.TextTable.Default ),
					Localize.GetText( "Menu/Apply", Localize.TextTable.Default ), Localize.GetText( "Menu/Cancel", Localize.TextTable.Default ), delegate( ConfirmDialogResult result ) {
						if ( result == ConfirmDialogResult.Ok ) {
							_abilityPanel.ApplyChanges();
							Hide();
						} else {
							_abilityPanel.CancelChanges();
						}
					} );
				return;
			}
			
			UIManager.SetControlHint( "" );
			
			HandPanel.IsActive = false;
			// These removals mirror each subscription in Show, so the next Show starts with
			// exactly one handler of each.
			GameManager.State.Inventory.OnItemChanged -= OnInventoryItemChanged;
			Events.OnSlotSelected -= OnSlotSelected;
			Events.OnSlotClicked -= OnSlotClicked;
			Events.OnSlotDeselected -= OnSlotDeselected;
			
			EquipmentPanel.ResetFilter();

			InventoryPanel.OnSlotMenuClick -= OnSlotMenuClick;
			InventoryPanel.OnShowPage -= OnInventoryPageChanged;

			InputManager.Instance.onControllerChanged -= OnControllerChanged;
			
			UnfocusItem();
			HideDetails();
			
			_uiMode = UIMode.Hidden;
			crewButton.SetSelected(false);
			inventoryButton.SetSelected(false);

			// Deactivation waits for the fade-out. If Show runs first, it kills this tween, so the
			// object is not switched off.
			_fader = _canvasGroup.DOFade( 0, 0.25f ).OnComplete( () => {
				gameObject.SetActive( false );
			} );
			
			UnbindActions();
		}

		/// <summary>
		/// Activates the dialog canvas and fades its background in. Moving the background to the
		/// last sibling draws it above its siblings.
		/// </summary>
		private void ShowConfirmDialog( System.Action<ConfirmDialogResult> callback ) {
			confirmPanelCanvas.gameObject.SetActive(true);
			_confirmDialogBg.DOFade(1, 0.3f);
			_confirmDialogBg.transform.SetAsLastSibling();
			confirmDialog.Show(delegate(ConfirmDialogResult result) {
				_confirmDialogBg.DOFade(0, 0.3f).OnComplete(() => confirmPanelCanvas.gameObject.SetActive(false));
				// The callback runs right after the fade-out starts, not after it completes.
				callback.SafeInvoke(result);
			});
		}

		/// <summary>
		/// Sets OptionButtonText to null, overwriting any option label from an earlier six-argument
		/// call.
		/// </summary>
		public void ShowConfirmDialog( string title, string details, string confirm, string cancel, System.Action<ConfirmDialogResult> callback ) {
			confirmDialog.Title = title;
			confirmDialog.Details = details;
			confirmDialog.ConfirmButtonText = confirm;
			confirmDialog.OptionButtonText = null;
			confirmDialog.CancelButtonText = cancel;
			ShowConfirmDialog( callback );
		}

		public void ShowConfirmDialog( string title, string details, string confirm, string option, string cancel, System.Action<ConfirmDialogResult> callback ) {
			confirmDialog.Title = title;
			confirmDialog.Details = details;
			confirmDialog.ConfirmButtonText = confirm;
			confirmDialog.OptionButtonText = option;
			confirmDialog.CancelButtonText = cancel;
			ShowConfirmDialog( callback );
		}

		/// <summary>
		/// Ids below 100 are equipment slots. Ids from 100 upward are inventory slots offset by
		/// 100, e.g. 105 selects inventory slot 5.
		/// </summary>
		public void SelectSlot( int slotId ) {
			if ( slotId < 100 ) {
				EquipmentPanel.SelectSlot( slotId );
			} else {
				InventoryPanel.SelectSlot( slotId - 100 );
			}
		}
		
		// private methods

		private void Show() {
			if ( _uiMode != UIMode.Hidden ) {
				return;
			}
			
			// Kills a pending fade-out so its completion does not deactivate the reopened screen.
			if ( _fader != null && _fader.IsActive() ) {
				_fader.Kill();
			}

			gameObject.SetActive( true );
			_inventoryPanel.SetInventory( GameManager.State.Inventory, 0 );
			HandPanel.IsActive = true;
			GameManager.State.Inventory.OnItemChanged += OnInventoryItemChanged;
			Events.OnSlotSelected += OnSlotSelected;
			Events.OnSlotClicked += OnSlotClicked;
			Events.OnSlotDeselected += OnSlotDeselected;
			
			InventoryPanel.OnSlotMenuClick += OnSlotMenuClick;
			InventoryPanel.OnShowPage += OnInventoryPageChanged;
			
			InputManager.Instance.onControllerChanged += OnControllerChanged;
		}

		/// <summary>
		/// Inventory mode puts the layout at x = 0. Character mode shifts it right by a third of
		/// the reference width, scaled by the camera's aspect ratio against the reference aspect
		/// ratio.
		/// </summary>
		private void ScrollPanel( UIMode mode, bool animated = true ) {
			
			float x = 0f;
			if ( mode == UIMode.Character ) {
				Vector2 resolution = UIManager.ReferenceResolution;
				float resolutionAspect = resolution.x / resolution.y;
				// For example, a 1920x1080 reference (aspect about 1.778) with a 1.6 camera aspect
				// gives 640 * 0.9 = 576.
				x = UIManager.ReferenceResolution.x / 3f * (Camera.main.aspect / resolutionAspect);
			}
			
			if ( animated ) {
				_topPanel.DOAnchorPosX( x, 0.3f );
			} else {
				_topPanel.anchoredPosition = new Vector2( x, _topPanel.anchoredPosition.y );
			}
			
		}

		private void OnInventoryPageChanged( int page ) {
			UnfocusItem();
		}
		
		/// <summary>
		/// Reacts only when the changed inventory index is the one whose details are shown: a null
		/// item hides the details, and any other item redraws them.
		/// </summary>
		private void OnInventoryItemChanged( int index, InventoryItem item ) {
			if ( _detailsPanel == null ) {
				return;
			}
			if ( _currentDetailsSlot != null ) {
				if ( _inventoryPanel.SlotIdToInventoryIndex( _currentDetailsSlot.SlotId ) == index ) {
					if ( item == null ) {
						HideDetails();
					} else {
						ShowItemDetails( _currentDetailsSlot, item );
					}
				}
			}
		}

		/// <summary>
		/// Clicks on slots outside the inventory panel just drop any pinned item.
		/// </summary>
		private void OnSlotClicked( DragAndDropSlot slot, int clickCount ) {
			if ( !(slot is InventoryPanelSlot) ) {
				UnfocusItem();
				return;
			}
			InventoryItem item = slot.Item as InventoryItem;
			// A double click uses the item. When Use returns true, the slot is cleared and the
			// focus dropped.
			if ( clickCount == 2 ) {
				if ( item != null && item.Use() ) { // used up the item
					_inventoryPanel.Inventory.SetItem( InventoryPanel.SlotIdToInventoryIndex( slot.SlotId ), null, true ); // clear it from the slot
					UnfocusItem();
				}
				return;
			}
			if ( item != null && item.IsUsable ) {
				return;
			}
			// A click toggles the pin. Clicking the pinned slot unpins it. Clicking another slot
			// while pinned moves the pin to that slot, e.g. pinned on A, a click on B hides A's
			// details and then pins B.
			bool show = !_itemFocused || (_currentDetailsSlot != null && slot != _currentDetailsSlot);
			if ( _itemFocused ) {
				_itemFocused = false;
				if ( slot == _currentDetailsSlot ) {
					UIManager.SetControlHint( Localize.GetText( "UI/ClickToExamine", Localize.TextTable.Default ) );
				}
				if ( _currentDetailsSlot != null ) {
					_currentDetailsSlot.View.ResetHighlight();
				}
				HideDetails();
			}
			if ( show && item != null ) {
				_itemFocused = true;
				AudioManager.PlayUISound( "Inventory Slot Inspect" );
				UIManager.SetControlHint( Localize.GetText( "UI/ClickToHideDetails", Localize.TextTable.Default ) );
				// If the panel is already open from hovering, only the highlight and hint change
				// here.
				if ( !DetailsPanel.IsVisible && item != null ) {
					ShowItemDetails( slot, item );
				}
				slot.View.SetHighlight( HexRGB.Color( "566573" ) );
			}
		}

		/// <summary>
		/// Does nothing unless an item is pinned.
		/// </summary>
		public void UnfocusItem() {
			if ( _itemFocused ) {
				if ( _currentDetailsSlot != null ) {
					_currentDetailsSlot.View.ResetHighlight();
				}
				HideDetails();
				UIManager.SetControlHint( "" );
				_itemFocused = false;
			}
		}

		/// <summary>
		/// While pinned, hovering only updates the hint and does not change _lastSelectedSlot or
		/// the details.
		/// </summary>
		private void OnSlotSelected( DragAndDropSlot slot ) {
			InventoryItem item = slot.Item as InventoryItem;
			if ( _itemFocused ) {
				if ( slot == _currentDetailsSlot ) {
					UIManager.SetControlHint( Localize.GetText( "UI/ClickToHideDetails", Localize.TextTable.Default ) );
				} else {
					if ( slot is InventoryPanelSlot && item != null ) {
						if ( item.IsEquipment ) {
							UIManager.SetControlHint( Localize.GetText( "UI/ClickToExamine", Localize.TextTable.Default ) );
						} else if ( item.IsUsable ) {
							UIManager.SetControlHint( Localize.GetText( "UI/DoubleClickToUse", Localize.TextTable.Default ) );
						}
					}
				}
				return;
			}
			// Unpinned hovering records the slot and opens its details at once.
			_lastSelectedSlot = slot;
			
			if ( item != null ) {
				if ( slot is InventoryPanelSlot ) {
					if ( item.IsEquipment ) {
						UIManager.SetControlHint( Localize.GetText( "UI/ClickToExamine", Localize.TextTable.Default ) );
					} else if ( item.IsUsable ) {
						UIManager.SetControlHint( Localize.GetText( "UI/DoubleClickToUse", Localize.TextTable.Default ) );
					}
				}
				AudioManager.PlayUISound("Inventory Slot Hover");
				ShowItemDetails( slot, item );
			}
		}

		/// <summary>
		/// The hint is always cleared. Details close only when leaving the recorded slot with
		/// nothing pinned.
		/// </summary>
		private void OnSlotDeselected( DragAndDropSlot slot ) {
			UIManager.SetControlHint( "" );
			if ( slot == _lastSelectedSlot && !_itemFocused ) {
				HideDetails();
			}
		}

		/// <summary>
		/// Offers to salvage an inventory item for energy through the confirm dialog. Quest items
		/// are skipped.
		/// </summary>
		private void OnSlotMenuClick( InventoryPanelSlot slot ) {
			if ( slot.Item == null ) {
				return;
			}
			InventoryItem item = slot.Item as InventoryItem;
			if ( item == null || item.IsNeededForQuest || item.IsQuestItem ) {
				return;
			}
			
			// For items named Energy Crystals, the energy is the item's named Energy value. Other
			// items give floor(BuyPrice * itemSalvageEnergyPerCredit) with a minimum of 20, e.g. a
			// price of 150 at rate 0.5 gives 75, and at rate 0.1 gives 15, raised to 20.
			int energyValue;
			if ( item.Name == "Energy Crystals" ) {
				energyValue = item.GetNamedItemValue( "Energy" );
			} else {
				energyValue = Mathf.Max(
					Mathf.FloorToInt( item.BuyPrice * GameManager.Config.itemSalvageEnergyPerCredit ),
					20 );
			}
			
			// add bonus of Expert Energy Extraction crew ability when transmuting an item
			float crewBonus = CharacterAbility.GetCrewAbilitySum("Expert Energy Extraction", "TransmuteBonus");
			
			// The crew bonus is truncated to an integer before adding, so the dialog text and the
			// granted amount match.
			int energySum = energyValue + (int)crewBonus;
			
			ShowConfirmDialog(
					Localize.GetText( "Inventory/Salvage", Localize.TextTable.Default ),
					string.Format(
						Localize.GetText( "Inventory/TransmuteConfirm", Localize.TextTable.Default ), item.LocalizedName, energySum ),
					Localize.GetText( "Menu/Ok", Localize.TextTable.Default ),
					Localize.GetText( "Menu/Cancel", Localize.TextTable.Default ),
					delegate( ConfirmDialogResult result ) {
						if ( result == ConfirmDialogResult.Ok ) {
							GameManager.State.Inventory.SetItem( InventoryPanel.SlotIdToInventoryIndex( slot.SlotId ), null, true );
							// The item is removed from the game state's inventory. A negative
							// amount passed to UseEnergy grants the salvage energy.
							GameManager.State.UseEnergy( -energySum, 0f );
							AudioManager.PlayUISound("Shop Transaction");
							GameManager.Achievements.UnlockAchievement("ACH_TRANSMUTE_LOOT");
						}
					} ); 
		}

		/// <summary>
		/// Switching to a controller restores selection to the last hovered slot, or to equipment
		/// slot 0 when none was recorded.
		/// </summary>
		void OnControllerChanged( bool controllerActive ) {
			if ( controllerActive ) {
				SelectSlot( _lastSelectedSlot != null ? _lastSelectedSlot.SlotId : 0 );
			}
		}
	}
}
