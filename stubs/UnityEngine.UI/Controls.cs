// Stands in for UnityEngine.UI's Toggle, ToggleGroup, Slider, Dropdown, InputField and ScrollRect: state and events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] ToggleGroup m_Group;
        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public ToggleGroup group { get => m_Group; set => SetToggleGroup(value, true); }
        public bool isOn { get => m_IsOn; set => Set(value); }

        protected override void OnEnable() { base.OnEnable(); SetToggleGroup(m_Group, false); }
        protected override void OnDisable() { SetToggleGroup(null, false); base.OnDisable(); }

        void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            if (setMemberValue) m_Group = newGroup;
            if (newGroup != null && IsActive()) newGroup.RegisterToggle(this);
            if (newGroup != null && m_IsOn && IsActive()) newGroup.NotifyToggleOn(this);
        }

        void Set(bool value)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // In an active group, turning on switches the others off; the last one on stays on unless the group allows none.
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive() && (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)))
            {
                m_IsOn = true;
                m_Group.NotifyToggleOn(this);
            }
            onValueChanged.Invoke(m_IsOn);
        }

        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    /// <summary>
    /// A group whose toggles are all off stays that way here even when switch-off is not allowed;
    /// Unity's ToggleGroup turns its first toggle on at start.
    /// </summary>
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly List<Toggle> m_Registered = new List<Toggle>();
        // Registered toggles still pointing at this group (a copied group may hold the original's).
        List<Toggle> m_Toggles { get { m_Registered.RemoveAll(t => t == null || t.group != this); return m_Registered; } }
        public bool allowSwitchOff => m_AllowSwitchOff;

        public void RegisterToggle(Toggle toggle) { if (!m_Registered.Contains(toggle)) m_Registered.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => m_Registered.Remove(toggle);
        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);

        public void NotifyToggleOn(Toggle toggle)
        {
            if (toggle == null || !m_Toggles.Contains(toggle)) throw new ArgumentException($"Toggle {toggle} is not part of ToggleGroup {this}");
            foreach (var t in m_Toggles.ToArray())
                if (t != toggle) t.isOn = false;
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public float value { get => m_Value; set => Set(value); }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            m_OnValueChanged.Invoke(v);
        }

        // Automatic navigation leaves left/right to the slider itself.
        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnRight();

        // Left/right with nothing to move to change the value by a step (one, or a tenth of the range).
        public override void OnMove(AxisEventData eventData)
        {
            // Every slider acts as horizontal and left-to-right here; Unity's Slider takes up/down
            // for a vertical one and reverses the step when its direction is reversed.
            float step = m_WholeNumbers ? 1 : (m_MaxValue - m_MinValue) * 0.1f;
            if (IsActive() && IsInteractable() && eventData.moveDir == MoveDirection.Left && FindSelectableOnLeft() == null) Set(m_Value - step);
            else if (IsActive() && IsInteractable() && eventData.moveDir == MoveDirection.Right && FindSelectableOnRight() == null) Set(m_Value + step);
            else base.OnMove(eventData);
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public Text captionText;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value
        {
            get => m_Value;
            set
            {
                // With no options the upper bound is -1, so setting 0 stores -1 and raises
                // onValueChanged(-1); Unity's Dropdown ignores the assignment while playing with
                // no options.
                int v = Mathf.Clamp(value, 0, m_Options.Count - 1);
                if (m_Value == v) return;
                m_Value = v;
                RefreshShownValue();
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        public void RefreshShownValue()
        {
            // A value past the end of the list shows an empty caption here, where Unity's Dropdown
            // clamps the index and shows the last option.
            var data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (captionText != null) captionText.text = data != null ? data.text ?? "" : "";
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
        // Host: the player picks an option from the list.
        public void Pick(int index) { if (IsActive() && IsInteractable()) value = index; }
    }

    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        public Text textComponent;
        [SerializeField] string m_Text = "";
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool isFocused { get; private set; }
        public int caretPosition { get; private set; }
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                caretPosition = Mathf.Min(caretPosition, value.Length);
                if (textComponent != null) textComponent.text = value;
                m_OnValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// As in the TMP field, focus is immediate, with the caret at the end and no selection;
        /// Unity's InputField activates on its next update and by default selects all text.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { isFocused = true; caretPosition = m_Text.Length; } }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        /// <summary>
        /// The shift flag is ignored, as nothing is ever selected; in Unity's InputField it extends
        /// the selection.
        /// </summary>
        public void MoveTextStart(bool shift) => caretPosition = 0;
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        // Host: the player types into the focused field; '\b' erases, '\n' ends the edit.
        public void Type(string typed)
        {
            if (!isFocused) return;
            foreach (char c in typed)
            {
                if (c == '\n' || c == '\r') { DeactivateInputField(); return; }
                if (c == '\b') { if (caretPosition > 0) { int p = caretPosition - 1; text = m_Text.Remove(p, 1); caretPosition = p; } }
                else { int p = caretPosition; text = m_Text.Insert(p, c.ToString()); caretPosition = Mathf.Min(p + 1, m_Text.Length); }
            }
        }

        // What the player typed this frame (Input.inputString) goes into the focused field.
        void LateUpdate() { if (isFocused && !string.IsNullOrEmpty(Input.inputString)) Type(Input.inputString); }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) => ActivateInputField();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] Vector2 m_NormalizedPosition = new Vector2(0, 1);
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        // 0 is the left/bottom end, 1 the right/top end.
        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set
            {
                // Only the stored value changes and the event fires at once; Unity's ScrollRect
                // moves the content and raises onValueChanged from LateUpdate.
                var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == m_NormalizedPosition) return;
                m_NormalizedPosition = v;
                m_OnValueChanged.Invoke(v);
            }
        }
        public float horizontalNormalizedPosition { get => m_NormalizedPosition.x; set => normalizedPosition = new Vector2(value, m_NormalizedPosition.y); }
        public float verticalNormalizedPosition { get => m_NormalizedPosition.y; set => normalizedPosition = new Vector2(m_NormalizedPosition.x, value); }
    }
}
