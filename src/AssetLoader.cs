using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Loads asset bundles from StreamingAssets/AssetBundles by name (e.g. "itemicons" or
    /// "DLC1/sheets"; a rooted path is used as is) and keeps each loaded bundle until it is
    /// unloaded. Names match the folders on disk in any case, as bundle names are lower case.
    /// </summary>
    public static class AssetLoader
    {
        public const string BundleFolder = "AssetBundles";

        static readonly Dictionary<string, AssetBundleCreateRequest> _bundles = new Dictionary<string, AssetBundleCreateRequest>();

        /// <summary>
        /// Safe to call again: bundles already loaded stay loaded.
        /// </summary>
        public static void Initialize()
        {
            foreach (var key in _bundles.Where(b => b.Value.assetBundle == null).Select(b => b.Key).ToList())
            {
                _bundles.Remove(key);
            }
        }

        public static string GetBundlePath(string bundleName)
        {
            string root = Path.Combine(Application.streamingAssetsPath, BundleFolder);
            string path = Path.Combine(root, bundleName);
            if (Directory.Exists(path) || File.Exists(path) || Path.IsPathRooted(bundleName))
            {
                return path;
            }

            // Walks down from the bundle folder, matching each part of the name in any case.
            string found = root;
            foreach (string part in bundleName.Split('/', '\\').Where(p => p.Length > 0))
            {
                string next = Directory.Exists(found)
                    ? Directory.EnumerateFileSystemEntries(found).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, System.StringComparison.OrdinalIgnoreCase))
                    : null;
                if (next == null)
                {
                    return path;
                }
                found = next;
            }
            return found;
        }

        static string Key(string bundleName)
        {
            return Path.GetFullPath(GetBundlePath(bundleName)).Replace('\\', '/').ToLowerInvariant();
        }

        /// <summary>
        /// Starts loading the bundle, or gives the request that already loaded it.
        /// </summary>
        public static AssetBundleCreateRequest LoadBundleAsync(string bundleName)
        {
            string key = Key(bundleName);
            AssetBundleCreateRequest request;
            if (_bundles.TryGetValue(key, out request) && request.assetBundle != null)
            {
                return request;
            }

            request = AssetBundle.LoadFromFileAsync(GetBundlePath(bundleName));
            _bundles[key] = request;
            return request;
        }

        /// <summary>
        /// Null if the bundle does not exist.
        /// </summary>
        public static AssetBundle LoadBundle(string bundleName)
        {
            AssetBundle bundle = LoadBundleAsync(bundleName).assetBundle;
            if (bundle == null)
            {
                _bundles.Remove(Key(bundleName));
            }
            return bundle;
        }

        /// <summary>
        /// Finishes once every bundle in the list has loaded.
        /// </summary>
        public static IEnumerator LoadBundlesAsync(IEnumerable<string> bundleNames)
        {
            var requests = bundleNames.Select(LoadBundleAsync).ToList();
            while (requests.Any(r => !r.isDone))
            {
                yield return null;
            }
        }

        public static void UnloadBundle(string bundleName)
        {
            string key = Key(bundleName);
            AssetBundleCreateRequest request;
            if (_bundles.TryGetValue(key, out request))
            {
                _bundles.Remove(key);
                if (request.assetBundle != null)
                {
                    request.assetBundle.Unload(false);
                }
            }
        }

        /// <summary>
        /// Loads the bundle first if needed. Images come as sprites, which is how the game uses them.
        /// Null if the bundle or the asset is missing.
        /// </summary>
        public static Object LoadAsset(string bundleName, string assetPath)
        {
            AssetBundle bundle = LoadBundle(bundleName);
            if (bundle == null || string.IsNullOrEmpty(assetPath))
            {
                return null;
            }
            Object asset = bundle.LoadAsset(assetPath);
            if (asset is Texture2D)
            {
                return bundle.LoadAsset<Sprite>(assetPath);
            }
            return asset;
        }
    }
}
