// Stands in for UnityEngine.EventSystems.EventSystem: selection, hover and the host's pointer/keyboard actions.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        GameObject _selected;
        GameObject _hovered;

        // Never null: a scene without an event system gets one on first use.
        public static EventSystem current
        {
            get
            {
                if (s_Current == null)
                {
                    s_Current = FindObjectOfType<EventSystem>();
                    if (s_Current == null) s_Current = new GameObject("EventSystem").AddComponent<EventSystem>();
                }
                return s_Current;
            }
            set => s_Current = value;
        }

        public bool alreadySelecting { get; private set; }
        public GameObject currentSelectedGameObject => _selected;
        // The object the pointer is over, as the host last placed it.
        public GameObject pointerOverGameObject => _hovered;

        protected override void OnEnable()
        {
            if (s_Current == null) s_Current = this;
        }

        protected override void OnDisable()
        {
            if (s_Current == this) s_Current = null;
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            alreadySelecting = true;
            if (selected != _selected)
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() => _hovered != null && _hovered.activeInHierarchy;
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

        // The hovered object and its parents, topmost first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (!IsPointerOverGameObject()) return;
            int i = 0;
            for (var t = _hovered.transform; t != null; t = t.parent)
                raycastResults.Add(new RaycastResult { gameObject = t.gameObject, index = i++, screenPosition = eventData.position });
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (var t = go != null ? go.transform : null; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        PointerEventData NewPointerData(PointerEventData.InputButton button) =>
            new PointerEventData(this) { button = button, position = Input.mousePosition, pointerEnter = _hovered };

        // Host: the pointer moves onto go (null: off the UI); exit/enter go to the objects left/entered.
        public void SetPointerOver(GameObject go)
        {
            var data = NewPointerData(PointerEventData.InputButton.Left);
            var oldChain = Chain(_hovered);
            var newChain = Chain(go);
            foreach (var o in oldChain)
                if (!newChain.Contains(o)) ExecuteEvents.Execute(o, data, ExecuteEvents.pointerExitHandler);
            _hovered = go;
            data.pointerEnter = go;
            for (int i = newChain.Count - 1; i >= 0; i--)
                if (!oldChain.Contains(newChain[i])) ExecuteEvents.Execute(newChain[i], data, ExecuteEvents.pointerEnterHandler);
        }

        // Host: a full click on go (hover, press, release, click), as the standalone input module sends it.
        public void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1) =>
            Release(Press(go, button, clickCount), button, clickCount);

        // Host: the pointer moves onto go and presses there; returns the object that took the press.
        public GameObject Press(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
        {
            if (go != _hovered) SetPointerOver(go);
            var data = NewPointerData(button);
            data.clickCount = clickCount;
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != _selected) SetSelectedGameObject(null, data);
            var press = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            return press != null ? press : ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
        }

        // Host: the press is released over the hovered object; a click when that is where the press went.
        public void Release(GameObject press, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
        {
            var data = NewPointerData(button);
            data.clickCount = clickCount;
            data.pointerPress = press;
            ExecuteEvents.Execute(press, data, ExecuteEvents.pointerUpHandler);
            if (press != null && press == ExecuteEvents.GetEventHandler<IPointerClickHandler>(_hovered))
                ExecuteEvents.Execute(press, data, ExecuteEvents.pointerClickHandler);
        }

        // Host: the submit key on the selected object.
        public bool Submit() => ExecuteEvents.Execute(_selected, new BaseEventData(this), ExecuteEvents.submitHandler);

        // Host: a navigation key on the selected object.
        public bool Move(MoveDirection direction)
        {
            var v = direction == MoveDirection.Left ? Vector2.left : direction == MoveDirection.Right ? Vector2.right :
                direction == MoveDirection.Up ? Vector2.up : direction == MoveDirection.Down ? Vector2.down : Vector2.zero;
            return ExecuteEvents.Execute(_selected, new AxisEventData(this) { moveDir = direction, moveVector = v }, ExecuteEvents.moveHandler);
        }
    }
}
