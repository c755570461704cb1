// Stand-in for InControl's enums: keys, mouse controls, gamepad controls and binding source kinds.
namespace InControl
{
	/// <summary>
	/// InControl defines many more keys, mouse controls and gamepad controls than these.
	/// </summary>
	public enum Key
	{
		None,
		A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
		UpArrow, DownArrow, LeftArrow, RightArrow,
		Escape, Space, Tab, Return, Backspace,
		LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
	}

	public enum Mouse
	{
		None,
		LeftButton, RightButton, MiddleButton,
		NegativeScrollWheel, PositiveScrollWheel,
	}

	public enum InputControlType
	{
		None,
		Action1, Action2, Action3, Action4,
		DPadUp, DPadDown, DPadLeft, DPadRight,
		LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight, LeftStickButton,
		RightStickUp, RightStickDown, RightStickLeft, RightStickRight,
		LeftBumper, RightBumper, LeftTrigger, RightTrigger,
		Start, View,
	}

	public enum BindingSourceType
	{
		None,
		DeviceBindingSource,
		KeyBindingSource,
		MouseBindingSource,
	}
}
