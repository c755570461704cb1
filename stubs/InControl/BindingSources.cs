// Stand-in for InControl's binding sources (keys and key combos, mouse, gamepad controls), read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InControl
{
	/// <summary>
	/// InControl reads its binding sources against an input device, and each action keeps its own
	/// previous-frame state. These sources read UnityEngine.Input directly and take a lastFrame
	/// flag instead.
	/// </summary>
	public abstract class BindingSource : IEquatable<BindingSource>
	{
		public abstract BindingSourceType BindingSourceType { get; }

		// The value this frame, or the value it had last frame (derived from Input's down/up flags).
		internal abstract float GetValue(bool lastFrame);

		internal abstract string Serialize();

		public abstract bool Equals(BindingSource other);

		public override bool Equals(object obj) => Equals(obj as BindingSource);

		public override int GetHashCode() => Serialize().GetHashCode();

		public override string ToString() => Serialize();

		/// <summary>
		/// InControl saves bindings in a binary form. This stub uses a text form instead and gives
		/// null for any unknown kind, name or key.
		/// </summary>
		internal static BindingSource Parse(string text)
		{
			int colon = text.IndexOf(':');
			if (colon < 0)
				return null;
			string kind = text.Substring(0, colon), name = text.Substring(colon + 1);
			switch (kind)
			{
				case "Key":
					var keys = new List<Key>();
					foreach (string part in name.Split('+'))
					{
						if (!Enum.TryParse(part, out Key key))
							return null;
						keys.Add(key);
					}
					return new KeyBindingSource(new KeyCombo(keys.ToArray()));
				case "Mouse":
					return Enum.TryParse(name, out Mouse mouse) ? new MouseBindingSource(mouse) : null;
				case "Device":
					return Enum.TryParse(name, out InputControlType control) ? new DeviceBindingSource(control) : null;
			}
			return null;
		}
	}

	/// <summary>One or more keys that must all be held.</summary>
	public struct KeyCombo : IEquatable<KeyCombo>
	{
		private readonly Key[] _keys;

		public KeyCombo(params Key[] keys)
		{
			_keys = (keys ?? new Key[0]).Where(k => k != Key.None).Distinct().ToArray();
		}

		public int IncludeCount => _keys == null ? 0 : _keys.Length;

		internal bool IsPressed(bool lastFrame)
		{
			if (IncludeCount == 0)
				return false;
			foreach (Key key in _keys)
			{
				if (!KeyState(key, lastFrame))
					return false;
			}
			return true;
		}

		private static readonly Dictionary<Key, KeyCode?> KeyCodes = new Dictionary<Key, KeyCode?>();

		// InControl's Key names match Unity's KeyCode names, except the digit row (Key1 is Alpha1).
		internal static KeyCode? ToKeyCode(Key key)
		{
			if (!KeyCodes.TryGetValue(key, out KeyCode? code))
			{
				string name = key.ToString();
				if (name.Length == 4 && name.StartsWith("Key") && char.IsDigit(name[3]))
					name = "Alpha" + name[3];
				code = Enum.TryParse(name, out KeyCode parsed) ? parsed : (KeyCode?)null;
				KeyCodes[key] = code;
			}
			return code;
		}

		private static bool KeyState(Key key, bool lastFrame)
		{
			KeyCode? code = ToKeyCode(key);
			if (code == null)
				return false;
			bool held = Input.GetKey(code.Value);
			if (!lastFrame)
				return held;
			return (held && !Input.GetKeyDown(code.Value)) || Input.GetKeyUp(code.Value);
		}

		public bool Equals(KeyCombo other) => (_keys ?? new Key[0]).OrderBy(k => k).SequenceEqual((other._keys ?? new Key[0]).OrderBy(k => k));

		public override bool Equals(object obj) => obj is KeyCombo other && Equals(other);

		public override int GetHashCode()
		{
			int hash = 0;
			foreach (Key key in _keys ?? new Key[0])
				hash ^= (int)key * 397;
			return hash;
		}

		public override string ToString() => IncludeCount == 0 ? "" : string.Join("+", _keys);

		public static implicit operator KeyCombo(Key key) => new KeyCombo(key);
	}

	public class KeyBindingSource : BindingSource
	{
		public KeyCombo Control { get; private set; }

		public KeyBindingSource(KeyCombo keyCombo)
		{
			Control = keyCombo;
		}

		public override BindingSourceType BindingSourceType => BindingSourceType.KeyBindingSource;

		internal override float GetValue(bool lastFrame) => Control.IsPressed(lastFrame) ? 1f : 0f;

		internal override string Serialize() => "Key:" + Control;

		public override bool Equals(BindingSource other) => other is KeyBindingSource key && key.Control.Equals(Control);
	}

	public class MouseBindingSource : BindingSource
	{
		public Mouse Control { get; private set; }

		public MouseBindingSource(Mouse mouseControl)
		{
			Control = mouseControl;
		}

		public override BindingSourceType BindingSourceType => BindingSourceType.MouseBindingSource;

		internal override float GetValue(bool lastFrame)
		{
			switch (Control)
			{
				case Mouse.LeftButton: return Button(0, lastFrame);
				case Mouse.RightButton: return Button(1, lastFrame);
				case Mouse.MiddleButton: return Button(2, lastFrame);
				// A wheel turn lasts one frame, so it never counts as held the frame before.
				case Mouse.PositiveScrollWheel: return lastFrame ? 0f : Math.Max(0f, Input.mouseScrollDelta.y);
				case Mouse.NegativeScrollWheel: return lastFrame ? 0f : Math.Max(0f, -Input.mouseScrollDelta.y);
			}
			return 0f;
		}

		private static float Button(int button, bool lastFrame)
		{
			bool held = Input.GetMouseButton(button);
			if (lastFrame)
				held = (held && !Input.GetMouseButtonDown(button)) || Input.GetMouseButtonUp(button);
			return held ? 1f : 0f;
		}

		internal override string Serialize() => "Mouse:" + Control;

		public override bool Equals(BindingSource other) => other is MouseBindingSource mouse && mouse.Control == Control;
	}

	/// <summary>A gamepad control. No gamepad is attached in this build, so it always reads 0.</summary>
	public class DeviceBindingSource : BindingSource
	{
		public InputControlType Control { get; private set; }

		public DeviceBindingSource(InputControlType control)
		{
			Control = control;
		}

		public override BindingSourceType BindingSourceType => BindingSourceType.DeviceBindingSource;

		/// <summary>
		/// InControl returns the control's value on the device it is given, but this stub takes no
		/// device.
		/// </summary>
		internal override float GetValue(bool lastFrame) => 0f;

		internal override string Serialize() => "Device:" + Control;

		public override bool Equals(BindingSource other) => other is DeviceBindingSource device && device.Control == Control;
	}
}
