/*
 * Defines two InControl action sets, one for the map view (look, select, scan, zoom) and one for
 * the room view (move, leave the room). Each constructor creates named actions and groups the
 * directional ones into axis actions. It calls SetDefaultBindings last, because bindings can only
 * be added to actions that already exist.
 */
using InControl;


namespace Derelicts
{
	public class MapActionSet : PlayerActionSet
	{
		public PlayerAction LookLeft;
		public PlayerAction LookRight;
		public PlayerAction LookUp;
		public PlayerAction LookDown;
		public PlayerTwoAxisAction Look;

		public PlayerAction Select;
		public PlayerAction EnterRoom;
		public PlayerAction ScrollMap;
		public PlayerAction Scan;
		public PlayerAction FocusedScan;
		public PlayerAction CrewActions;

		public PlayerAction ZoomIn;
		public PlayerAction ZoomOut;
		public PlayerOneAxisAction Zoom;

		public PlayerAction ZoomWheelIn;
		public PlayerAction ZoomWheelOut;
		public PlayerOneAxisAction ZoomWheel;

		public MapActionSet()
		{
			LookLeft = CreatePlayerAction("Look Left");
			LookRight = CreatePlayerAction("Look Right");
			LookUp = CreatePlayerAction("Look Up");
			LookDown = CreatePlayerAction("Look Down");
			// Argument order is left, right, down, up, so D or RightArrow drives Look's x toward
			// +1 and S or DownArrow drives its y toward -1.
			Look = CreateTwoAxisPlayerAction(LookLeft, LookRight, LookDown, LookUp);

			Select = CreatePlayerAction("Select");
			EnterRoom = CreatePlayerAction("Enter Room");
			ScrollMap = CreatePlayerAction("Scroll Map");
			Scan = CreatePlayerAction("Scan");
			FocusedScan = CreatePlayerAction("Focused Scan");
			CrewActions = CreatePlayerAction("CrewActions");

			ZoomIn = CreatePlayerAction("Zoom In");
			ZoomOut = CreatePlayerAction("Zoom Out");
			// ZoomOut is the negative side and ZoomIn the positive side, so holding ZoomIn reads
			// as +1.
			Zoom = CreateOneAxisPlayerAction(ZoomOut, ZoomIn);

			ZoomWheelIn = CreatePlayerAction("Wheel Zoom In");
			ZoomWheelOut = CreatePlayerAction("Wheel Zoom Out");
			// A positive scroll-wheel tick fires ZoomWheelIn and pushes ZoomWheel positive,
			// matching the sign convention of Zoom.
			ZoomWheel = CreateOneAxisPlayerAction(ZoomWheelOut, ZoomWheelIn);

			SetDefaultBindings();
		}

		public void SetDefaultBindings()
		{
			// Map
			LookLeft.AddDefaultBinding(Key.A);
			LookRight.AddDefaultBinding(Key.D);
			LookUp.AddDefaultBinding(Key.W);
			LookDown.AddDefaultBinding(Key.S);
			LookLeft.AddDefaultBinding(Key.LeftArrow);
			LookRight.AddDefaultBinding(Key.RightArrow);
			LookUp.AddDefaultBinding(Key.UpArrow);
			LookDown.AddDefaultBinding(Key.DownArrow);

			Select.AddDefaultBinding(Mouse.LeftButton);
			EnterRoom.AddDefaultBinding(Key.Tab);
			ScrollMap.AddDefaultBinding(Mouse.MiddleButton);
			Scan.AddDefaultBinding(Key.E);
			FocusedScan.AddDefaultBinding(Key.F);

			ZoomWheelIn.AddDefaultBinding(Mouse.PositiveScrollWheel);
			ZoomWheelOut.AddDefaultBinding(Mouse.NegativeScrollWheel);
		}
	}

	public class RoomActionSet : PlayerActionSet
	{
		public PlayerAction MoveLeft;
		public PlayerAction MoveRight;
		public PlayerAction MoveUp;
		public PlayerAction MoveDown;
		public PlayerTwoAxisAction Move;

		public PlayerAction ExitRoom;

		public RoomActionSet()
		{
			MoveLeft = CreatePlayerAction("Move Left");
			MoveRight = CreatePlayerAction("Move Right");
			MoveUp = CreatePlayerAction("Move Up");
			MoveDown = CreatePlayerAction("Move Down");
			Move = CreateTwoAxisPlayerAction(MoveLeft, MoveRight, MoveDown, MoveUp);

			ExitRoom = CreatePlayerAction("Enter/Exit Room");

			SetDefaultBindings();
		}

		public void SetDefaultBindings()
		{
			// Tab is also the map set's EnterRoom default.
			ExitRoom.AddDefaultBinding(InputControlType.Action4);
			ExitRoom.AddDefaultBinding(Key.Tab);
		}
	}
}
