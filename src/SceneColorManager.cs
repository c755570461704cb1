/*
 * Picks a post-processing profile from a color theme and applies it to the child
 * PostProcessVolume. Start subscribes to scene transitions and OnDestroy undoes this. Entering
 * Combat or Room resolves the theme from game state, while any other scene forces the Normal
 * theme. GetColorProfile resolves the theme name in priority order, and UpdateColorTheme assigns
 * the resulting profile to the volume.
 */
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Derelicts
{
    public class SceneColorManager : MonoBehaviour
    {
        public ShipColorThemes colorThemes;

        private PostProcessVolume _postProcessVolume;

        private void Start()
        {
            if (GameSceneManager.HasInstance)
            {
                GameSceneManager.Instance.OnSceneTransitionStarted += OnSceneTransition;
            }
            
            _postProcessVolume = GetComponentInChildren<PostProcessVolume>();
        }

        private void OnDestroy()
        {
            if (GameSceneManager.HasInstance)
            {
                GameSceneManager.Instance.OnSceneTransitionStarted -= OnSceneTransition;
            }
        }

        private void OnSceneTransition(ActiveScene toScene)
        {
            if (toScene == ActiveScene.Combat || toScene == ActiveScene.Room)
            {
                UpdateColorTheme();
            }
            else
            {
                UpdateColorTheme("Normal");
            }
        }

        public PostProcessProfile GetColorProfile([CanBeNull] string overrideTheme = null)
        {
            // Priority runs as follows: a combat test mode theme first, then the caller's
            // override, then the current ship's theme refined by room hazards. Normal is used when
            // none of these applies.
            string themeName = "Normal";
            if (GameSceneManager.HasInstance && GameSceneManager.Instance.combatTestMode && !string.IsNullOrEmpty(CombatManager.Instance.testColorTheme))
            {
                themeName = CombatManager.Instance.testColorTheme;
            }
            else if (!string.IsNullOrEmpty(overrideTheme))
            {
                themeName = overrideTheme;
            }
            else if (GameManager.HasInstance)
            {
                if (GameManager.Instance.CurrentShip != null && !string.IsNullOrEmpty(GameManager.Instance.CurrentShip.Info.ColorTheme))
                {
                    themeName = GameManager.Instance.CurrentShip.Info.ColorTheme;
                }
                var roomStatusFlags = MapTile.StatusFlags.None;
                
                if (GameManager.Instance.CurrentShip != null && GameManager.Player != null && GameManager.Player.CurrentTile != null)
                {
                    roomStatusFlags = GameManager.Instance.CurrentShip.GetRoomConditionForIcon(GameManager.Player.CurrentTile);
                }
            
                // Only room-condition flags trigger a hazard theme. Its name is Hazard/ followed
                // by the flags' ToString text, and it is used only if colorThemes defines it.
                if ((roomStatusFlags & MapTile.RoomConditionFlags) != 0)
                {
                    var hazardTheme = $"Hazard/{roomStatusFlags}";
                    if (colorThemes.HasTheme(hazardTheme))
                    {
                        themeName = hazardTheme;
                    }
                    if (GameManager.Player != null)
                    {
                        // Any connected piece with a theme overrides the hazard and ship themes,
                        // and the last such piece in the list wins.
                        foreach (var shipPiece in GameManager.Player.CurrentTile.ConnectedPieces)
                        {
                            if (!string.IsNullOrEmpty(shipPiece.ColorTheme))
                            {
                                themeName = shipPiece.ColorTheme;
                            }
                        }
                    }
                }
            }

            var theme = colorThemes.GetTheme(themeName);
            // A missing theme logs an error and yields null, which UpdateColorTheme then assigns
            // to the volume as is.
            if (theme == null)
            {
                Debug.LogError($"Color theme not found: {themeName}");
                return null;
            }

            return theme.profile;
        }

        public void UpdateColorTheme([CanBeNull] string overrideTheme = null)
        {
            if (_postProcessVolume == null)
            {
                // Fetched again here so that a call made before Start still finds the volume.
                _postProcessVolume = GetComponentInChildren<PostProcessVolume>();
            }
            _postProcessVolume.profile = GetColorProfile(overrideTheme);
        }
    }
}
