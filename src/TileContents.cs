/*
 * Abstract base for anything placed on a map tile. It carries the tile, the view, a content id and
 * the save data, and it offers empty virtual hooks that subclasses override for movement, room and
 * coverage events. Initialize instantiates any extra prefabs listed in the save data.
 */
using Prime31.TransitionKit;
using UnityEngine;

namespace Derelicts
{
    public abstract class TileContents : MonoBehaviour
    {
        public virtual string ContentId { get; set; }

        public virtual MapTile Tile { get; set; }

        public virtual Component View { get; set; }

        public virtual TileContentData SaveData { get; set; }

        public virtual GameObject MapContainer { get; set; }

        public virtual void Initialize()
        {
            // Tile and View must be assigned before this runs, because each loaded prefab is
            // positioned from them; a null SaveData or a null path list loads nothing.
            if (SaveData != null)
            {
                if (SaveData.AdditionalPrefabPaths != null)
                {
                    foreach (string path in SaveData.AdditionalPrefabPaths)
                    {
                        LoadPrefab(path);
                    }
                }
            }
        }

        public virtual void OnCoverageChanged(TileCoverage coverage)
        {
        }

        public virtual string GetTooltip()
        {
            return null;
        }

        public virtual void OnBeforeMoveToTile()
        {
        }

        public virtual void OnEnterTile()
        {
        }

        public virtual void OnPrepareRoom()
        {
        }

        public virtual void OnEnterRoom()
        {
        }

        public virtual void OnExitRoom()
        {
        }

        /// <summary>
        /// Returns the new instance parented under this object. When the path is empty or does not
        /// load, it logs an error and returns null. The View cast throws if the view is not a
        /// TileMapView.
        /// </summary>
        protected GameObject LoadPrefab(string path)
        {
            GameObject instance = null;
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogError("Empty path in tile contents: " + gameObject.name + "/" + GetType());
                return null;
            }
            GameObject prefab = AssetPathAttribute.AssetPath.Load<GameObject>(path);
            if (prefab != null)
            {
                instance = Instantiate(prefab);
                // Passing false keeps the prefab's local values; the world position is then set
                // explicitly to the tile's position.
                instance.transform.SetParent(transform, false);
                instance.transform.position = ((TileMapView)View).TileToWorldPosition(Tile.Position);
            }
            else
            {
                Debug.LogError("Invalid prefab path in tile contents: " + gameObject.name + "/" + GetType() + ": " + path);
            }
            return instance;
        }
    }
}
