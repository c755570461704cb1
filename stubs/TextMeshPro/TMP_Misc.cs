// Stands in for TextMesh Pro's TMP_InputField, TMP_FontAsset, TMP_TextUtilities and MaterialReferenceManager.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class MaterialReferenceManager
    {
        static MaterialReferenceManager s_Instance;
        public static MaterialReferenceManager instance => s_Instance ??= new MaterialReferenceManager();
        // The sprite sheet named for control icons in text (null: the default sheet).
        public string ControlIconSpriteSheet { get; private set; }
        public void SetControlIconSpriteSheet(string name) => ControlIconSpriteSheet = name;
    }

    public static class TMP_TextUtilities
    {
        public static bool IsIntersectingRectTransform(RectTransform rectTransform, Vector3 position, Camera camera)
        {
            return rectTransform != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, position, camera, out Vector2 local)
                && rectTransform.rect.Contains(local);
        }

        // The index in textInfo.linkInfo of the link under the screen position, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local)) return -1;
            int c = text.CharacterAt(local);
            if (c < 0) return -1;
            var links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
                if (c >= links[i].linkTextfirstCharacterIndex && c < links[i].linkTextfirstCharacterIndex + links[i].linkTextLength) return i;
            return -1;
        }
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        public TMP_Text textComponent;
        [SerializeField] protected string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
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
        /// Focus here is immediate, with the caret at the end and nothing selected, so typing
        /// appends; TMP_InputField activates on its next update and by default selects all text, so
        /// the first key replaces it.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { isFocused = true; caretPosition = m_Text.Length; } }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        // Host: the player types into the focused field; '\b' erases, '\n' ends the edit.
        public void Type(string typed)
        {
            if (!isFocused) return;
            foreach (char c in typed)
            {
                // Enter always ends the edit here, even where a multi-line TMP_InputField would
                // add a line break.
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
}
