/*
 * Keeps a row of status icons for one combat unit, grouping tick effects and stat modifiers by
 * icon type so each type appears once and shows the longest remaining duration among its effects.
 * Handlers on the global Events hub feed SetIcon, RemoveEffect and UpdateIcons, which drop entries
 * left without effects and lay the rest out from the anchor. SetAnchor should run before any icon
 * is added, because it sets the start point and the signed step between icons. Hovering an icon
 * fills a shared details panel with every effect in that entry, and _currentIconDetails remembers
 * which entry the panel shows so ticks refresh it and removals hide it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Derelicts
{
    public class StatusIconRow : MonoBehaviour
    {
        public GameObject iconPrefab;      // icon prefab
        /// <summary>
        /// Distance between neighbouring icons; SetAnchor turns it into the signed step
        /// _iconOffset.
        /// </summary>
        public float iconWidth;
        public GameObject detailsPanelPrefab;

        private Vector2 _anchorPos;
        /// <summary>
        /// Signed horizontal step per icon slot, negative when the row grows to the left; also used
        /// to place the details panel.
        /// </summary>
        private float _iconOffset;
        /// <summary>
        /// At most one entry per icon type, because SetIcon only creates an entry when no existing
        /// one has the type, and an effect sits in at most one entry because SetIcon removes it
        /// from all entries first.
        /// </summary>
        private List<IconEntry> _icons;
        private DetailsPanel _detailsPanel;
        /// <summary>
        /// Entry whose effects the details panel currently lists, or null when the panel is hidden.
        /// </summary>
        private IconEntry _currentIconDetails;

        public CombatUnit Unit { get; set; }    // unit icons are for

        void Awake()
        {
            _icons = new List<IconEntry>();

            // Capture events
            Events.OnPostEffectTick += OnEffectTick;
            Events.OnStatModifierAdded += OnStatModifierAdded;
            Events.OnStatModifierRemoved += OnStatModifierRemoved;
            Events.OnUnitEffectEnded += OnUnitEffectEnded;
        }

        void OnDestroy()
        {
            Events.OnPostEffectTick -= OnEffectTick;
            Events.OnStatModifierAdded -= OnStatModifierAdded;
            Events.OnStatModifierRemoved -= OnStatModifierRemoved;
            Events.OnUnitEffectEnded -= OnUnitEffectEnded;
        }

        public void SetAnchor(Vector2 pos, bool leftSide)
        {
            _anchorPos = pos;
            (transform as RectTransform).anchoredPosition = pos;
            // Example: iconWidth 40 on the left side gives a step of -40, so the third icon sits
            // at anchor.x - 80.
            _iconOffset = leftSide ? -iconWidth : iconWidth;
        }

        public void SetIcon(ITickEffect effect, StatusIconType iconType)
        {
            // Remove effect from any icons first
            RemoveEffect(effect);

            // Add effect to an existing icon or a new icon
            bool wasAdded = false;
            foreach (IconEntry entry in _icons)
            {
                if (entry.iconType == iconType)
                {
                    entry.effects.Add(effect);
                    wasAdded = true;
                }
            }

            // New icon type, add a new icon
            if (wasAdded == false)
            {
                IconEntry entry = new IconEntry();
                entry.iconType = iconType;
                entry.effects = new List<ITickEffect>();
                entry.effects.Add(effect);
                entry.icon = Instantiate(iconPrefab).GetComponent<StatusIcon>();
                entry.icon.OnHover += OnIconHover;
                entry.icon.transform.SetParent(transform, false);
                entry.icon.Icon = IconUtility.Instance.GetStatusIcon(iconType);
                entry.icon.DurationIcon = IconUtility.Instance.GetDurationIcon(iconType);

                // The new icon appears at the next free slot; with two icons, anchor x 100 and a
                // step of 40 that is x 180. Layout in UpdateIcons may still move it if another
                // entry is pruned in the same call.
                Vector2 anchor = new Vector2(_anchorPos.x + _iconOffset * _icons.Count, _anchorPos.y);
                entry.icon.Show(anchor);
                _icons.Add(entry);
            }

            // Layout icons
            UpdateIcons();
        }

        private void RemoveEffect(ITickEffect effect)
        {
            // Remove effect from any icons first
            foreach (IconEntry entry in _icons)
            {
                entry.effects.Remove(effect);
            }
        }

        public void UpdateIcons()
        {
            // Remove status icons that have no effects
            for (int i = _icons.Count - 1; i >= 0; --i)
            {
                if (_icons[i].effects.Count == 0)
                {
                    // Hides the panel first so it never lists effects of an icon that no longer
                    // exists.
                    if (ReferenceEquals(_currentIconDetails, _icons[i]))
                    {
                        HideDetails();
                    }
                    Destroy(_icons[i].icon.gameObject);
                    _icons.RemoveAt(i);
                }
                else
                {
                    // The icon shows the longest duration among its effects, e.g. effects with 2
                    // and 5 turns left show 5. Max would throw on an empty list, but empty entries
                    // were handled in the branch above.
                    _icons[i].icon.SetDuration(_icons[i].effects.Max(e => e.TurnsLeft));
                }
            }

            Layout();
        }

        void Layout()
        {
            // Places icons by list order, so removing a middle icon closes the gap.
            Vector2 anchor = _anchorPos;
            foreach (IconEntry entry in _icons)
            {
                entry.icon.Move(anchor);
                anchor.x += _iconOffset;
            }
        }

        void OnEffectTick(ITickEffect effect)
        {
            foreach (IconEntry entry in _icons)
            {
                if (entry.effects.Contains(effect))
                {
                    entry.icon.SetDuration(entry.effects.Max((e) => e.TurnsLeft));

                    // Update effect details
                    if (ReferenceEquals(_currentIconDetails, entry))
                    {
                        // Rebuilds the panel text so it shows the updated turns left.
                        int index = _icons.IndexOf(entry);
                        ShowEffectDetails(index);
                    }

                    // Stops at the first match, since an effect belongs to at most one entry.
                    break;
                }
            }
        }

        private void OnStatModifierAdded(CombatUnit unit, StatModifier modifier)
        {
            // Modifier events come for every unit, so only those for this row's unit are handled.
            if (!ReferenceEquals(unit, Unit))
            {
                return;
            }

            // Make sure unit still exists
            if (Unit == null || Unit.IsDead)
            {
                return;
            }

            // Modifiers flagged HideIcon get no icon. Otherwise the icon type from the stat's
            // properties wins; failing that, a few stat types choose their own buff or debuff icon
            // and all other stats get the generic Buff or Debuff icon. A modifier that is neither
            // positive nor negative gets no icon.
            if ((modifier.Flags & StatModifierFlags.HideIcon) == StatModifierFlags.None)
            {
                // Display stat icons
                if (modifier.StatType.GetProperties().iconType != StatusIconType.None)
                {
                    SetIcon(modifier, modifier.StatType.GetProperties().iconType);
                    return;
                }

                if (modifier.StatType == StatType.DamageResistance)
                {
                    if (modifier.IsPositive())
                    {
                        SetIcon(modifier, StatusIconType.DmgResBuff);
                        return;
                    }
                    else if (modifier.IsNegative())
                    {
                        SetIcon(modifier, StatusIconType.DmgResDebuff);
                        return;
                    }
                }
                else if (modifier.StatType == StatType.Initiative)
                {
                    if (modifier.IsPositive())
                    {
                        SetIcon(modifier, StatusIconType.InitiativeBuff);
                        return;
                    }
                    else if (modifier.IsNegative())
                    {
                        // A negative initiative modifier is shown with the Knockback icon.
                        SetIcon(modifier, StatusIconType.Knockback);
                        return;
                    }
                }
                else if (modifier.StatType == StatType.Evasion)
                {
                    if (modifier.IsPositive())
                    {
                        SetIcon(modifier, StatusIconType.EvationBuff);
                        return;
                    }
                    else if (modifier.IsNegative())
                    {
                        SetIcon(modifier, StatusIconType.EvationDebuff);
                        return;
                    }
                }
                else if (modifier.StatType == StatType.Armor)
                {
                    if (modifier.IsPositive())
                    {
                        SetIcon(modifier, StatusIconType.ArmorBuff);
                        return;
                    }
                    else if (modifier.IsNegative())
                    {
                        SetIcon(modifier, StatusIconType.ArmorDebuff);
                        return;
                    }
                }
                else
                {
                    // Display generic buff/debuff icons
                    if (modifier.IsPositive())
                    {
                        SetIcon(modifier, StatusIconType.Buff);
                        return;
                    }
                    else if (modifier.IsNegative())
                    {
                        SetIcon(modifier, StatusIconType.Debuff);
                        return;
                    }
                }
            }
        }

        private void OnStatModifierRemoved(CombatUnit unit, StatModifier modifier)
        {
            // Same unit check and dead-unit guard as when modifiers are added.
            if (!ReferenceEquals(unit, Unit))
            {
                return;
            }

            // Make sure unit still exists
            if (Unit == null || Unit.IsDead)
            {
                return;
            }

            RemoveEffect(modifier);
            UpdateIcons();
        }

        private void OnUnitEffectEnded(UnitEffect effect)
        {
            // Make sure unit still exists
            if (Unit == null || Unit.IsDead)
            {
                return;
            }

            RemoveEffect(effect);
            UpdateIcons();
        }

        void OnIconHover(StatusIcon icon, bool hover)
        {
            if (hover)
            {
                // The icon's index in the list is needed so the panel can be placed next to it.
                for (int i = 0; i < _icons.Count; ++i)
                {
                    if (_icons[i].icon == icon)
                    {
                        ShowEffectDetails(i);
                        break;
                    }
                }
            }
            else
            {
                HideDetails();
            }
        }

        void ShowEffectDetails(int index)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ITickEffect effect in _icons[index].effects)
            {
                sb.Append(UIHelpers.GetEffectDetailsText(effect));
            }
            string details = sb.ToString();
            // When no effect yields detail text the panel is left as it was and
            // _currentIconDetails is not updated.
            if (string.IsNullOrEmpty(details))
            {
                return;
            }

            // The panel is created once and reused; it is anchored to the vertical middle of the
            // row's left edge when icons grow left and to its right edge otherwise.
            if (_detailsPanel == null)
            {
                // Instantiate and set details panel settings
                _detailsPanel = Instantiate(detailsPanelPrefab).GetComponent<DetailsPanel>();
                _detailsPanel.transform.SetParent(transform, false);
                _detailsPanel.transform.SetAsLastSibling();

                RectTransform rt = _detailsPanel.transform as RectTransform;
                rt.anchorMin = new Vector2(_iconOffset < 0 ? 0f : 1f, 0.5f);
                rt.anchorMax = rt.anchorMin;
                _detailsPanel.SetRightSide(_iconOffset < 0);
                _detailsPanel.ShowConnector(false);
                _detailsPanel.KeepOnScreen = false;
                _detailsPanel.KeepOnScreenVertical = true;
                _detailsPanel.MaxWidth = 500;
                _detailsPanel.details.alignment = TMPro.TextAlignmentOptions.TopLeft;
            }

            _detailsPanel.SetDetails(null, details);
            ((RectTransform)_detailsPanel.transform).anchoredPosition = new Vector2(_iconOffset * index, 0f);
            _detailsPanel.Show();
            // Raises this row above its sibling HUDs so the panel is drawn over them; HideDetails
            // leaves the ordering to CombatUIManager.SortUnitHUDs.
            transform.SetAsLastSibling();

            _currentIconDetails = _icons[index];
        }

        private void HideDetails()
        {
            if (_detailsPanel != null)
            {
                _detailsPanel.Hide();
            }

            _currentIconDetails = null;
            CombatUIManager.Instance.SortUnitHUDs();
        }

        /// <summary>
        /// One icon and the effects grouped under its icon type.
        /// </summary>
        private class IconEntry
        {
            public StatusIconType iconType;
            public StatusIcon icon;
            public List<ITickEffect> effects;
        }
    }
}
