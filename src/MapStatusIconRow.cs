/*
 * Keeps a row of status icons, each added with a shrink-and-fade-in tween and a tooltip text, and
 * addressed afterwards by the integer id that AddIcon returns.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class MapStatusIconRow : MonoBehaviour
    {
        public Transform layout;
        public GameObject iconPrefab;
        public Transform flex;

        private Dictionary<int, GameObject> _icons = new Dictionary<int, GameObject>();
        /// <summary>
        /// Ids come from this counter and are never reused, so a removed id stays invalid.
        /// </summary>
        private int _serial;

        public int AddIcon(Sprite icon, string text)
        {
            var newIconObject = Instantiate(iconPrefab);
            var newIconId = _serial++;
            _icons.Add(newIconId, newIconObject);
            newIconObject.transform.SetParent(layout, false);
            var iconImage = newIconObject.GetComponent<Image>();
            iconImage.sprite = icon;

            // Tween it in
            newIconObject.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
            newIconObject.transform.DOScale(Vector3.one, 0.3f)
                .SetEase(Ease.InQuad);
            iconImage.DOFade(0f, 0.3f)
                .SetEase(Ease.OutCubic)
                .From();

            UpdateIconText(newIconId, text);
            // After each add, flex moves back to the first position among its siblings.
            flex.SetAsFirstSibling();

            return newIconId;
        }

        public void UpdateIconText(int iconId, string text)
        {
            // Unknown or removed ids are ignored, as in RemoveIcon.
            if (_icons.ContainsKey(iconId))
            {
                _icons[iconId].GetComponent<DetailsTooltip>().SetText(text);
            }
        }

        public void RemoveIcon(int iconId)
        {
            if (!_icons.ContainsKey(iconId))
            {
                return;
            }

            var icon = _icons[iconId];
            _icons.Remove(iconId);
            Destroy(icon);
        }
    }
}
