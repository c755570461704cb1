using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Looks up the UI icons. Map icons come from the MapIconList that UIManager passes to
    /// SetMapIcons; status, duration, hazard and card symbol icons are kept by name, one sprite per
    /// name, so the same key always gives the same sprite.
    /// </summary>
    public class IconUtility
    {
        static IconUtility _instance;

        // Ship condition names that share the icon of a room condition flag.
        static readonly Dictionary<string, string> _hazardAliases = new Dictionary<string, string>
        {
            { "PlagueShip", "Plague" },
            { "RadiationWaves", "Radiation" },
        };

        Dictionary<MapIconType, Sprite> _mapIcons = new Dictionary<MapIconType, Sprite>();
        Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Created on first use, so it is available before any scene has loaded.
        /// </summary>
        public static IconUtility Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new IconUtility();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaces the map icons. When a type is listed twice the first entry wins.
        /// </summary>
        public void SetMapIcons(MapIconList list)
        {
            _mapIcons.Clear();
            if (list == null || list.icons == null)
            {
                return;
            }

            foreach (MapIconList.MapIcons entry in list.icons)
            {
                if (entry != null && !_mapIcons.ContainsKey(entry.type))
                {
                    _mapIcons.Add(entry.type, entry.icon);
                }
            }
        }

        /// <summary>
        /// Null for None or a type the list does not hold, so callers can fall back to other icons.
        /// </summary>
        public Sprite GetMapIcon(MapIconType type)
        {
            Sprite icon;
            if (type == MapIconType.None || !_mapIcons.TryGetValue(type, out icon))
            {
                return null;
            }
            return icon;
        }

        public Sprite GetStatusIcon(StatusIconType type)
        {
            return type == StatusIconType.None ? null : GetIcon("Status/" + type);
        }

        public Sprite GetDurationIcon(StatusIconType type)
        {
            return type == StatusIconType.None ? null : GetIcon("Duration/" + type);
        }

        /// <summary>
        /// Takes a single flag; a combination of flags has no icon.
        /// </summary>
        public Sprite GetHazardIcon(MapTile.StatusFlags condition)
        {
            return condition == MapTile.StatusFlags.None ? null : GetHazardIcon(condition.ToString());
        }

        /// <summary>
        /// Takes a room condition flag name or a ship condition name, e.g. "LowGravity" or
        /// "PlagueShip".
        /// </summary>
        public Sprite GetHazardIcon(string condition)
        {
            if (string.IsNullOrEmpty(condition))
            {
                return null;
            }

            string alias;
            if (_hazardAliases.TryGetValue(condition, out alias))
            {
                condition = alias;
            }
            return GetIcon("Hazard/" + condition);
        }

        public Sprite GetCardSymbolIcon(CardSymbolType type)
        {
            return type == CardSymbolType.None ? null : GetIcon("CardSymbol/" + type);
        }

        /// <summary>
        /// Colour of a card's value text, by the kind of symbol: damage red, shields and armor cyan,
        /// debuffs purple, buffs and medical green, anything else white.
        /// </summary>
        public Color GetCardSymbolColor(CardSymbolType type)
        {
            switch (type)
            {
                case CardSymbolType.DamageArea:
                case CardSymbolType.DamageGeneral:
                case CardSymbolType.DamageMelee:
                case CardSymbolType.DamageRanged:
                    return new Color(0.85f, 0.2f, 0.2f);
                case CardSymbolType.ShieldsDamageArea:
                case CardSymbolType.ShieldsDamageMelee:
                case CardSymbolType.ShieldsDamageRanged:
                case CardSymbolType.ShieldsRecharge:
                case CardSymbolType.ArmorBuff:
                case CardSymbolType.ArmorDebuff:
                case CardSymbolType.Reflect:
                    return new Color(0.2f, 0.8f, 0.9f);
                case CardSymbolType.DebuffMissChance:
                case CardSymbolType.DebuffRestrictive:
                case CardSymbolType.DebuffSevere:
                case CardSymbolType.DamageResistanceDebuff:
                    return new Color(0.66f, 0.29f, 0.46f);
                case CardSymbolType.BuffGeneral:
                case CardSymbolType.DamageResistanceBuff:
                case CardSymbolType.MedicalEnergize:
                case CardSymbolType.MedicalHeal:
                case CardSymbolType.MedicalPurify:
                    return new Color(0.3f, 0.8f, 0.3f);
                default:
                    return Color.white;
            }
        }

        Sprite GetIcon(string key)
        {
            Sprite icon;
            if (!_icons.TryGetValue(key, out icon))
            {
                // Blank placeholder art, named after the key.
                Texture2D texture = new Texture2D(64, 64);
                texture.name = key;
                icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                icon.name = key;
                _icons.Add(key, icon);
            }
            return icon;
        }
    }
}
