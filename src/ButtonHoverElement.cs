/*
 * Drives hover feedback for a Button. Hover images fade in on pointer enter or selection and fade
 * out on exit or deselection. When changeToggleMaterial is set, the label's font material also
 * swaps between normal and hover variants. The materials come from the localized Exo font info and
 * are reloaded on language change, falling back to the inspector materials when a localized one is
 * null. Hover changes are ignored until the component is initialized and while the button is not
 * interactable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;

namespace Derelicts
{
#pragma warning disable 0649

    [RequireComponent(typeof(Button))]
    public class ButtonHoverElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public Image[] hoverElements;

        public bool changeToggleMaterial;
        public Color normalTextColor;
        public Color hoverTextColor;
        public Material normalTextMaterial;
        public Material hoverTextMaterial;

        private Material _normalMaterial;
        private Material _hoverMaterial;

        private Button _button;

        /// <summary>
        /// Lazy initialization lets other code read the Button before Start has run.
        /// </summary>
        public Button Button { get {
                if (_button == null) {
                    Initialize();
                }
                return _button;
            } }
        public bool IsHovered { get; private set; }

        private void Start()
        {
            if (_button == null) {
                Initialize();
            }

            // Subscribed here and removed in OnDestroy, so a destroyed button stops receiving
            // language changes.
            Events.OnLanguageChanged += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            Events.OnLanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Disabling snaps the hover images to zero alpha instead of fading them, and restores the
        /// normal material.
        /// </summary>
        private void OnDisable()
        {
            // if we're disabling the button then clear out any current hover colors
            foreach (var img in hoverElements) {
                var c = img.color;
                c.a = 0.0f;
                img.color = c;
            }

            ChangeMaterialIfNecessary(false);
        }

        /// <summary>
        /// Hover images start fully transparent. UpdateFontMaterials then applies the normal
        /// material, because IsHovered is still false.
        /// </summary>
        private void Initialize()
        {
            _button = GetComponent<Button>();

            foreach (var img in hoverElements) {
                var c = img.color;
                c.a = 0.0f;
                img.color = c;
            }

            UpdateFontMaterials();
        }

        /// <summary>
        /// Requires a ToggleButton on the same object whenever changeToggleMaterial is set. The
        /// text color is set to normalTextColor in both states, and a localized material wins over
        /// the inspector one. For example, a null localized hover material falls back to
        /// hoverTextMaterial.
        /// </summary>
        private void ChangeMaterialIfNecessary(bool hovering)
        {
            if (changeToggleMaterial) {
                var toggle = GetComponent<ToggleButton>();
                if (toggle.IsSelected) {
                    // if this is a toggle button, don't change anything if it's already on
                    return;
                }

                var text = GetComponentInChildren<TextMeshProUGUI>();
                text.color = normalTextColor;

                if (hovering) {
                    text.fontSharedMaterial = _hoverMaterial != null ? _hoverMaterial : hoverTextMaterial;
                } else {
                    text.fontSharedMaterial = _normalMaterial != null ? _normalMaterial : normalTextMaterial;
                }
            }
        }

        private void OnLanguageChanged(string languageCode)
        {
            UpdateFontMaterials();
        }

        /// <summary>
        /// Reapplies the material for the current hover state, so a language change during a hover
        /// keeps the hover look.
        /// </summary>
        private void UpdateFontMaterials()
        {
            var fontInfo = Localize.GetFont(LanguageFontType.Exo);
            _normalMaterial = fontInfo.normalMaterial;
            _hoverMaterial = fontInfo.hoverMaterial;
            ChangeMaterialIfNecessary(IsHovered);
        }

        public void OnSelect(BaseEventData eventData)
        {
            IsSelected();
        }

        public void OnDeselect(BaseEventData data)
        {
            IsUnselected();
        }

        public void OnPointerEnter(PointerEventData data)
        {
            IsSelected();
        }

        public void OnPointerExit(PointerEventData data)
        {
            IsUnselected();
        }

        private void IsSelected()
        {
            // _button stays null until Initialize runs from Start or from the Button property, so
            // earlier events are ignored.
            if (_button == null) {
                return;
            }
            if (!_button.interactable) {
                return;
            }

            // Fades take 0.1 seconds. The hover sound plays only when the hover passes both checks
            // above.
            foreach (var img in hoverElements) {
                img.DOFade(1.0f, 0.1f);
            }

            IsHovered = true;
            ChangeMaterialIfNecessary(true);
            
            AudioManager.PlayUISound("General Menu Hover On", false);
        }

        private void IsUnselected()
        {
            if (_button == null) {
                return;
            }
            if (!_button.interactable) {
                return;
            }
            foreach (var img in hoverElements) {
                img.DOFade(0.0f, 0.1f);
            }

            IsHovered = false;
            ChangeMaterialIfNecessary(false);
        }
    }

#pragma warning restore 0649
}
