/*
 * Positions a sprite effect in a comic panel relative to the panel's first defender view.
 * PlaceEffect needs EffectData to be set first. It loads the sprite and tint immediately but
 * defers placement by subscribing DelayedPlace to the panel's OnAnimationsStarted event. Shot
 * effects land at a random height on the defender, near the panel's horizontal centre, and are
 * flipped for enemy defenders. Anchored effects sit at the defender's centre plus a fixed offset
 * (mirrored for player defenders) plus random jitter. Both get a small random tilt and an optional
 * scale override.
 */
using Language.Lua;
using PixelCrushers.DialogueSystem;
using System;
using Polenter.Serialization;
using UnityEngine;

namespace Derelicts
{
    public class StreakComicPanelEffect : MonoBehaviour, IComicPanelEffect
    {
        private ComicPanel _panel;
        private SpriteRenderer _sprite;

        public ComicPanelEffect EffectData { get; set; }

        public void PlaceEffect(Attack attack, ComicPanel panel, UnitView target = null)
        {
            _panel = panel;

            _sprite = GetComponent<SpriteRenderer>();
            _sprite.sprite = ComicPanelEffectManager.LoadEffect(EffectData);
            _sprite.color = EffectData.Color;

            // DefenderViews are read when the panel's animations start, not here.
            panel.OnAnimationsStarted += DelayedPlace;
        }

        private void DelayedPlace()
        {
            // Unsubscribing first makes placement run at most once per PlaceEffect, even when it
            // returns early with an error.
            _panel.OnAnimationsStarted -= DelayedPlace;
            if (_panel.DefenderViews == null || _panel.DefenderViews.Count == 0)
            {
                Debug.LogError("No defender for streak effect: " + EffectData.DatabaseID);
                return;
            }

            if (EffectData.Type == ComicPanelEffectType.Shot)
            {
                // If the first defender view is null, the effect is placed at the origin, but it
                // still gets its tilt and sorting layer.
                var streakPos = Vector3.zero;

                var defenderView = _panel.DefenderViews[0];
                if (defenderView != null)
                {
                    streakPos.z = defenderView.transform.position.z;

                    var defenderBounds = defenderView.GetBounds();
                    // Height is random within the middle 60% of the defender's bounds, raised by
                    // 0.25. Example: centre y 2 with extent 1 gives a range of 1.65 to 2.85.
                    streakPos.y = UnityEngine.Random.Range(defenderBounds.center.y - defenderBounds.extents.y * 0.6f,
                        defenderBounds.center.y + defenderBounds.extents.y * 0.6f) + 0.25f;
                    var panelBounds = _panel.GetWorldRect();
                    // Horizontal jitter is at most a quarter of the sprite's half-width either
                    // side of the panel's centre.
                    var streakXExtents = _sprite.bounds.extents.x * 0.25f;
                    streakPos.x = panelBounds.center.x + UnityEngine.Random.Range(-streakXExtents, streakXExtents);

                    if (_panel.DefenderViews[0].Unit.Team == CombatTeam.Enemy)
                    {
                        _sprite.flipX = true;
                    }
                }

                transform.position = streakPos;
                // Rotate adds to the current rotation, giving a tilt of up to 5 degrees either way
                // about z.
                transform.Rotate(0, 0, UnityEngine.Random.Range(-5.0f, 5.0f));

                if (String.IsNullOrEmpty(EffectData.FixedLayer)) _sprite.sortingLayerName = "ComicPanelAttackerEffects";
                else _sprite.sortingLayerName = EffectData.FixedLayer;
                _sprite.sortingOrder = EffectData.SortingOrder;
            }
            else if (EffectData.Type == ComicPanelEffectType.Anchored)
            {
                var defenderView = _panel.DefenderViews[0];
                if (defenderView != null)
                {
                    var streakPos = defenderView.GetBounds().center;

                    // FixedOffset (0.5, 0.2) becomes (-0.5, 0.2) for a player defender, keeping
                    // the offset facing the same way relative to the defender.
                    var offset = (Vector3) EffectData.FixedOffset;
                    if(_panel.DefenderViews[0].Unit.Team == CombatTeam.Player)
                    {
                        offset.x = -offset.x;
                    }
                    streakPos += offset;
                    // Adds a random point within RandomOffsetRadius of the anchored position.
                    streakPos += (Vector3) (UnityEngine.Random.insideUnitCircle * EffectData.RandomOffsetRadius);

                    transform.position = streakPos;
                    transform.Rotate(0, 0, UnityEngine.Random.Range(-5.0f, 5.0f));

                    if (String.IsNullOrEmpty(EffectData.FixedLayer)) _sprite.sortingLayerName = "ComicPanelDefenderEffects";
                    else _sprite.sortingLayerName = EffectData.FixedLayer;
                    _sprite.sortingOrder = EffectData.SortingOrder;
                }
            }

            // A zero Scale keeps the existing scale. Otherwise the sign of x is kept, so a
            // localScale.x of -1 with Scale (2, 3) becomes (-2, 3, 1).
            if (EffectData.Scale != Vector2.zero)
            {
                transform.localScale = new Vector3(
                    Mathf.Sign(transform.localScale.x) * EffectData.Scale.x, 
                    EffectData.Scale.y, 
                    1);
            }
        }
    }
}
