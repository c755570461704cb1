/*
 * Asset that maps each map icon type to the sprite shown for it. It can be created from the asset
 * menu.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    [CreateAssetMenu(menuName = "Derelicts/Map Icon List")]
    public class MapIconList : ScriptableObject
    {
        [System.Serializable]
        public class MapIcons
        {
            public MapIconType type;
            public Sprite icon;
        }

        public List<MapIcons> icons;
    }
}
