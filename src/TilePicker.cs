/*
 * Runs a modal tile selection. PickTile stores the allowed tiles and callback, then starts a
 * coroutine that, one frame at a time, highlights the allowed tile under the cursor. The coroutine
 * waits for Select on that tile or, when not forced, a Cancel press. Input listeners are pushed
 * for the whole selection and popped before the callback receives the chosen tile or null.
 * IsActive is true from PickTile until the coroutine finishes.
 */
using System;
using System.Collections;
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class TilePicker : MonoBehaviour
    {
        private Action<MapTile> _callback;
        private MapTile[] _allowedTiles;
        private bool _forcePick;
        private bool _cancelWasPressed;

        public bool IsActive { get; private set; }

        public void PickTile(MapTile[] allowedTiles, string prompt, Action<MapTile> callback, bool forcePick = true)
        {
            _callback = callback;
            _allowedTiles = allowedTiles;
            _forcePick = forcePick;
            _cancelWasPressed = false;
            IsActive = true;

            UIManager.Instance.ShowPrompt(prompt);

            StartCoroutine(PickTileUpdate());
        }

        private IEnumerator PickTileUpdate()
        {
            // The cancel listener is added to the pushed listener set, so PopListeners discards
            // it.
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCancelPressed);

            // Highlight the tiles that are allowed to be picked
            var mapView = GameManager.Instance.MapView;
            foreach (var tile in _allowedTiles)
            {
                mapView.FlashTile(tile, true);
            }

            MapTile pickedTile = null;
            var picked = false;
            for (;!picked;)
            {
                // With forcePick true, a cancel press only sets the flag and the loop keeps
                // waiting for a tile.
                if (!_forcePick && _cancelWasPressed)
                {
                    pickedTile = null;
                    break;
                }

                // Hover and selection are ignored while the pointer is over UI.
                if (!EventSystem.current.IsPointerOverGameObject())
                {
                    // Check tile under the cursor
                    var tile = GameManager.Player.GetTileUnderMouseCursor();
                    // A previously hovered tile that is no longer under the cursor goes back to
                    // flashing.
                    if (pickedTile != null && pickedTile != tile)
                    {
                        mapView.FlashTile(pickedTile, true);
                        pickedTile = null;
                    }

                    // An allowed tile newly under the cursor stops flashing, takes the highlight
                    // colors and plays the hover sound once per entry.
                    if (tile != null && Array.IndexOf(_allowedTiles, tile) != -1 && pickedTile != tile)
                    {
                        pickedTile = tile;
                        mapView.FlashTile(tile, false);
                        mapView.Map.SetHighlightColors(tile.Position, mapView.TileColors.self, tile.EdgeColor);
                        AudioManager.PlayUISound("Inventory Slot Hover");
                    }

                    if (InputManager.MapActions.Select.WasPressed)
                    {
                        // Select confirms only while an allowed tile is hovered.
                        if (pickedTile != null)
                        {
                            Debug.Log("picked tile " + pickedTile.Position);
                            picked = true;
                        }
                    }
                }

                yield return null;
            }

            IsActive = false;

            UIManager.Instance.ShowPrompt(null);

            // Reset the tiles we were picking from
            foreach (var tile in _allowedTiles)
            {
                mapView.FlashTile(tile, false);
                mapView.Map.SetHighlightColors(tile.Position, null, null);
            }
            mapView.RefreshTileColors();

            // Listeners are restored before the callback, so the caller runs with its previous
            // input setup.
            InputManager.Instance.PopListeners();

            _callback.SafeInvoke(pickedTile);
        }

        private void OnCancelPressed()
        {
            _cancelWasPressed = true;
        }
    }
}
