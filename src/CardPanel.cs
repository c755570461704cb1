/*
 * Shows one card in the combat UI and animates it with DOTween. SetCard fills the frame, symbol,
 * texts, value and status icons from a Card, and later calls move, scale, zoom, highlight or
 * discard the panel. The stored base scale is what unzooming returns to, while popupScale is the
 * zoomed size; both scale the fixed 399x560 layout. One position tween and one scale tween are
 * tracked, so a new move or zoom kills the previous one. After moves settle, UpdateRect records
 * the screen rectangle as CanvasRect. The owning container decides whether hidden cards are
 * revealed and whether zoom stays inside the parent.
 */
using DG.Tweening;
using Language.Lua;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary> UI element to display a card with name, description and value. </summary>
    public class CardPanel : MonoBehaviour, IPointerClickHandler, IPoolable
    {
        /// <summary>
        /// Unscaled layout size of every panel. Heights passed to SetHeight and Move are divided by
        /// its y (560) to get a scale.
        /// </summary>
        public static Vector2 defaultSize = new Vector2(399, 560);
        public static float defaultPopupScale = 0.85f;


        public event Action<CardPanel> OnClick;
        public event Action OnRightClick;
        public ICardPanelContainer Container { get; set; }
        public bool IsZoomed { get; private set; }
        public bool IsDiscarding { get; private set; }
        public Rect CanvasRect { get; private set; }

        public bool AllowClickWhenDisabled
        {
            get
            {
                return _allowClickWhenDisabled;
            }
            set
            {
                _allowClickWhenDisabled = value;
                UpdateEnabledStatus();
            }
        }
        public Card Card { get; private set; }

        public Image frame, symbol;
        public TextMeshProUGUI value, title, description, source;
        public Image[] statusIcons;
        public float popupScale;
        public Sprite[] cardFrames;

        RectTransform _rt;
        Button _button;
        /// <summary>
        /// Base, unzoomed scale set by SetScale, SetHeight or Move. SetZoom returns to it and
        /// GetSize multiplies by it.
        /// </summary>
        float _scale;
        Color _originalColor, _originalTextColor;
        /// <summary>
        /// Anchored position saved when zooming inside a container and restored when unzooming.
        /// </summary>
        Vector2 _position;
        int _siblingIndex;
        bool _allowClickWhenDisabled;

        /// <summary>
        /// Starting a new move or zoom kills the tracked tween without completing it, so the card
        /// carries on from wherever it currently is.
        /// </summary>
        DG.Tweening.Tweener _positionTweener;
        DG.Tweening.Tweener _scaleTweener;


        void Awake()
        {
            _rt = transform as RectTransform;
            _button = GetComponent<Button>();
            // Captures the prefab's frame and title colours so SetHighlight(None) can restore them
            // after tinting.
            _originalColor = frame.color;
            _originalTextColor = title.color;
        }


        void Start()
        {
            // Replaces any inspector value with the shared default, so the zoom size is the same
            // for panels started this way.
            popupScale = defaultPopupScale;
        }


        public void Recycle()
        {
            // Restores the bottom-centre pivot and raycast blocking for a reused panel, undoing
            // the pivot change made by PlayDiscardEffect.
            _rt.pivot = new Vector2(0.5f, 0);
            GetComponent<CanvasGroup>().blocksRaycasts = true;
        }


        void OnEnable()
        {
            // Paired with the removal in OnDisable so a panel that is enabled again does not
            // register the click listener twice.
            _button.onClick.AddListener(OnButtonClick);
        }


        void OnDisable()
        {
            _button.onClick.RemoveListener(OnButtonClick);
        }


        void OnButtonClick()
        {
            // Left clicks arrive through the Button's onClick; right clicks come through
            // OnPointerClick instead.
            OnClick?.SafeInvoke(this);
        }


        public void DisableNavigation()
        {
            _button.navigation = new UnityEngine.UI.Navigation() { mode = UnityEngine.UI.Navigation.Mode.None };
        }


        public void UpdateEnabledStatus()
        {
            // Requires Card to be set. A disabled card stays clickable when AllowClickWhenDisabled
            // is on, but is still drawn at 60% opacity.
            _button.interactable = AllowClickWhenDisabled || Card.Enabled;
            GetComponent<CanvasGroup>().alpha = Card.Enabled ? 1 : 0.6f;
        }


        /// <summary>
        /// Builds the large value text. A non-empty SymbolText is first looked up as a Lua function
        /// and called with the wrapped card and character, and its result is used only if it is a
        /// string. Otherwise SymbolText is expanded against the owner's stats, or shown raw when
        /// the card has no owner. Without SymbolText, only attack cards that show damage and have
        /// an owner get text; all other cards return empty.
        /// </summary>
        string GetDamageValueText()
        {
            string v = "";
            if (!string.IsNullOrEmpty(Card.SymbolText))
            {
                var func = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(Card.SymbolText) as LuaFunction;
                if (func != null)
                {
                    var str = func.Invoke(LuaWrappers.Card(Card), LuaWrappers.Character(Card.Character)) as LuaString;
                    if (str != null)
                    {
                        v = str.Text;
                    }
                }
                else if (Card.Character != null)
                {
                    v = Card.ExpandValues(Card.SymbolText, Card.Character.Stats, true);
                }
                else
                {
                    v = Card.SymbolText;
                }
            }
            else if (Card.IsAttack && !Card.HideDamageValue && Card.Character != null)
            {
                // Example: 3 hits of 4 to 6 gives "3x" above "4-6" on two lines, 2 hits of 5 gives
                // "2 x 5" with a small raised x, and a single hit gives "4-6" or "5".
                Stats.CalculateBaseCardDamage(Card, Card.Character, out int attackCount, out float minDmg, out float maxDmg);
                // Overrides the symbol colour that SetCard set just before calling this method.
                value.color = IconUtility.Instance.GetCardSymbolColor(CardSymbolType.DamageGeneral);

                bool isRange = false;
                string rangeTxt;
                if (maxDmg > minDmg)
                {
                    rangeTxt = $"{minDmg}-{maxDmg}";
                    isRange = true;
                }
                else
                {
                    rangeTxt = minDmg.ToString();
                }

                if (attackCount <= 1)
                {
                    v = rangeTxt;
                }
                else if (!isRange)
                {
                    v = $"{attackCount}<size=60%><voffset=0.3em><space=0.25em>x<space=0.25em></voffset></size>{rangeTxt}";
                }
                else
                {
                    v = $"<size=80%>{attackCount}x</size>\n{rangeTxt}";
                }
            }
            return v;
        }


        public void SetCard(Card card)
        {
            Card = card;

            // Indexes by the card type's numeric value, so cardFrames needs one sprite per type in
            // enum order.
            frame.sprite = cardFrames[(int)card.Type];
            Sprite symbolSprite = IconUtility.Instance.GetCardSymbolIcon(card.Symbol);
            // When no icon is found, the sprite already on the panel is kept.
            if (symbolSprite != null)
            {
                symbol.sprite = symbolSprite;
            }

            // Hidden cards show only question marks unless the container opts to reveal them.
            if (card.IsHidden && (Container == null || !Container.ShowHiddenCards))
            {
                title.text = "?";
                description.text = "";
                source.text = "";
                value.text = "?";
                value.color = IconUtility.Instance.GetCardSymbolColor(card.Symbol);
                for (int j = 0; j < statusIcons.Length; j++)
                {
                    statusIcons[j].gameObject.SetActive(false);
                }
                UpdateEnabledStatus();
                return;
            }

            value.color = IconUtility.Instance.GetCardSymbolColor(card.Symbol);
            title.text = card.LocalizedName;
            description.text = card.Description;
            Equipment equip = card.Source as Equipment;
            CharacterAbility ability = card.Source as CharacterAbility;
            if (equip != null)
            {
                // Prefers the localized name of the equipment's type and falls back to the
                // equipment's own name when that is empty.
                source.text = ((Equipment)card.Source).Type.Entry.LocalizedName;
                if (string.IsNullOrEmpty(source.text))
                {
                    source.text = ((Equipment)card.Source).Name;
                }
            }
            else if (ability != null)
            {
                source.text = Localize.GetText("CardType/Ability");
            }
            else
            {
                source.text = card.Type.GetDisplayName();
            }

            if (ability != null && card.Character != null)
            {
                // The ability and this character's rank in it are pushed only while the value text
                // is computed, so the Lua function or value expansion can read them, then popped.
                LuaWrappers.PushCurrentAbility(ability, card.Character.GetAbilityRank(ability));
                this.value.text = GetDamageValueText();
                LuaWrappers.PopCurrentAbility();
            }
            else
            {
                this.value.text = GetDamageValueText();
            }

            // Fills slots in order from the card's icon list. Spare slots are hidden, and icons
            // beyond the slot count are not shown.
            for (int i = 0; i < statusIcons.Length; i++)
            {
                if (i < card.StatusIcons.Length)
                {
                    statusIcons[i].sprite = IconUtility.Instance.GetStatusIcon(card.StatusIcons[i]);
                    statusIcons[i].gameObject.SetActive(true);
                }
                else
                {
                    statusIcons[i].gameObject.SetActive(false);
                }
            }
            UpdateEnabledStatus();
        }


        public void SetScale(float scale, bool animated = false)
        {
            // Stored as the base scale even when animated, so a zoom started mid-tween unzooms to
            // the new value.
            _scale = scale;
            if (animated)
            {
                _rt.DOScale(new Vector3(_scale, _scale, 1), 0.25f);
            }
            else
            {
                _rt.localScale = new Vector3(_scale, _scale, 1);
            }
        }


        public float GetScale()
        {
            return _scale;
        }


        public void SetHeight(float height, bool animated = false)
        {
            // Example: a height of 280 gives a scale of 280 / 560 = 0.5. sizeDelta is reset to the
            // default so the height comes purely from scaling.
            SetScale(height / defaultSize.y, animated);
            _rt.sizeDelta = defaultSize;
        }


        public Vector2 GetSize()
        {
            // At scale 0.5 this is 199.5 x 280. GetZoomedSize at 0.85 gives 339.15 x 476.
            return defaultSize * _scale;
        }


        public Vector2 GetZoomedSize()
        {
            return defaultSize * popupScale;
        }


        /// <summary> Enables or disables the card panel (highlights it and allows the player to select it). </summary>
        public void SetEnabled(bool enabled)
        {
            // Unlike UpdateEnabledStatus, this uses the given flag rather than Card.Enabled, while
            // AllowClickWhenDisabled still forces the button interactable.
            _button.interactable = AllowClickWhenDisabled ? true : enabled;
            GetComponent<CanvasGroup>().alpha = enabled ? 1f : 0.6f;
        }


        public void SetHighlight(CardHighlight type)
        {
            Color color;
            // Highlight and Dim tint frame and text with the same grey; None restores the colours
            // captured in Awake.
            switch (type)
            {
                case CardHighlight.Highlight:
                    color = new Color(0.84f, 0.84f, 0.84f);
                    ChangeColor(color, color);
                    break;
                case CardHighlight.Dim:
                    color = new Color(0.5f, 0.5f, 0.5f);
                    ChangeColor(color, color);
                    break;
                case CardHighlight.None:
                    ChangeColor(_originalColor, _originalTextColor);
                    break;
            }
        }


        public void PlayDiscardEffect(Action onComplete)
        {
            // Zooming in the hand stays blocked, and IsDiscarding stays true, until the 0.3 s
            // shrink completes.
            CombatUIManager.Instance.TurnOrderPanel.HandPanel.DisableZoom();
            IsDiscarding = true;

            // Stops any move in progress where it is, so the pivot shift below starts from the
            // card's current place.
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                _positionTweener.Kill(false);
                _positionTweener = null;
            }

            // Moving the pivot to the center and shifting up by half the scaled height keeps the card in place
            // visually, and it then shrinks toward its center.
            _rt.pivot = new Vector2(0.5f, 0.5f);
            // Example: at scale 0.5 the shift is 560 * 0.5 * 0.5 = 140 units.
            _rt.anchoredPosition += new Vector2(0, _rt.sizeDelta.y * 0.5f * _rt.localScale.y);
            _rt.DOScale(0, 0.3f).OnComplete(delegate
            {
                CombatUIManager.Instance.TurnOrderPanel.HandPanel.EnableZoom();
                IsDiscarding = false;
                onComplete?.SafeInvoke();
            });
        }


        public void Move(Rect newPosition, bool animated = true)
        {
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                _positionTweener.Kill(false);
                _positionTweener = null;
            }

            var anchPos = new Vector2(newPosition.x, newPosition.y);
            // Uses the rect's x and y as a world position and only its height for the scale; the
            // width is ignored. A height of 420 gives 0.75.
            var scale = new Vector2(newPosition.width, newPosition.height).y / defaultSize.y;
            if (!animated)
            {
                transform.position = anchPos;
                SetScale(scale);
                UpdateRect();
            }
            else
            {
                _positionTweener = transform.DOMove(anchPos, 0.5f).SetEase(Ease.OutQuad);
                // The base scale is set at once so a zoom during the 0.5 s tween unzooms to the
                // target. CanvasRect is refreshed only when the scale tween ends.
                _scale = scale;
                _rt.DOScale(_scale, 0.5f).SetEase(Ease.OutQuad).OnComplete(UpdateRect);
            }
        }


        public void MoveAnchorPos(Vector2 pos, bool animated = true, Action callback = null)
        {
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                _positionTweener.Kill(false);
                _positionTweener = null;
            }

            if (!animated)
            {
                _rt.anchoredPosition = pos;
                UpdateRect();
                callback?.SafeInvoke();
            }
            else
            {
                // Moves in the parent's anchored space over 0.25 s. The callback runs after
                // CanvasRect is refreshed, or immediately when not animated.
                _positionTweener = _rt.DOAnchorPos(pos, 0.25f).SetEase(Ease.OutQuad).OnComplete(delegate
                {
                    UpdateRect();
                    callback?.SafeInvoke();
                });
            }
        }


        public void SetZoom(bool zoom, bool animated = true)
        {
            // Zooms to popupScale or back to the base scale over 0.1 s. When the container asks,
            // it also shifts a zoomed card toward the parent bounds and returns it on unzoom.
            IsZoomed = zoom;

            if (_scaleTweener != null && _scaleTweener.IsActive())
            {
                _scaleTweener.Kill(false);
                _scaleTweener = null;
            }
            if (animated)
            {
                _scaleTweener = _rt.DOScale(IsZoomed ? popupScale : _scale, 0.1f);
            }
            else
            {
                _rt.localScale = new Vector3(_scale, _scale, 1);
            }
            AudioManager.PlayUISound(IsZoomed ? "Card Zoom" : "Card Unzoom");

            if (Container != null && Container.KeepCardPanelInside())
            {
                if (zoom)
                {
                    // Saved before any clamping, so unzooming puts the card back where it was.
                    _position = _rt.anchoredPosition;

                    // keep inside view
                    var parentRT = transform.parent as RectTransform;
                    var parent = (transform.parent as RectTransform).rect;
                    var size = UIHelpers.GetRectTransformSize(parentRT);
                    parent.center = new Vector2(parent.center.x + size.x * parentRT.pivot.x, parent.center.y);
                    // Half the zoomed width; with the default 0.85 this is 0.85 * 399 / 2 =
                    // 169.575.
                    float w = popupScale * (defaultSize.x / 2);

                    // The left and right checks run in turn, and each reads the anchored position
                    // before any animated shift has moved it.
                    if (_rt.anchoredPosition.x - w < parent.xMin)
                    {
                        if (animated)
                        {
                            _positionTweener = _rt.DOAnchorPosX(w, 0.1f);
                        }
                        else
                        {
                            _rt.anchoredPosition = new Vector2(w, _rt.anchoredPosition.y);
                        }
                    }

                    if (_rt.anchoredPosition.x + w > parent.xMax)
                    {
                        if (animated)
                        {
                           _positionTweener = _rt.DOAnchorPosX(parent.xMax - w, 0.1f);
                        }
                        else
                        {
                            _rt.anchoredPosition = new Vector2(parent.xMax - w, _rt.anchoredPosition.y);
                        }
                    }
                }
                else if (animated)
                {
                    _positionTweener = _rt.DOAnchorPos(_position, 0.1f);
                }
                else
                {
                    _rt.anchoredPosition = _position;
                }
            }

            // Reported last, so the container sees the final zoom state and position.
            Container?.CardPanelChangedZoom(this, IsZoomed);
        }


        public void UpdateRect()
        {
            if (!gameObject.activeSelf)
            {
                // An inactive panel keeps its previous CanvasRect.
                return;
            }

            var corners = new Vector3[4];
            _rt.GetWorldCorners(corners);
            var resolution = UIManager.ReferenceResolution;
            var pixelRect = new Rect();
            var rootCanvas = transform.root.GetComponent<Canvas>();
            if (rootCanvas == null)
            {
                rootCanvas = transform.root.GetComponentInChildren<Canvas>();
            }
            // In camera mode, the bottom-left (0) and top-right (2) corners are projected to
            // screen pixels; otherwise the world corners are used unchanged.
            if (rootCanvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                corners[0] = rootCanvas.worldCamera.WorldToScreenPoint(corners[0]);
                corners[2] = rootCanvas.worldCamera.WorldToScreenPoint(corners[2]);
            }

            // Pixels are rescaled to the reference resolution, for example x 960 on a 3840-wide
            // screen with a 1920 reference becomes 480.
            pixelRect.min = new Vector2(
                corners[0].x / Screen.width * resolution.x, 
                corners[0].y / Screen.height * resolution.y);
            pixelRect.max = new Vector2(
                corners[2].x / Screen.width * resolution.x,
                corners[2].y / Screen.height * resolution.y);
            CanvasRect = pixelRect;
        }


        public void OnPointerClick(PointerEventData data)
        {
            // Right clicks are ignored while the card is moving.
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                return;
            }

            if (data.button == PointerEventData.InputButton.Right)
            {
                OnRightClick?.SafeInvoke();
            }
        }


        void ChangeColor(Color color, Color textColor)
        {
            // Only frame, title and description are tinted; source and value texts keep their
            // colours.
            frame.color = color;
            title.color = textColor;
            description.color = textColor;
        }
    }
}
