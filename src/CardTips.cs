/*
 * Asset holding tag-to-description pairs for cards. GetDescription builds a case-insensitive
 * dictionary on first use and returns the matching text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    [CreateAssetMenu(menuName = "Derelicts/Card Tips")]
    public class CardTips : ScriptableObject
    {
        public CardTip[] tips;

        [Serializable]
        public class CardTip
        {
            public string tag;
            public string description;
        }

        private Dictionary<string, string> _descriptions;

        public string GetDescription(string tag)
        {
            // Built once and cached, so edits to tips after the first lookup are not seen. Tags
            // differing only in case count as duplicates and make Add throw.
            if (_descriptions == null)
            {
                _descriptions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var tip in tips)
                {
                    _descriptions.Add(tip.tag, tip.description);
                }
            }
            
            // An unknown tag returns an empty string rather than null.
            if (!_descriptions.ContainsKey(tag))
            {
                return "";
            }

            return _descriptions[tag];
        }

    }
}
