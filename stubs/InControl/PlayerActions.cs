// Stand-in for InControl's player actions and action sets: named actions bound to keys, mouse and gamepad controls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using UnityEngine;

namespace InControl
{
	/// <summary>
	/// One named action. Its state is computed when read from Input's state for the current frame,
	/// so every reader in a frame sees the same IsPressed/WasPressed/WasReleased.
	/// </summary>
	public class PlayerAction
	{
		private readonly List<BindingSource> _bindings = new List<BindingSource>();
		private readonly List<BindingSource> _defaultBindings = new List<BindingSource>();

		public string Name { get; private set; }
		public PlayerActionSet Owner { get; private set; }
		public ReadOnlyCollection<BindingSource> Bindings { get; private set; }

		public PlayerAction(string name, PlayerActionSet owner)
		{
			Name = name;
			Owner = owner;
			Bindings = _bindings.AsReadOnly();
			owner?.Add(this);
		}

		public void AddDefaultBinding(params Key[] keys) => AddDefaultBinding(new KeyBindingSource(new KeyCombo(keys)));

		public void AddDefaultBinding(KeyCombo keyCombo) => AddDefaultBinding(new KeyBindingSource(keyCombo));

		public void AddDefaultBinding(Mouse control) => AddDefaultBinding(new MouseBindingSource(control));

		public void AddDefaultBinding(InputControlType control) => AddDefaultBinding(new DeviceBindingSource(control));

		public void AddDefaultBinding(BindingSource binding)
		{
			if (binding == null)
				return;
			if (!_defaultBindings.Contains(binding))
				_defaultBindings.Add(binding);
			AddBinding(binding);
		}

		/// <summary>False when the binding is null or already bound to this action.</summary>
		public bool AddBinding(BindingSource binding)
		{
			if (binding == null || _bindings.Contains(binding))
				return false;
			_bindings.Add(binding);
			return true;
		}

		public void RemoveBindingAt(int index) => _bindings.RemoveAt(index);

		public void ClearBindings() => _bindings.Clear();

		public void ResetBindings()
		{
			_bindings.Clear();
			_bindings.AddRange(_defaultBindings);
		}

		/// <summary>Options for listening on this action; null uses the owning set's.</summary>
		public BindingListenOptions ListenOptions;
		private bool _listening;
		private BindingSource _replacing;

		public void ListenForBinding() => ListenForBindingReplacing(null);

		public void ListenForBindingReplacing(BindingSource binding)
		{
			_replacing = binding;
			_listening = true;
		}

		public void StopListeningForBinding()
		{
			if (!_listening)
				return;
			_listening = false;
			_replacing = null;
			(ListenOptions ?? Owner?.ListenOptions)?.OnBindingEnded?.Invoke(this);
		}

		// Polled when read, like the action's state: a key that went down this frame becomes the binding.
		public bool IsListeningForBinding
		{
			get
			{
				if (_listening)
					PollForBinding();
				return _listening;
			}
		}

		private void PollForBinding()
		{
			BindingListenOptions options = ListenOptions ?? Owner?.ListenOptions;
			foreach (Key key in Enum.GetValues(typeof(Key)))
			{
				KeyCode? code = KeyCombo.ToKeyCode(key);
				if (key == Key.None || code == null || !Input.GetKeyDown(code.Value))
					continue;
				var binding = new KeyBindingSource(key);
				if (options?.OnBindingFound != null && !options.OnBindingFound(this, binding))
				{
					if (!_listening)
						return;
					continue;
				}
				// A replaced binding keeps its place; a key already bound stays bound once.
				int index = _replacing == null ? -1 : _bindings.IndexOf(_replacing);
				if (index >= 0)
					_bindings.RemoveAt(index);
				if (!_bindings.Contains(binding))
					_bindings.Insert(index >= 0 ? index : _bindings.Count, binding);
				options?.OnBindingAdded?.Invoke(this, binding);
				StopListeningForBinding();
				return;
			}
		}

		private bool Active => Owner == null || Owner.Enabled;

		private float Read(bool lastFrame)
		{
			if (!Active)
				return 0f;
			Owner?.UpdateLastInputType();
			float value = 0f;
			foreach (BindingSource binding in _bindings)
				value = Math.Max(value, binding.GetValue(lastFrame));
			return value;
		}

		internal BindingSource BindingGoneDown()
		{
			foreach (BindingSource binding in _bindings)
			{
				if (binding.GetValue(false) > 0f && binding.GetValue(true) <= 0f)
					return binding;
			}
			return null;
		}

		public float Value => Read(false);
		public float LastValue => Read(true);
		public bool IsPressed => Value > 0f;
		public bool LastState => LastValue > 0f;
		public bool WasPressed => IsPressed && !LastState;
		public bool WasReleased => !IsPressed && LastState;

