/*
 * Makes a Button act as a toggle. SetSelected swaps the background sprite, text colour and font
 * material. Setup happens once, on the first of Start, the Button getter or SetSelected, and saves
 * the unselected sprite and colour to restore later. Font materials come from Localize for the
 * detected font type and are fetched again when the language changes. When Localize gives no
 * material, the materials set in the Inspector are used.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Derelicts
{
    [RequireComponent(typeof(Button))]
    public class ToggleButton : MonoBehaviour
    {
        public Sprite selected;
        public Color selectedTextColor;
        public Material normalTextMaterial;
        public Material selectedTextMaterial;

        private Button _button;

        /// <summary>
        /// Sets the component up on first access, so other code can use the Button before Start has
        /// run.
        /// </summary>
        public Button Button
        {
            get
            {
                if (_button == null)
                {
                    Initialize();
                }
                return _button;
            }
        }

        /// <summary>
        /// Updated only through SetSelected. UpdateFontMaterials reapplies it.
        /// </summary>
        public bool IsSelected
        {
            get;
            private set;
        }

        Image _background;
        TextMeshProUGUI _text;
        private Sprite _normal;
        private Color _normalTextColor;
        private Material _normalMaterial;
        private Material _selectedMaterial;
        private  LanguageFontType _fontType;

        void Start()
        {
            if (_button == null)
            {
                Initialize();
            }
        }
        private void Initialize() 
        {
            _button = GetComponent<Button>();
            // Takes the first Image and the first TextMeshProUGUI found on this object or its
            // children.
            _background = GetComponentInChildren<Image>();
            _text = GetComponentInChildren<TextMeshProUGUI>();

            // Saved once so SetSelected(false) can bring back the look the button started with.
            _normal = _background.sprite;
            _normalTextColor = _text.color;

            //Font materials
            if (_text.font.name.Contains("HEAVYWEI"))
            {
                _fontType = LanguageFontType.Heavyweight;
            }
            else
            {
                _fontType = LanguageFontType.Exo;
            }

            UpdateFontMaterials();

            // Runs once per setup, because every caller checks _button first. OnDestroy removes
            // the handler.
            Events.OnLanguageChanged += OnLanguageChanged;
        }

        void OnDestroy()
        {
            Events.OnLanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(string languageCode)
        {
            UpdateFontMaterials();
        }

        private void UpdateFontMaterials()
        {
            _normalMaterial = Localize.GetFont(_fontType).normalMaterial;
            _selectedMaterial = Localize.GetFont(_fontType).activeGlowMaterial;

            // Reapplies the current state so the new materials take effect at once.
            SetSelected(IsSelected);

            _text.ForceMeshUpdate();
        }

        public void SetSelected(bool isOn)
        {
            if (_button == null)
            {
                Initialize();
            }
            _background.sprite = isOn ? selected : _normal;
            _text.color = isOn ? selectedTextColor : _normalTextColor;

            if(isOn)
            {
                // Uses the localized material when there is one, otherwise the Inspector fallback.
                _text.fontSharedMaterial = _selectedMaterial != null ? _selectedMaterial : selectedTextMaterial;
            }
            else
            {
                _text.fontSharedMaterial = _normalMaterial != null ? _normalMaterial : normalTextMaterial;
            }

            IsSelected = isOn;
        }

        /// <summary>
        /// Tweens the image to targetColor over half the duration, then back to white over the
        /// other half, and repeats forever.
        /// </summary>
        private void ColorGlowing(Image pic, Color targetColor, float duration)
        {
            Sequence mySequence = DOTween.Sequence();

            Tween t1 = pic.DOColor(targetColor, duration * 0.5f);
            Tween t2 = pic.DOColor(Color.white, duration * 0.5f);

            t1.SetEase(Ease.InOutSine);
            t2.SetEase(Ease.InOutSine);

            mySequence.Insert(0f, t1);
            mySequence.Insert(duration * 0.5f, t2);

            mySequence.SetLoops(-1);
            mySequence.Play();
        }

        private void StopTween(Image pic)
        {
            pic.DOKill(false);
        }
    }
}
