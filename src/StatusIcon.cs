/*
 * Shows one status effect icon with a duration marker and reports pointer hover. Show places the
 * icon and pops it in with a scale and fade, revealing the marker only after the pop-in if
 * SetDuration last allowed it; Move slides it to a new spot.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class StatusIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image icon;
        public Image durationIcon;
        public float durationBaseY;
        public float durationStepY;

        public StatusIconType IconType { get; set; }
        public Sprite Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                icon.sprite = _icon;
            }
        }

        private RectTransform _rt;
        private Sprite _icon;
        private Sprite _durationIcon;
        /// <summary>
        /// Remembered so Show's completion callback follows the latest SetDuration.
        /// </summary>
        private bool _showDuration = true;

        public Sprite DurationIcon
        {
            get { return _durationIcon; }
            set
            {
                _durationIcon = value;
                durationIcon.sprite = _durationIcon;
            }
        }

        public event Action<StatusIcon, bool> OnHover;

        private void Awake()
        {
            _rt = (RectTransform) transform;
        }

        public void Show(Vector2 pos)
        {
            // Hidden during the pop-in.
            durationIcon.enabled = false;
            
            _rt.anchoredPosition = pos;
            icon.transform.localScale = new Vector3(1.5f, 1.5f, 1);
            
            icon.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.InQuad).
                OnComplete(() => { durationIcon.enabled = _showDuration; });
            // From() fades in from fully transparent to the current alpha.
            icon.DOFade(0, 0.3f).From().SetEase(Ease.OutCubic);

        }

        public void Move(Vector2 pos)
        {
            _rt.DOAnchorPos(pos, 0.3f).SetEase(Ease.InOutQuad);
        }

        public void SetDuration(int turns)
        {
            _showDuration = turns > 0;
            if (turns <= 0)
            {
                durationIcon.enabled = false;
                return;
            }

            durationIcon.enabled = true;
            RectTransform durationRt = (RectTransform) durationIcon.transform;
            // The marker offset grows with turns up to 3: base 10, step 4 and 5 turns give 22.
            int iterations = Mathf.Min(turns, 3);
            durationRt.anchoredPosition = new Vector2(0, durationBaseY + (iterations * durationStepY));
        }
        
        public void OnPointerEnter(PointerEventData data)
        {
            OnHover.SafeInvoke(this, true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            OnHover.SafeInvoke(this, false);
        }
        
    }
}