		public static implicit operator bool(PlayerAction action) => action != null && action.IsPressed;

		internal string Save()
		{
			var parts = new List<string>();
			foreach (BindingSource binding in _bindings)
				parts.Add(binding.Serialize());
			return string.Join("|", parts);
		}

		internal void Load(string data)
		{
			_bindings.Clear();
			foreach (string part in data.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
				AddBinding(BindingSource.Parse(part));
		}
	}

	/// <summary>An axis from a negative and a positive action: positive minus negative.</summary>
	public class PlayerOneAxisAction
	{
		private readonly PlayerAction _negative, _positive;

		internal PlayerOneAxisAction(PlayerAction negativeAction, PlayerAction positiveAction)
		{
			_negative = negativeAction;
			_positive = positiveAction;
		}

		public float Value => _positive.Value - _negative.Value;
		public bool IsPressed => Value != 0f;
	}

	/// <summary>Two axes from four actions, given as negative X, positive X, negative Y, positive Y.</summary>
	public class PlayerTwoAxisAction
	{
		private readonly PlayerOneAxisAction _x, _y;

		internal PlayerTwoAxisAction(PlayerAction negativeX, PlayerAction positiveX, PlayerAction negativeY, PlayerAction positiveY)
		{
			_x = new PlayerOneAxisAction(negativeX, positiveX);
			_y = new PlayerOneAxisAction(negativeY, positiveY);
		}

		public float X => _x.Value;
		public float Y => _y.Value;
		public Vector2 Value => new Vector2(X, Y);
		public bool IsPressed => X != 0f || Y != 0f;
		public bool Left => X < 0f;
		public bool Right => X > 0f;
		public bool Down => Y < 0f;
		public bool Up => Y > 0f;
	}

	public abstract class PlayerActionSet
	{
		private readonly List<PlayerAction> _actions = new List<PlayerAction>();
		private BindingSourceType _lastInputType = BindingSourceType.None;

		public ReadOnlyCollection<PlayerAction> Actions { get; private set; }
		public bool Enabled { get; set; } = true;
		public BindingListenOptions ListenOptions = new BindingListenOptions();

		public event Action<BindingSourceType> OnLastInputTypeChanged;

		protected PlayerActionSet()
		{
			Actions = _actions.AsReadOnly();
		}

		/// <summary>The kind of binding that last went down on any action of this set.</summary>
		public BindingSourceType LastInputType
		{
			get
			{
				UpdateLastInputType();
				return _lastInputType;
			}
		}

		internal void Add(PlayerAction action) => _actions.Add(action);

		// Run whenever the set is read, so a change is seen (and reported) the frame it happens.
		internal void UpdateLastInputType()
		{
			if (!Enabled)
				return;
			foreach (PlayerAction action in _actions)
			{
				BindingSource binding = action.BindingGoneDown();
				if (binding != null && binding.BindingSourceType != _lastInputType)
				{
					_lastInputType = binding.BindingSourceType;
					OnLastInputTypeChanged?.Invoke(_lastInputType);
					return;
				}
			}
		}

		protected PlayerAction CreatePlayerAction(string name) => new PlayerAction(name, this);

		protected PlayerOneAxisAction CreateOneAxisPlayerAction(PlayerAction negativeAction, PlayerAction positiveAction)
			=> new PlayerOneAxisAction(negativeAction, positiveAction);

		protected PlayerTwoAxisAction CreateTwoAxisPlayerAction(PlayerAction negativeXAction, PlayerAction positiveXAction,
			PlayerAction negativeYAction, PlayerAction positiveYAction)
			=> new PlayerTwoAxisAction(negativeXAction, positiveXAction, negativeYAction, positiveYAction);

		public PlayerAction GetPlayerActionByName(string name) => _actions.Find(a => a.Name == name);

		/// <summary>Every action goes back to its default bindings.</summary>
		public void Reset()
		{
			foreach (PlayerAction action in _actions)
				action.ResetBindings();
		}

		/// <summary>Bindings as text, one "name=binding|binding" line per action.</summary>
		public string Save()
		{
			var text = new StringBuilder();
			foreach (PlayerAction action in _actions)
				text.Append(action.Name).Append('=').Append(action.Save()).Append('\n');
			return text.ToString();
		}

		/// <summary>Replaces the bindings of each action named in the data; other actions keep theirs.</summary>
		public void Load(string data)
		{
			if (string.IsNullOrEmpty(data))
				return;
			foreach (string line in data.Split('\n'))
			{
				int split = line.LastIndexOf('=');
				PlayerAction action = split < 0 ? null : GetPlayerActionByName(line.Substring(0, split));
				action?.Load(line.Substring(split + 1));
			}
		}
	}
}
