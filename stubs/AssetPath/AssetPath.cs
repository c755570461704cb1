// Stands in for the AssetPath package: loads by project asset path through Resources or an asset bundle, and its inspector attribute.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AssetPathAttribute
{
    public static class AssetPath
    {
        [AttributeUsage(AttributeTargets.Field)]
        public sealed class Attribute : PropertyAttribute
        {
            public Type Type { get; }
            public Attribute(Type type) { Type = type; }
        }

        static readonly Dictionary<string, AssetBundle> s_Bundles = new Dictionary<string, AssetBundle>();

        // "Assets/Resources/A/B.prefab" gives "A/B"; a path outside a Resources folder gives "".
        public static string ConvertToResourcesPath(string projectPath)
        {
            if (string.IsNullOrEmpty(projectPath)) return "";
            string p = projectPath.Replace('\\', '/');
            const string folder = "Resources/";
            int i = p.LastIndexOf("/" + folder, StringComparison.Ordinal);
            if (i >= 0) p = p.Substring(i + 1 + folder.Length);
            else if (p.StartsWith(folder)) p = p.Substring(folder.Length);
            else return "";
            int dot = p.LastIndexOf('.');
            return dot > p.LastIndexOf('/') ? p.Substring(0, dot) : p;
        }

        public static T Load<T>(string projectPath) where T : UnityEngine.Object
        {
            string path = ConvertToResourcesPath(projectPath);
            if (path.Length == 0)
            {
                Debug.LogWarning("AssetPath: '" + projectPath + "' is not in a Resources folder");
                return null;
            }
            return Resources.Load<T>(path);
        }

        // Loads the asset from the bundle StreamingAssets/AssetBundles/<bundleName>, opening the bundle once.
        public static T LoadFromBundle<T>(string bundleName, string projectPath) where T : UnityEngine.Object
        {
            if (!s_Bundles.TryGetValue(bundleName, out var bundle) || bundle == null)
            {
                string key = bundleName.Replace('\\', '/').Trim('/').ToLowerInvariant();
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) if (b.name == key) bundle = b;   // already opened elsewhere (AssetLoader)
                if (bundle == null) bundle = AssetBundle.LoadFromFile(Path.Combine(Application.streamingAssetsPath, "AssetBundles", bundleName));
                if (bundle == null)
                {
                    Debug.LogError("AssetPath: asset bundle '" + bundleName + "' not found");
                    return null;
                }
                s_Bundles[bundleName] = bundle;
            }
            return bundle.LoadAsset<T>(projectPath);
        }
    }
}
