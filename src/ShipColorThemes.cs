/*
 * Looks up ship color themes by themeName from the asset's colorThemes array, building a
 * dictionary lazily on the first query.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts {
    [CreateAssetMenu(menuName = "Derelicts/Ship Color Themes")]
    public class ShipColorThemes : ScriptableObject {
        public ShipColorTheme[] colorThemes;
        private Dictionary<string, ShipColorTheme> _themes;

        private void Initialize() {
            _themes = new Dictionary<string, ShipColorTheme>();
            foreach (var theme in colorThemes) {
                // Add throws on a duplicate or null themeName; entries added to colorThemes after
                // this first build are not seen.
                _themes.Add(theme.themeName, theme);
            }
        }

        public bool HasTheme(string themeName) {
            if (_themes == null) {
                Initialize();
            }
            return _themes.ContainsKey(themeName);
        }

        public ShipColorTheme GetTheme(string themeName) {
            if (_themes == null) {
                Initialize();
            }
            if (!_themes.ContainsKey(themeName))
            {
                // Unknown names return null rather than throwing.
                return null;
            }
            return _themes[themeName];
        }

        public string[] GetThemeNames() {
            if (_themes == null) {
                Initialize();
            }
            return _themes.Keys.ToArray();
        }
    }
}
