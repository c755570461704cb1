/*
 * Owns the game's InControl action sets, tracks whether a controller or keyboard and mouse is
 * driving input, moves an on-screen cursor and dispatches per-action callbacks. Awake builds the
 * cursor canvas and the five action sets; each set reports input-type changes to
 * OnInputTypeChanged, which swaps between the OS cursor and the canvas cursor. UI state changes
 * enable one context set at a time. Listeners added with AddListener wait in a pending list until
 * LateUpdate merges them, and PushListeners/PopListeners save and restore whole listener sets.
 * ProcessKeybinds copies and dedupes bindings from the default set into the context sets, adding
 * controller bindings first when controllerSupport is on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	public class InputManager : MonoBehaviour
	{
		private static InputManager _instance;
		public Vector2 controllerDeadzone {
			get { return _controllerDeadzone; }
			private set { }
		}

		private Vector2 _controllerDeadzone = new Vector2 (0.5f, 0.25f);

		/// <summary>
		/// Seconds a held navigation direction waits before its first repeat; later repeats use
		/// _moveRepeatRate. Holding Right sends moves at about 0, 0.3, 0.4 and 0.5 seconds of
		/// unscaled time.
		/// </summary>
		private const float _moveRepeatDelay = 0.3f;
		private const float _moveRepeatRate = 0.1f;

		/// <summary>
		/// Resolves in three steps: the cached instance, then a scene search, then a fresh instance
		/// from the prefab through Create.
		/// </summary>
		public static InputManager Instance
		{
			get
			{
				if(_instance == null)
				{
					_instance = GameObject.FindObjectOfType<InputManager>();

					if (_instance == null)
					{
						_instance = Create();
					}
				}
				
				return _instance;
			}
		}

		/// <summary>
		/// Checks only the cache and never searches or creates, so callers can test for an instance
		/// without spawning one.
		/// </summary>
		public static bool HasInstance { get { return _instance != null; } }

		public bool IsControllerActive { get; private set; }

		public float cursorSensitivity;
		/// <summary>
		/// Assigned in Awake of the instance that survives the singleton check, so they are null
		/// before any InputManager has woken.
		/// </summary>
		public static DefaultActionSet Actions;
		public static MapActionSet MapActions;
		public static RoomActionSet RoomActions;
		public static InventoryActionSet InventoryActions;
		public static CombatActionSet CombatActions;

		/// <summary>
		/// These three fire from Update only while no listener set has been pushed.
		/// </summary>
		public System.Action onSelect;
		public System.Action onCancel;
		public System.Action onExit;
		public System.Action<bool> onControllerChanged;
		public bool controllerSupport;
		/// <summary>
		/// The "Cursor" child of the instantiated cursor canvas; its anchoredPosition is kept in
		/// UIManager.ReferenceResolution units.
		/// </summary>
		private RectTransform _cursor;

		/// <summary>
		/// Stored as a fraction of the screen size, so the delta does not depend on resolution.
		/// </summary>
		private Vector2 _lastMousePosition;
		/// <summary>
		/// Whether callers want the canvas cursor; in controller mode it is only shown while this
		/// is set.
		/// </summary>
		private bool _cursorEnabled = false;
		/// <summary>
		/// Seconds until SendNavigationEvents may send the next move event; _isRepeating picks the
		/// short or long delay.
		/// </summary>
		private float _dpadTimer;
		private bool _isRepeating;
		private bool _useSoftCursor;
		private Vector2 _mouseDelta;
		private UIManager.UIState _uiState;

		/// <summary>
		/// Turning this on shows the canvas cursor even with a mouse. Turning it off hides the
		/// cursor only when no controller is active, because controller mode keeps using it.
		/// </summary>
		public bool UseSoftCursor
		{
			get { return _useSoftCursor; }
			set
			{
				_useSoftCursor = value;
				if (_useSoftCursor)
				{
					_cursorEnabled = true;
					_cursor.gameObject.SetActive(true);
					Cursor.visible = false;
				}
				else if (!IsControllerActive)
				{
					_cursorEnabled = false;
                    _cursor.gameObject.SetActive(false);
					Cursor.visible = true;
				}
			}
		}

		/// <summary>
		/// Returns screen pixels in both modes, converting the canvas cursor from reference units
		/// when a controller is active.
		/// </summary>
		public Vector2 CursorPosition
		{
			get
			{
				if (!IsControllerActive)
				{
					return Input.mousePosition;
				}

				return CursorToScreenPosition();
			}
		}

		public Vector2 MouseDelta
		{
			get { return _mouseDelta; }
		}

		/// <summary>
		/// RemoveListener matches entries on both the action and the callback delegate.
		/// </summary>
		private struct ListenerPair
		{
			public PlayerAction action;
			public System.Action callback;
		}

		/// <summary>
		/// Per-frame snapshot of _currentCallbackSet that Update iterates, so callbacks may add,
		/// remove or pop listeners without changing the list being walked.
		/// </summary>
		private List<ListenerPair> _callbacks = new List<ListenerPair>();
		/// <summary>
		/// Listeners waiting for LateUpdate to merge them into the active set.
		/// </summary>
		private List<ListenerPair> _newCallbacks = new List<ListenerPair>();
		private Stack<List<ListenerPair>> _callbacksStack = new Stack<List<ListenerPair>>();
		private List<ListenerPair> _currentCallbackSet = new List<ListenerPair>();

		/// <summary>
		/// Loads the "UI/Input Manager" prefab from Resources; the prefab must carry an
		/// InputManager component.
		/// </summary>
		public static InputManager Create()
		{
			Debug.Log("InputManager.Create()");
			_instance = GameObject.Instantiate((GameObject) Resources.Load("UI/Input Manager")).GetComponent<InputManager>();

			return _instance;
		}

		private void Awake()
		{
			// A second instance destroys itself and returns before creating a cursor or action
			// sets, so only the first one builds them.
			if (_instance == null)
			{
				_instance = this;
			} else if (_instance != this)
			{
				Destroy(gameObject);
				return;
			}

			CreateCursorCanvas();
			
			Cursor.visible = true;
			_cursorEnabled = false;
            if (_cursor != null)
                _cursor.gameObject.SetActive(false);

			Actions = new DefaultActionSet();
			Actions.OnLastInputTypeChanged += OnInputTypeChanged;

			MapActions = new MapActionSet();
			MapActions.OnLastInputTypeChanged += OnInputTypeChanged;

			RoomActions = new RoomActionSet();
			RoomActions.OnLastInputTypeChanged += OnInputTypeChanged;

			InventoryActions = new InventoryActionSet();
			InventoryActions.OnLastInputTypeChanged += OnInputTypeChanged;
			// The inventory set starts disabled; the other context sets stay enabled until the
			// first UI state change picks one.
			InventoryActions.Enabled = false;

			CombatActions = new CombatActionSet();
			CombatActions.OnLastInputTypeChanged += OnInputTypeChanged;

            // Subscribes only if the scene manager already exists when Awake runs.
            if (GameSceneManager.HasInstance)
            {
                GameSceneManager.Instance.OnScenesLoaded += OnScenesLoaded;
            }

			InControlInputModule inModule = GameObject.FindObjectOfType<InControlInputModule>();
			if (inModule != null)
			{
				// Without controller support the UI input module gets no InControl submit, cancel
				// or move actions.
				if (controllerSupport)
				{
					inModule.SubmitAction = Actions.Select;
					inModule.CancelAction = Actions.Cancel;
					inModule.MoveAction = Actions.Move;
				}
				else
				{
					inModule.SubmitAction = null;
					inModule.CancelAction = null;
					inModule.MoveAction = null;
				}
				
			}
		}

		private void Start()
		{
			// Subscribed in Start, after every object's Awake, so GameManager settings can be
			// reached.
			Events.OnUIStateChanged += OnUIStateChanged;
			
			if (GameManager.HasInstance && GameManager.Settings != null)
			{
				GameManager.Settings.AddListener("Input/ResetKeys", OnResetKeysPressed);
			}
		}

		/// <summary>
		/// Resets the icon sprite sheet and removes every handler attached in Awake and Start.
		/// </summary>
		private void OnDestroy()
		{
			MaterialReferenceManager.instance.SetControlIconSpriteSheet(null);

			Actions.OnLastInputTypeChanged -= OnInputTypeChanged;
			MapActions.OnLastInputTypeChanged -= OnInputTypeChanged;
			RoomActions.OnLastInputTypeChanged -= OnInputTypeChanged;
			InventoryActions.OnLastInputTypeChanged -= OnInputTypeChanged;
			CombatActions.OnLastInputTypeChanged -= OnInputTypeChanged;
            Events.OnUIStateChanged -= OnUIStateChanged;
			
			if (GameManager.HasInstance && GameManager.Settings != null)
			{
				GameManager.Settings.RemoveListener("Input/ResetKeys", OnResetKeysPressed);
			}

			if (GameSceneManager.HasInstance)
			{
				GameSceneManager.Instance.OnScenesLoaded -= OnScenesLoaded;
			}
		}

		public void CreateCursorCanvas()
		{
			GameObject cursorCanvas = GameObject.Instantiate((GameObject)Resources.Load("UI/CursorCanvas"));
			// Requires the canvas prefab to have a direct child named "Cursor".
			_cursor = cursorCanvas.transform.Find("Cursor").transform as RectTransform;
		}

		/// <summary>
		/// The default set stays enabled; only the four context sets are switched off.
		/// </summary>
		public void DisableOtherActions()
		{
			MapActions.Enabled = false;
			RoomActions.Enabled = false;
			InventoryActions.Enabled = false;
			CombatActions.Enabled = false;
		}

		public void EnableOtherActions()
		{
			// Reapplies the last recorded UI state, which turns back on the one context set it
			// selects.
			OnUIStateChanged(_uiState);
		}

		/// <summary>
		/// Records the request even in mouse mode, so OnInputTypeChanged can show the cursor on a
		/// later switch to a controller.
		/// </summary>
		public void SetCursorEnabled(bool enable) 
		{
			if (_cursor == null)
			{
				return;
			}

			_cursorEnabled = enable;
            _cursor.gameObject.SetActive(IsControllerActive ? enable : false);
		}

		/// <summary>
		/// Queued rather than added directly: a listener added during a frame does not fire until
		/// the frame after LateUpdate merges it.
		/// </summary>
		public void AddListener(PlayerAction action, System.Action callback)
		{
			ListenerPair pair = new ListenerPair();
			pair.action = action;
			pair.callback = callback;
            
			_newCallbacks.Add(pair);
		}

		/// <summary>
		/// Saves the active set and starts an empty one. Pending listeners are not saved;
		/// LateUpdate merges them into the new set.
		/// </summary>
		public void PushListeners()
		{
			_callbacksStack.Push(_currentCallbackSet);
			_currentCallbackSet = new List<ListenerPair>();
		}

		/// <summary>
		/// Drops the active and pending listeners and queues the popped set as pending, so the
		/// restored listeners fire again after the next LateUpdate. An empty stack leaves
		/// everything unchanged.
		/// </summary>
		public void PopListeners()
		{
			if(_callbacksStack.Count > 0)
			{
				_newCallbacks.Clear();
				_currentCallbackSet.Clear();
				_newCallbacks.AddRange(_callbacksStack.Pop());
			}
		}

		/// <summary>
		/// Removes only the first matching entry from each list; the break right after Remove stops
		/// the enumeration before the modified list is walked further. A listener added twice needs
		/// two calls.
		/// </summary>
		public void RemoveListener(PlayerAction action, System.Action callback)
		{
			foreach(ListenerPair pair in _currentCallbackSet)
			{
				if (pair.action == action && pair.callback == callback)
				{
					_currentCallbackSet.Remove(pair);
					break;
				}
			}
			
			foreach (ListenerPair pair in _newCallbacks)
			{
				if (pair.action == action && pair.callback == callback)
				{
					_newCallbacks.Remove(pair);
					break;
				}
			}
		}

		private void OnScenesLoaded()
		{
			if (GameManager.HasInstance)
			{
				// Keybinds are reloaded after each scene load.
				GameManager.Settings.LoadKeybinds();
			}
		}

		private void OnUIStateChanged(UIManager.UIState state)
		{
			// Each of the four known states enables exactly one context set. Any other state
			// leaves the enables unchanged but is still recorded for EnableOtherActions.
			switch (state)
			{
				case UIManager.UIState.Map:
					MapActions.Enabled = true;
					RoomActions.Enabled = false;
					InventoryActions.Enabled = false;
					CombatActions.Enabled = false;
					break;

				case UIManager.UIState.Room:
					MapActions.Enabled = false;
					RoomActions.Enabled = true;
					InventoryActions.Enabled = false;
					CombatActions.Enabled = false;
					break;

				case UIManager.UIState.CrewUI:
					MapActions.Enabled = false;
					RoomActions.Enabled = false;
					InventoryActions.Enabled = true;
					CombatActions.Enabled = false;
					break;

				case UIManager.UIState.Combat:
					MapActions.Enabled = false;
					RoomActions.Enabled = false;
					InventoryActions.Enabled = false;
					CombatActions.Enabled = true;
					break;
			}

			_uiState = state;
		}

		private void OnInputTypeChanged(BindingSourceType type)
		{
			// Any non-device input switches to mouse mode. Device input switches to controller
			// mode only with controllerSupport. Both branches act only on a change, so repeated
			// events of the same type do nothing.
			if (type != BindingSourceType.DeviceBindingSource)
			{
				if (IsControllerActive)
				{
					IsControllerActive = false;
					Cursor.visible = true;
                    if (_cursor != null)
						_cursor.gameObject.SetActive(false);
					MaterialReferenceManager.instance.SetControlIconSpriteSheet(null);
					onControllerChanged.SafeInvoke(false);
				}
			}
			else if(controllerSupport)
			{
				if (!IsControllerActive)
				{
					IsControllerActive = true;
					Cursor.visible = false;
					
					if (_cursor != null)
					{
						if (_cursorEnabled)
						{
							_cursor.gameObject.SetActive(true);
						}

						Vector2 cursorPos = MouseToCursorPosition();
						Vector2 res = UIManager.ReferenceResolution;

						// A mouse position outside the reference area puts the cursor at the
						// centre. For example, with a 1920x1080 reference, (2000, 500) becomes
						// (960, 540).
						if (cursorPos.x < 0 || cursorPos.x > res.x || cursorPos.y < 0 || cursorPos.y > res.y)
						{
							cursorPos = new Vector2(res.x * 0.5f, res.y * 0.5f);
						}
						
						_cursor.anchoredPosition = cursorPos;

						MaterialReferenceManager.instance.SetControlIconSpriteSheet("PS4_Icons");
						
					}
					onControllerChanged.SafeInvoke(true);
				}
			}
		}

		/// <summary>
		/// Scales reference units to pixels. With a 1920x1080 reference on a 2560x1440 screen,
		/// (960, 540) becomes (1280, 720).
		/// </summary>
		private Vector2 CursorToScreenPosition()
		{
			Vector2 pos = _cursor.anchoredPosition;
			pos.x = (pos.x / UIManager.ReferenceResolution.x) * Screen.width;
			pos.y = (pos.y / UIManager.ReferenceResolution.y) * Screen.height;
			return pos;
		}

		/// <summary>
		/// X is scaled to the reference height times the camera aspect, not to the reference width.
		/// A 1080 reference height at aspect 2.4 gives a width of 2592, so the right screen edge
		/// maps to x = 2592.
		/// </summary>
		private Vector2 MouseToCursorPosition(bool clamp = false)
		{
			Vector3 pos = Input.mousePosition;
			float width = UIManager.ReferenceResolution.y * Camera.main.aspect;
			pos.x = (pos.x / Screen.width) * width;
			pos.y = (pos.y / Screen.height) * UIManager.ReferenceResolution.y;

			if (clamp)
			{
				pos.x = Mathf.Clamp(pos.x, 0, width);
				pos.y = Mathf.Clamp(pos.y, 0, UIManager.ReferenceResolution.y);
			}

			return pos;
		}

		/// <summary>
		/// Update is called every frame, if the MonoBehaviour is enabled.
		/// </summary>
		private void Update()
		{
			//mouse delta
			Vector2 curMousePosition = new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
			// Previous minus current, so moving the mouse right gives a negative x. Going from 0.5
			// to 0.6 of the screen width gives -0.1.
			_mouseDelta = _lastMousePosition - curMousePosition;
			_lastMousePosition = curMousePosition;
			
			if (IsControllerActive)
			{
				if(_cursorEnabled && _cursor != null)
				{
					Vector2 position = _cursor.anchoredPosition;
					// Moves the cursor by sensitivity times the stick value each frame, not scaled
					// by frame time, then clamps it to the reference area.
					position += cursorSensitivity * Actions.Move.Value;
					Vector2 res = UIManager.ReferenceResolution;
					position.x = Mathf.Clamp(position.x, 0, res.x);
					position.y = Mathf.Clamp(position.y, 0, res.y);
					_cursor.anchoredPosition = position;
				}
			}
			else if(UseSoftCursor)
			{
				// The soft cursor follows the mouse, clamped to the aspect-scaled reference area.
				_cursor.anchoredPosition = MouseToCursorPosition(true);
			}

			if (InventoryActions.Enabled)
			{
				SendNavigationEvents();
			}
			
			// The snapshot lets callbacks change listeners safely during this loop; those changes
			// take effect next frame.
			_callbacks.Clear();
			_callbacks.AddRange(_currentCallbackSet);

			foreach (ListenerPair pair in _callbacks)
			{
				if (pair.action.WasPressed)
				{
					pair.callback.Invoke();
				}
			}

			// The global select, cancel and exit events are suppressed while any listener set is
			// pushed.
			if (_callbacksStack.Count == 0)
			{
				if (Actions.Select.WasPressed)
				{
					onSelect.SafeInvoke();
				}
				if (Actions.Cancel.WasPressed)
				{
					onCancel.SafeInvoke();
				}
				if (Actions.Exit.WasPressed)
				{
					onExit.SafeInvoke();
				}
			}
		}

		private void LateUpdate()
		{
			if (_newCallbacks.Count > 0)
			{
				// Runs after every Update, so listeners added this frame take part from the next
				// frame on.
				_currentCallbackSet.AddRange(_newCallbacks);
                _newCallbacks.Clear();
			}
		}

		private void SendNavigationEvents()
		{
			// No navigation is sent while the pause menu or the Lua console is open.
			if (UIManager.IsPauseMenuVisible)
			{
				return;
			}

			if (LuaConsole.Instance != null && LuaConsole.Instance.IsVisible)
			{
				return;
			}
			
			if (_dpadTimer <= 0)
			{
				AxisEventData data = new AxisEventData(EventSystem.current);
				data.moveDir = MoveDirection.None;

				GameObject current = EventSystem.current.currentSelectedGameObject;

				// Only one direction is sent per event, checked in the order Right, Left, Up,
				// Down; a diagonal goes right or left.
				if (Actions.Move.Right)
				{
					data.moveDir = MoveDirection.Right;
				}
				else if (Actions.Move.Left)
				{
					data.moveDir = MoveDirection.Left;
				}
				else if (Actions.Move.Up)
				{
					data.moveDir = MoveDirection.Up;
				}
				else if (Actions.Move.Down)
				{
					data.moveDir = MoveDirection.Down;
				}

				if (data.moveDir != MoveDirection.None)
				{
					ExecuteEvents.Execute(current, data, ExecuteEvents.moveHandler);
					// The first move of a hold waits 0.3 s before repeating, and later moves wait
					// 0.1 s.
					_dpadTimer = _isRepeating ? _moveRepeatRate : _moveRepeatDelay;
					_isRepeating = true;
				}
				else
				{
					_isRepeating = false;
				}
			}

			// The timer runs on unscaled time, so navigation repeats also work while the game's
			// time scale is zero.
			_dpadTimer -= Time.unscaledDeltaTime;

			// Releasing the stick clears the timer, so the next press fires at once. _isRepeating
			// resets on the following idle frame, so that press again waits the long delay.
			if (Actions.Move.Value == Vector2.zero)
			{
				_dpadTimer = 0;
			}
		}

		/// <summary>
		/// The setting value is ignored; any trigger resets, saves and refreshes an open settings
		/// panel.
		/// </summary>
		private void OnResetKeysPressed(object value)
		{
			Debug.Log("Reset keys to default");
			ResetAllKeybinds();
			GameManager.Settings.SaveKeybinds();
			
            if (GameSettingsPanel.ActivePanel != null)
            {
                GameSettingsPanel.ActivePanel.UpdateControls();
            }
		}

		public void ResetAllKeybinds()
		{
			Actions.Reset();
			MapActions.Reset();
			RoomActions.Reset();
			InventoryActions.Reset();
			CombatActions.Reset();
		}

		/// <summary>
		/// Copies fresh binding objects rather than sharing the source's. Key bindings replace all
		/// of the destination's bindings, device ones included, but only when the source has any
		/// key bindings; otherwise the destination keeps its own.
		/// </summary>
		private void CopyKeybind(PlayerAction source, PlayerAction destination)
		{
			var keyBindings = source.Bindings.OfType<KeyBindingSource>();

			if (keyBindings.Any())
			{
				destination.ClearBindings();
				
				foreach (KeyBindingSource keyBinding in keyBindings)
				{
					destination.AddBinding(new KeyBindingSource(keyBinding.Control));
				}
			}

			if (controllerSupport)
			{
				var controllerBindings = source.Bindings.OfType<DeviceBindingSource>();

				if (controllerBindings.Any())
				{
					// Walks backwards so removing an entry does not shift indices that are still
					// to be checked.
					for (int bindingIdx = destination.Bindings.Count - 1; bindingIdx >= 0; bindingIdx--)
					{
						if (destination.Bindings[bindingIdx].BindingSourceType == BindingSourceType.DeviceBindingSource)
						{
							destination.RemoveBindingAt(bindingIdx);
						}
					}
					foreach (DeviceBindingSource deviceBinding in controllerBindings)
					{
						destination.AddBinding(new DeviceBindingSource(deviceBinding.Control));
					}
				}
			}
		}

		/// <summary>
		/// Keeps the first binding of each key combo in its original order, so [A, Left, A] becomes
		/// [A, Left]. Bindings that are not key bindings are dropped, because only the kept keys
		/// are added back.
		/// </summary>
		private void CleanDuplicateBinds(PlayerAction action) {
			List<KeyCombo> combos = new List<KeyCombo>();

			var keyBindings = action.Bindings.OfType<KeyBindingSource>();
			List<KeyBindingSource> keyList = new List<KeyBindingSource>();

			foreach (KeyBindingSource keyBinding in keyBindings)
			{
				if (!combos.Contains(keyBinding.Control))
				{
					keyList.Add(new KeyBindingSource(keyBinding.Control));
					combos.Add(keyBinding.Control);
				}
			}

			action.ClearBindings();

			foreach (var binding in keyList)
			{
				action.AddBinding(binding);
			}
		}

		public void ProcessKeybinds()
		{
			// PDA also opens the room actions.
			CopyKeybind(Actions.PDA, MapActions.EnterRoom);
			// Deduplication runs after these copies but before CopyKeybinds, so only the movement
			// copies get the deduped lists.
			CopyKeybind(Actions.PDA, RoomActions.ExitRoom);

			// We don't want duplicate keys here or the input messes up.
			CleanDuplicateBinds(Actions.MoveLeft);
			CleanDuplicateBinds(Actions.MoveRight);
			CleanDuplicateBinds(Actions.MoveUp);
			CleanDuplicateBinds(Actions.MoveDown);

			if (controllerSupport)
			{
				// Coroutine needed to let the console collect the input binds first.
				StartCoroutine(ConsoleInput());
			}			
			else
			{
				CopyKeybinds();
			}
		}

		private IEnumerator ConsoleInput()
		{
			// The combat set keeps its device bindings; only these four sets are stripped.
			RemoveConsoleInput(Actions);
			RemoveConsoleInput(InventoryActions);
			RemoveConsoleInput(MapActions);
			RemoveConsoleInput(RoomActions);

			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			// Only the default set gets controller bindings here; the context sets get movement
			// and page bindings from CopyKeybinds afterwards.
			AddConsoleInput();
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			CopyKeybinds();
		}
		
		private void RemoveConsoleInput(PlayerActionSet set) 
		{
			for (int actionIdx = 0; actionIdx < set.Actions.Count; actionIdx++)
			{
				// After a removal the index steps back, so the binding that shifts into the freed
				// slot is checked too.
				for (int bindingIdx = 0; bindingIdx < set.Actions[actionIdx].Bindings.Count; bindingIdx++)
				{
					if (set.Actions[actionIdx].Bindings[bindingIdx].BindingSourceType == BindingSourceType.DeviceBindingSource)
					{
						set.Actions[actionIdx].RemoveBindingAt(bindingIdx);
						bindingIdx--;
					}
				}
			}
		}

		private void AddConsoleInput() 
		{
			Actions.MoveUp.AddDefaultBinding(InputControlType.DPadUp);
			Actions.MoveDown.AddDefaultBinding(InputControlType.DPadDown);
			Actions.MoveLeft.AddDefaultBinding(InputControlType.DPadLeft);
			Actions.MoveRight.AddDefaultBinding(InputControlType.DPadRight);

			Actions.MoveUp.AddDefaultBinding(InputControlType.LeftStickUp);
			Actions.MoveDown.AddDefaultBinding(InputControlType.LeftStickDown);
			Actions.MoveLeft.AddDefaultBinding(InputControlType.LeftStickLeft);
			Actions.MoveRight.AddDefaultBinding(InputControlType.LeftStickRight);

			Actions.Select.AddDefaultBinding(InputControlType.Action1);
			Actions.Cancel.AddDefaultBinding(InputControlType.Action2);
			// Cancel and Exit share the same button, so one press reports both.
			Actions.Exit.AddDefaultBinding(InputControlType.Action2);

			Actions.PDA.AddDefaultBinding(InputControlType.Start);
			Actions.Menu.AddDefaultBinding(InputControlType.View);
			Actions.AlternativeAction.AddDefaultBinding(InputControlType.Action3);
			Actions.AlternativeAction2.AddDefaultBinding(InputControlType.Action4);
			Actions.AlternativeAction3.AddDefaultBinding(InputControlType.LeftStickButton);

			Actions.NextTab.AddDefaultBinding(InputControlType.RightBumper);
			Actions.PreviousTab.AddDefaultBinding(InputControlType.LeftBumper);
			Actions.NextPage.AddDefaultBinding(InputControlType.RightTrigger);
			Actions.PreviousPage.AddDefaultBinding(InputControlType.LeftTrigger);

			Actions.ScrollLeft.AddDefaultBinding(InputControlType.RightStickLeft);
			Actions.ScrollRight.AddDefaultBinding(InputControlType.RightStickRight);

			Actions.ScrollUp.AddDefaultBinding(InputControlType.RightStickUp);
			Actions.ScrollDown.AddDefaultBinding(InputControlType.RightStickDown);
		}

		/// <summary>
		/// Each context set's movement and page actions mirror the default set's, using
		/// CopyKeybind's replace rules.
		/// </summary>
		private void CopyKeybinds() 
		{
			CopyKeybind(Actions.MoveLeft, MapActions.LookLeft);
			CopyKeybind(Actions.MoveRight, MapActions.LookRight);
			CopyKeybind(Actions.MoveUp, MapActions.LookUp);
			CopyKeybind(Actions.MoveDown, MapActions.LookDown);

			CopyKeybind(Actions.MoveLeft, InventoryActions.MoveLeft);
			CopyKeybind(Actions.MoveRight, InventoryActions.MoveRight);
			CopyKeybind(Actions.MoveUp, InventoryActions.MoveUp);
			CopyKeybind(Actions.MoveDown, InventoryActions.MoveDown);
			CopyKeybind(Actions.PreviousPage, InventoryActions.PreviousPage);
			CopyKeybind(Actions.NextPage, InventoryActions.NextPage);

			CopyKeybind(Actions.MoveLeft, RoomActions.MoveLeft);
			CopyKeybind(Actions.MoveRight, RoomActions.MoveRight);
			CopyKeybind(Actions.MoveUp, RoomActions.MoveUp);
			CopyKeybind(Actions.MoveDown, RoomActions.MoveDown);
		}

		/// <summary>
		/// Maps settings keys to actions; an unknown key returns null.
		/// </summary>
		public static PlayerAction GetActionForBind(string bind)
		{
			switch (bind)
			{
				case "Input/Left": return Actions.MoveLeft;
				case "Input/Right": return Actions.MoveRight;
				case "Input/Up": return Actions.MoveUp;
				case "Input/Down": return Actions.MoveDown;
				case "Input/Select": return Actions.Select;
				case "Input/Cancel": return Actions.Cancel;
				case "Input/OpenClosePDA": return Actions.PDA;

				case "Input/Actions": return MapActions.CrewActions;

				case "Input/Tab1": return Actions.Tab1;
				case "Input/Tab2": return Actions.Tab2;
				case "Input/Tab3": return Actions.Tab3;
				case "Input/Tab4": return Actions.Tab4;
				
				case "Input/PrevCharacter": return InventoryActions.PreviousCharacter;
				case "Input/NextCharacter": return InventoryActions.NextCharacter;
				case "Input/PrevPage": return InventoryActions.PreviousPage;
				case "Input/NextPage": return InventoryActions.NextPage;
				
				case "Input/Scan": return MapActions.Scan;
				case "Input/FocusedScan": return MapActions.FocusedScan;
				
				case "Input/Boost": return CombatActions.Boost;
				case "Input/CombatLog": return CombatActions.CombatLog;
				case "Input/EndTurn": return CombatActions.EndTurn;
			}
			return null;
		}

		public static KeyBindingSource[] GetKeyBindings(PlayerAction action)
		{
			// Returns keyboard bindings only; device bindings are left out.
			return action.Bindings.OfType<KeyBindingSource>().ToArray();
		}

		public void SetupNavigation(Transform parentObject, bool select)
		{
			// Runs as a coroutine so the wiring waits until the end of the current frame.
			StartCoroutine(ChangeNavigation(parentObject, select));
		}

		private IEnumerator ChangeNavigation(Transform parentObject, bool select)
		{
			yield return new WaitForEndOfFrame();

			List<Selectable> navObjects = new List<Selectable>();

			// Only direct children are scanned, in hierarchy order. Children without a button,
			// slider or toggle are skipped, so neighbours link across them.
			foreach (Transform setting in parentObject)
			{
				var selectable = GetSelectable(setting);
				if (selectable != null)
				{
					navObjects.Add(selectable);
				}
			}

			for (int i = 0; i < navObjects.Count; i++)
			{
				// Navigation is a struct, so it is copied, edited and assigned back. Explicit mode
				// leaves left and right unset, and the list does not wrap between its ends.
				var navigation = navObjects[i].navigation;
				navigation.mode = Navigation.Mode.Explicit;

				if (i > 0)
				{
					navigation.selectOnUp = navObjects[i - 1];
				}
				if (i < navObjects.Count - 1)
				{
					navigation.selectOnDown = navObjects[i + 1];
				}

				navObjects[i].navigation = navigation;
			}

			if (select && navObjects.Count > 0)
			{
				navObjects[0].Select();
			}
		}

		/// <summary>
		/// Checks Buttons first, then Sliders, then Toggles, each on the object itself and then on
		/// its direct children. A row with a Toggle on itself and a Button child returns the
		/// Button.
		/// </summary>
		public Selectable GetSelectable(Transform setting)
		{
			if (setting.GetComponent<Button>())
			{
				return setting.GetComponent<Button>();
			}
			
			foreach (Transform child in setting)
			{
				if (child.GetComponent<Button>())
				{
					return child.GetComponent<Button>();;
				}
			}
			
			if (setting.GetComponent<Slider>())
			{
				return setting.GetComponent<Slider>();
			}

			foreach (Transform child in setting)
			{
				if (child.GetComponent<Slider>())
				{
					return child.GetComponent<Slider>();
				}
			}
			
			if (setting.GetComponent<Toggle>())
			{
				return setting.GetComponent<Toggle>();;
			}

			foreach (Transform child in setting)
			{
				if (child.GetComponent<Toggle>())
				{
					return child.GetComponent<Toggle>();;
				}
			}

			return null;
		}
	}

	/// <summary>
	/// The four directional actions have no default bindings here; CopyKeybinds fills them from the
	/// default set. Move combines them as a two-axis action built in the order left, right, down,
	/// up.
	/// </summary>
	public class InventoryActionSet : PlayerActionSet
	{
		public PlayerAction MoveLeft;
		public PlayerAction MoveRight;
		public PlayerAction MoveUp;
		public PlayerAction MoveDown;
		public PlayerTwoAxisAction Move;
		public PlayerAction NextCharacter;
		public PlayerAction PreviousCharacter;
		public PlayerAction NextPage;
		public PlayerAction PreviousPage;

		public InventoryActionSet()
		{
			MoveLeft = CreatePlayerAction("Move Left");
			MoveRight = CreatePlayerAction("Move Right");
			MoveUp = CreatePlayerAction("Move Up");
			MoveDown = CreatePlayerAction("Move Down");
			Move = CreateTwoAxisPlayerAction(MoveLeft, MoveRight, MoveDown, MoveUp);

			NextCharacter = CreatePlayerAction("Next Character");
			PreviousCharacter = CreatePlayerAction("Previous Character");
			NextPage = CreatePlayerAction("Next Page");
			PreviousPage = CreatePlayerAction("Previous Page");

			SetDefaultBindings();
		}

		/// <summary>
		/// Sets keyboard defaults for character and page switching only.
		/// </summary>
		public void SetDefaultBindings()
		{
			NextCharacter.AddDefaultBinding(Key.X);
			PreviousCharacter.AddDefaultBinding(Key.Z);
			NextPage.AddDefaultBinding(Key.V);
			PreviousPage.AddDefaultBinding(Key.C);
		}
	}
}
