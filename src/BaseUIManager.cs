/*
 * Runs the base hub's HUD as a small state machine over UIState. Each location button disables the
 * base buttons, opens its screen and sets State. ReturnToBase closes whatever the current state
 * names and gives focus back to the base buttons. The scanner canvas fades in for the crew and
 * starmap views and fades out on return, closing the quest log with it. Awake claims the singleton
 * and enters Base, Start wires the button and InputManager listeners that OnDisable removes, and
 * the Exit listener is dropped while the pause menu is open and re-added when it hides.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PixelCrushers.DialogueSystem;
using DG.Tweening;

namespace Derelicts
{
    /// <summary>
    /// Hud manager
    /// </summary>
    public class BaseUIManager : MonoBehaviour 
    {
        /// <summary>
        /// Which view currently owns the HUD. ReturnToBase closes Inventory, Starmap and Governor
        /// screens itself; for the other states it only hides the scanner and restores the base
        /// buttons.
        /// </summary>
        public enum UIState { None, Base, Inventory, Starmap, Governor, Bar, Shop, Medical, Research}

        /// <summary>
        /// Returns the cached instance, or on first access searches the scene with FindObjectOfType
        /// and caches what it finds, which is null if no manager exists.
        /// </summary>
        public static BaseUIManager    Instance { get { if (_instance == null) _instance = FindObjectOfType<BaseUIManager>(); return _instance; } }
        /// <summary>
        /// Reads only the cache, so it stays false until Awake or a first Instance access has
        /// filled it; unlike Instance it never searches the scene.
        /// </summary>
        public static bool             HasInstance { get { return _instance != null; }}

        public CanvasGroup scannerCanvasGroup;
        public GameObject crewUICanvas;

        public Button menuButton;
        public Button crewButton;
        public Button inventoryButton;
        public ToggleButton questLogButton;
        public Button closeScannerButton;

        public GameObject starmapTitle;

        public PauseMenu pauseMenu;

        public StarmapScreen starmapScreen;
        public GovernorOfficeScreen governorScreen;
        public BarScreen barScreen;
        public BaseShop baseShop;
        public MedicalScreen medicalScreen;
        public ResearchScreen researchScreen;

        public QuestLogPanel questLogPanel;
        /// <summary>
        /// Going through this setter rather than _state keeps inventory input actions enabled
        /// exactly while the state is Inventory.
        /// </summary>
        public UIState State 
        { 
            get { return _state; } 
            set { _state = value; InputManager.InventoryActions.Enabled = ( _state == UIState.Inventory); } 
        }

        /// <summary>
        /// Location buttons. GetSelectedButton matches them by GameObject name and falls back to
        /// index 0, and ToggleBaseButtons may select index 0, so the array needs at least one
        /// element.
        /// </summary>
        public Button[] baseButtons;
        // Track the currently selected button
        private Button selectedButton = null;
        /// <summary>
        /// Looked up by child name in Awake rather than assigned in the inspector.
        /// </summary>
        private Button _scannerButton;
        private static BaseUIManager _instance;
        private UIState _state = UIState.None;

        /// <summary>
        /// Kept so ShowScanner can kill a running fade before starting the next one.
        /// </summary>
        private Tweener _scannerCanvasFader;
        /// <summary>
        /// Crew tab that was showing when ReturnToBase last closed the crew UI; OnScannerButton
        /// reopens that tab. Starts at Character.
        /// </summary>
        private CrewUI.UIMode _crewMode = CrewUI.UIMode.Character;

        /// <summary>
        /// Changed only by ShowQuestLog and HideQuestLog, which use it to ignore repeated calls.
        /// </summary>
        public bool IsQuestLogVisible { get; private set; }
        //--------------------------------------------------------------------------------------------------------------

        private void Awake()
        {
            // The first manager claims the singleton; a later duplicate destroys its own
            // GameObject.
            if ( _instance == null )
            {
                _instance = this;
            }
            else if ( this != _instance )
            {
                GameObject.Destroy( gameObject );
            }

            // Requires a direct child named ScannerButton that carries a Button component.
            _scannerButton = transform.Find( "ScannerButton" ).GetComponent<Button>();

            crewUICanvas.gameObject.SetActive( true );
            // Set through State so inventory actions start out disabled.
            State = UIState.Base;
        }
        //--------------------------------------------------------------------------------------------------------------
        private void Start()
        {
            scannerCanvasGroup.gameObject.SetActive( false );
            starmapTitle.gameObject.SetActive( false );

            // Each screen is initialized while still active and only then hidden; the shop is
            // initialized but not deactivated here.
            starmapScreen.Initialize();
            starmapScreen.gameObject.SetActive( false );

            barScreen.Initialize();
            barScreen.gameObject.SetActive( false );

            baseShop.Initialize();

            medicalScreen.gameObject.SetActive( false );
            researchScreen.gameObject.SetActive( false );

            questLogPanel.gameObject.SetActive( false );

            _scannerButton.onClick.AddListener( OnScannerButton );
            menuButton.onClick.AddListener( OnMenuButton );
            // Gives the pause menu the menu button's object, and OnHide re-adds the Exit listener
            // that opening the pause menu removes.
            pauseMenu.MenuButton = menuButton.gameObject;
            pauseMenu.OnHide += OnPauseMenuHide;

            crewButton.onClick.AddListener( OnCrewButton );
            inventoryButton.onClick.AddListener( OnInventoryButton );
            questLogButton.Button.onClick.AddListener( OnQuestLogButton );
            closeScannerButton.onClick.AddListener( OnCloseScannerButton );

            starmapScreen.OnLaunchButton += OnLaunchButton;

            // Input actions reuse the button handlers: PDA toggles the scanner like its button,
            // Menu toggles pause, and Tab3 toggles the quest log.
            InputManager.Instance.AddListener( InputManager.Actions.Exit, OnExitPressed );
            InputManager.Instance.AddListener( InputManager.Actions.PDA, OnScannerButton );
            InputManager.Instance.AddListener( InputManager.Actions.Menu, OnMenuButton );
            InputManager.Instance.AddListener( InputManager.Actions.Tab3, OnQuestLogButton );

            StartCoroutine( TutorialBarkCoroutine() );
            StartCoroutine( TutorialAllyDeadCoroutine() );
        }

        private IEnumerator TutorialBarkCoroutine()
        {
            // Energy is checked only after the 1.5 second wait, and the recharge tutorial fires
            // only if it is below the maximum at that moment.
            yield return new WaitForSeconds( 1.5f );

            if ( GameManager.State.Energy < GameManager.State.MaxEnergy )
            {
                Events.Tutorial( "11_Recharge" );
            } 
        }

        private IEnumerator TutorialAllyDeadCoroutine()
        {
            // The flag is read immediately. It is cleared after the medical bay tutorial fires, so
            // the tutorial does not repeat until the variable is set true again.
            if ( DialogueLua.GetVariable( "AllyIsDead" ).AsBool )
            {
                yield return new WaitForSeconds( 1.5f );
                Events.Tutorial( "14_MedBay" );
                DialogueLua.SetVariable( "AllyIsDead", false );
            }
        }

        /// <summary>
        /// Undoes Start's subscriptions. InputManager listeners are removed only when
        /// InputManager.HasInstance reports one.
        /// </summary>
        private void OnDisable()
        {
            _scannerButton.onClick.RemoveListener( OnScannerButton );
            menuButton.onClick.RemoveListener( OnMenuButton );
            pauseMenu.OnHide -= OnPauseMenuHide;

            crewButton.onClick.RemoveListener( OnCrewButton );
            inventoryButton.onClick.RemoveListener( OnInventoryButton );

            if ( questLogButton != null && questLogButton.Button != null )
            {
                questLogButton.Button.onClick.RemoveListener( OnQuestLogButton );
            }
            closeScannerButton.onClick.RemoveListener( OnCloseScannerButton );

            starmapScreen.OnLaunchButton -= OnLaunchButton;

            if ( InputManager.HasInstance )
            {
                InputManager.Instance.RemoveListener( InputManager.Actions.Exit, OnExitPressed );
                InputManager.Instance.RemoveListener( InputManager.Actions.PDA, OnScannerButton );
                InputManager.Instance.RemoveListener( InputManager.Actions.Menu, OnMenuButton );
                InputManager.Instance.RemoveListener( InputManager.Actions.Tab3, OnQuestLogButton );
            }
        }

        //--------------------------------------------------------------------------------------------------------------
        public void EnableTopMenu( bool enable )
        {
            // Covers the crew, inventory, quest log and close buttons only; the menu and scanner
            // buttons keep their state.
            crewButton.interactable         = enable;
            inventoryButton.interactable    = enable;
            questLogButton.Button.interactable     = enable;
            closeScannerButton.interactable = enable;
        }

        public void ShowPauseMenuButton( bool show, float duration = 0.3f )
        {
            // Fades the CanvasGroup on the menu button's parent, which must have one. Alpha is
            // reset to the start value first, so every fade runs the full range. Hiding
            // deactivates the button only when the fade completes.
            var group = menuButton.transform.parent.GetComponent<CanvasGroup>();

            if ( show )
            {
                menuButton.gameObject.SetActive( true );
                group.alpha = 0;
                group.DOFade( 1, duration );
            }
            else
            {
                group.alpha = 1;
                group.DOFade( 0, duration ).OnComplete( () => menuButton.gameObject.SetActive( false ) );
            }
        }

        public RectOffset GetMargins()
        {
            // Fixed HUD insets of 120 top and 63 bottom; left and right stay 0.
            return new RectOffset { top = 120, bottom = 63 };
        }

        public void ReturnToBase()
        {
            if ( _state == UIState.Inventory )
            {
                // Unsaved ability changes turn closing into a confirm dialog and an early return.
                // Ok applies the changes and finishes closing inside the callback. Cancel reverts
                // the changes and leaves the inventory open in Inventory state.
                if ( CrewUI.Instance.AbilityPanel.HasUnsavedChanges() )
                {
                    CrewUI.Instance.ShowConfirmDialog( Localize.GetText( "Ability/AbilityChanges" ), Localize.GetText( "Ability/Confirm" ), Localize.GetText( "Menu/Apply" ), Localize.GetText( "Menu/Cancel" ), (result) =>
                    {
                        if ( result == ConfirmDialogResult.Ok )
                        {
                            CrewUI.Instance.AbilityPanel.ApplyChanges();
                            // Mode is read before Hide so that _crewMode records the tab that was
                            // on screen.
                            _crewMode = CrewUI.Instance.Mode;
                            CrewUI.Instance.Hide();
                            ShowScanner( false );
                            State = UIState.Base;
                        }
                        else
                        {
                            CrewUI.Instance.AbilityPanel.CancelChanges();
                        }
                    } );

                    return;
                }
                else
                {
                    _crewMode = CrewUI.Instance.Mode;
                    CrewUI.Instance.Hide();
                }
            }
            else if ( _state == UIState.Starmap )
            {
                // The starmap title fades over 0.25 s and is deactivated only when that tween
                // completes.
                starmapTitle.GetComponent<CanvasGroup>().DOFade( 0, 0.25f ).OnComplete( () => starmapTitle.SetActive( false ) ); 
                starmapScreen.Show( false );
            }
            else if ( _state == UIState.Governor )
            {
                governorScreen.Show( false );
            }

            ShowScanner( false );
            ToggleBaseButtons( true );

            // Fires the base introduction tutorial event on every return that reaches this point.
            Events.Tutorial( "01_Base_Introduction" );
            State = UIState.Base;
        }

        /// <summary>
        /// Opens the governor screen, either instantly or with its normal show, and enters Governor
        /// state. Disabling the base buttons is left to the caller, as OnGovernorButton does.
        /// </summary>
        public void VisitGovernor( bool quick )
        {
            if ( quick )
            {
                governorScreen.ShowQuick();
            }
            else
            {
                governorScreen.Show( true );
            }
            State = UIState.Governor;
        }

        //--------------------------------------------------------------------------------------------------------------

        private void ShowScanner( bool show )
        {
            // Stop tweening if we have an active tweener
            if ( _scannerCanvasFader != null && _scannerCanvasFader.IsActive() )
            {
                // Killing the tween stops a pending hide from running its OnComplete, which would
                // otherwise deactivate the canvas after a show has started.
                _scannerCanvasFader.Kill();
            }

            // Resets alpha to the fade's start value: 0 when showing, 1 when hiding.
            scannerCanvasGroup.alpha = (float)(show ? 0 : 1);

            if ( show )
            {
                scannerCanvasGroup.gameObject.SetActive( true );

                _scannerCanvasFader = scannerCanvasGroup.DOFade( 1, 0.25f );
            }
            else if ( scannerCanvasGroup.gameObject.activeSelf )
            {
                // The quest log is closed together with the scanner.
                HideQuestLog();

                _scannerCanvasFader = scannerCanvasGroup.DOFade( 0, 0.25f ).OnComplete( () => scannerCanvasGroup.gameObject.SetActive( false ) );
            }
        }

        private void OnExitPressed()
        {
            if ( pauseMenu.IsVisible )
            {
                return;
            }

            // Pause opens from Exit only in Base or Inventory state. The listener is removed so
            // Exit does nothing more while the pause menu is open, until OnPauseMenuHide re-adds
            // it.
            if ( _state != UIState.Base && _state != UIState.Inventory )
            {
                return;
            }

            InputManager.Instance.RemoveListener( InputManager.Actions.Exit, OnExitPressed );

            pauseMenu.Show( true );
        }

        private void OnPauseMenuHide()
        {
            InputManager.Instance.AddListener( InputManager.Actions.Exit, OnExitPressed );
        }

        private void OnScannerButton()
        {
            if ( pauseMenu.IsVisible )
            {
                return;
            }

            // Acts as a toggle. If the crew UI is showing, it closes through ReturnToBase.
            // Otherwise it opens only from Base state, in the remembered tab. If _crewMode is
            // neither Character nor Inventory, no tab is shown but the state still becomes
            // Inventory.
            if ( CrewUI.Instance.Mode != CrewUI.UIMode.Hidden )
            {
                OnCloseScannerButton();
                return;
            }

            if ( _state != UIState.Base )
            {
                return;
            }

            ShowScanner( true );
            CrewUI.Instance.gameObject.SetActive( true );

            if ( _crewMode == CrewUI.UIMode.Character )
            {
                CrewUI.Instance.ShowCharacter( -1 );
            }
            else if ( _crewMode == CrewUI.UIMode.Inventory )
            {
                CrewUI.Instance.ShowInventory( -1 );
            }

            State = UIState.Inventory;
        }

        public void OnMenuButton()
        {
            if ( !pauseMenu.IsVisible )
            {
                // Remembers the focused object if it is a Button, so ToggleBaseButtons(true) can
                // give it focus again after the pause menu closes.
                if ( EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponent<Button>() )
                {
                    selectedButton = EventSystem.current.currentSelectedGameObject.GetComponent<Button>();
                }

                ToggleBaseButtons( false );
                InputManager.Instance.RemoveListener( InputManager.Actions.Exit, OnExitPressed );
                pauseMenu.Show( true );
            }
            else
            {
                ToggleBaseButtons( true );
                pauseMenu.Show( false );
            }
        }

        private void OnCrewButton()
        {
            // When the crew UI is already open, the quest log is closed before switching to the
            // character tab.
            if ( CrewUI.Instance.Mode != CrewUI.UIMode.Hidden )
            {
                HideQuestLog();
            }

            CrewUI.Instance.ShowCharacter( -1 );
        }

        private void OnInventoryButton()
        {
            if ( CrewUI.Instance.Mode != CrewUI.UIMode.Hidden )
            {
                HideQuestLog();
            }
            CrewUI.Instance.ShowInventory( -1 );
        }

        private void OnQuestLogButton()
        {
            // Ignored unless the crew UI is visible and the pause menu is not.
            if ( !CrewUI.Instance.IsVisible || pauseMenu.IsVisible )
            {
                return;
            }

            if ( !IsQuestLogVisible )
            {
                ShowQuestLog();
            }
            else
            {
                HideQuestLog();
            }
        }

        public void ShowQuestLog()
        {
            if ( !IsQuestLogVisible )
            {
                // The hand panel is deactivated while the log is open, and HideQuestLog
                // reactivates it.
                CrewUI.Instance.HandPanel.IsActive = false;
                questLogPanel.Show();
                IsQuestLogVisible = true;
                questLogButton.SetSelected( true );
            }
        }

        public void HideQuestLog()
        {
            if ( IsQuestLogVisible )
            {
                questLogPanel.Hide();
                questLogButton.SetSelected( false );
                CrewUI.Instance.HandPanel.IsActive = true;
                IsQuestLogVisible = false;
            }
        }

        private void OnCloseScannerButton()
        {
            ReturnToBase();
        }

        public void OnShipButton()
        {
            // Stores the matching location button so ToggleBaseButtons(true) on return refocuses
            // it. Disabling the buttons clears the current selection.
            selectedButton = GetSelectedButton( "ship" );
            ToggleBaseButtons( false );

            ShowScanner( true );

            var group = starmapTitle.GetComponent<CanvasGroup>();
            group.alpha = 0;
            starmapTitle.SetActive( true );
            group.DOFade( 1, 0.25f );

            starmapScreen.Show( true );
            State = UIState.Starmap;
        }

        public void OnGovernorButton()
        {
            selectedButton = GetSelectedButton( "governor" );
            ToggleBaseButtons( false );

            VisitGovernor( false );
        }

        public void OnBarButton()
        {
            selectedButton = GetSelectedButton( "bar" );
            ToggleBaseButtons( false );

            barScreen.Show(true);
            State = UIState.Bar;
        }

        public void OnShopButton()
        {
            selectedButton = GetSelectedButton( "shop" );
            ToggleBaseButtons( false );
            
            baseShop.Show(true);
            State = UIState.Shop;
        }

        public void OnMedicalButton()
        {
            selectedButton = GetSelectedButton( "medical" );
            ToggleBaseButtons( false );

            medicalScreen.Show( true );
            State = UIState.Medical;
        }

        public void OnResearchButton()
        {
            selectedButton = GetSelectedButton( "research" );
            ToggleBaseButtons( false );
         
            researchScreen.Show( true );
            State = UIState.Research;
        }

        private void OnLaunchButton( SavedShipInfo ship )
        {
            // When starmap refill is on, GetEnergyRefillCost returns the credit cost and outputs
            // the energy amount. For example, amount 3 goes to UseEnergy as -3 and eCost credits
            // are spent. The ship launches whether or not a refill happened.
            if ( GameManager.State.StarmapEnergyRefill )
            {
                var eCost = GameManager.State.GetEnergyRefillCost( out int ammount );
                if ( ammount > 0 )
                {
                    GameManager.State.UseEnergy( -ammount, 0, true );
                    GameManager.State.UseCredits( eCost, true );
                }
            }

            GameManager.Instance.StartShip( ship, false );
        }

        private Button GetSelectedButton( string name )
        {
            for ( int i = 0; i < baseButtons.Length; i++ )
            {
                // Case-insensitive match on the name plus "button". For example, "ship" matches an
                // object named ShipButton.
                if ( baseButtons[i].name.ToLower() == name.ToLower() + "button" )
                {
                    return baseButtons[i];
                }
            }

            // With no match, the first location button is returned.
            return baseButtons[0];
        }

        public void ToggleBaseButtons( bool on )
        {
            for ( int i = 0; i < baseButtons.Length; i++ )
            {
                baseButtons[i].interactable = on;
            }

            // Disabling clears the EventSystem selection. Enabling focuses the last remembered
            // button, or the first button if none has been stored; selectedButton is never reset
            // to null.
            if ( !on )
            {
                EventSystem.current.SetSelectedGameObject( null );
            }
            else if ( selectedButton != null )
            {
                selectedButton.Select();
            }
            else
            {
                baseButtons[0].Select();
            }
        }
    }
}
