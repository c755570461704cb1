using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Component that is attached to ShipPieceEditorScene. This is a container for a map, displayed by the TileMapView.
    /// </summary>
    [ExecuteInEditMode]
    [RequireComponent(typeof(TileMapView))]
    public class ShipPieceEditorView : MonoBehaviour
    {
        private TileMapView _mapView;
        private Map _map;

        public Map Map
        {
            get
            {
                return _map;
            }
        }

        /// <summary>
        /// OnEnable also runs in edit mode, so every enable, including script reloads, replaces the
        /// shown map with a new empty one.
        /// </summary>
        private void OnEnable()
        {
            _mapView = GetComponent<TileMapView>();
            _map = new Map();
            _mapView.SetMap(_map);
        }
    }
}
