// Stand-in for InControl's UI input module: the actions given to it submit on and navigate from the selected UI object.
using UnityEngine;
using UnityEngine.EventSystems;

namespace InControl
{
	public class InControlInputModule : MonoBehaviour
	{
		public PlayerAction SubmitAction;
		public PlayerAction CancelAction;
		public PlayerTwoAxisAction MoveAction;

		private MoveDirection _lastMove = MoveDirection.None;

		private void Update()
		{
			EventSystem events = EventSystem.current;
			if (events == null)
				return;
			if (SubmitAction != null && SubmitAction.WasPressed)
				events.Submit();

			MoveDirection move = MoveDirection.None;
			if (MoveAction != null)
			{
				if (MoveAction.Right) move = MoveDirection.Right;
				else if (MoveAction.Left) move = MoveDirection.Left;
				else if (MoveAction.Up) move = MoveDirection.Up;
				else if (MoveAction.Down) move = MoveDirection.Down;
			}
			// One step per press of a direction.
			if (move != MoveDirection.None && move != _lastMove)
				events.Move(move);
			_lastMove = move;
		}
	}
}
