/*
 * Shows a sprite effect on a comic panel in two phases: PlaceEffect loads and tints the sprite,
 * hides the renderer and hooks DelayedPlace to the panel's OnAnimationsStarted event. DelayedPlace
 * then unhooks itself, places the effect according to the anchor type in EffectData, applies
 * offsets, scale and sorting, and only then shows the renderer. SetFlip mirrors or rotates the
 * effect to match the unit it is attached to or placed beside.
 */
using System;

using UnityEngine;

namespace Derelicts
{
    public class AnchoredComicPanelEffect : MonoBehaviour, IComicPanelEffect
    {
        /// <summary>
        /// Must be assigned before PlaceEffect, which reads it straight away, and it is read again
        /// when DelayedPlace runs.
        /// </summary>
        public ComicPanelEffect EffectData { get; set; }
        private ComicPanel _panel;
        private UnitView _target;

        public void PlaceEffect(Attack attack, ComicPanel panel, UnitView target = null)
        {
            _panel = panel;
            _target = target;

            SpriteRenderer renderer = GetComponent<SpriteRenderer>();
            renderer.sprite = ComicPanelEffectManager.LoadEffect(EffectData);
            renderer.color = EffectData.Color;
            // Kept hidden until DelayedPlace has positioned it, so the sprite never appears at its
            // spawn position.
            renderer.enabled = false;
            panel.OnAnimationsStarted += DelayedPlace;
        }

        private void DelayedPlace()
        {
            // Unhooked first so the placement runs only once for each PlaceEffect call.
            _panel.OnAnimationsStarted -= DelayedPlace;
            SpriteRenderer renderer = GetComponent<SpriteRenderer>();
            Transform parent;
            // Default layer; the Attacker and Defender cases replace it, and a non-empty
            // FixedLayer overrides it at the end.
            string layerName = "ComicPanelForeground";
            // Vector2 is a struct, so this is a local copy and PanelFlip can negate x without
            // changing EffectData.
            Vector2 offset = EffectData.FixedOffset;
            switch (EffectData.AnchorType)
            {
                case AnchorType.Panel:
                    if (!string.IsNullOrEmpty(EffectData.AnchorName))
                    {
                        // If no child matches the name, the effect is not reparented and keeps its
                        // current transform.
                        parent = _panel.transform.Find(EffectData.AnchorName);
                        if (parent != null)
                            transform.SetParent(parent, false);
                    }
                    else
                    {
                        // Without an anchor name, the effect sits at the panel's unit camera base
                        // position, pitched to the camera's x rotation.
                        transform.position = _panel.UnitCameraBasePosition;
                        transform.rotation = Quaternion.Euler(_panel.UnitCamera.transform.rotation.eulerAngles.x, transform.rotation.y, transform.rotation.z);
                    }
                    break;
                case AnchorType.PanelFlip:
                    if (!string.IsNullOrEmpty(EffectData.AnchorName))
                    {
                        parent = _panel.transform.Find(EffectData.AnchorName);
                        if (parent != null)
                            transform.SetParent(parent, false);
                    }
                    else
                    {
                        transform.position = _panel.UnitCameraBasePosition;
                        transform.rotation = Quaternion.Euler(_panel.UnitCamera.transform.rotation.eulerAngles.x, transform.rotation.y, transform.rotation.z);
                    }
                    // On left-side panels the sprite is mirrored and the offset is mirrored too,
                    // so an offset of (0.5, 0.2) becomes (-0.5, 0.2).
                    if (_panel.IsOnLeftSide)
                    {
                        transform.localScale = new Vector3(-1, transform.localScale.y, transform.localScale.z);
                        offset.x = -offset.x;
                    }
                    break;
                case AnchorType.Attacker:
                    // Only the first attacker view is used as the anchor source.
                    parent = _panel.AttackerViews[0].FindSpriterAnchor(EffectData.AnchorName);
                    if (parent != null)
                    {
                        transform.SetParent(parent, false);
                        SetFlip(_panel.AttackerViews[0], true);
                    }
                    renderer.sortingOrder = 5;
                    layerName = "ComicPanelAttackerEffects";
                    break;
                case AnchorType.Defender:
                    // The explicit target wins; otherwise the first defender is used. With
                    // neither, the method returns before the renderer is enabled, so the effect
                    // stays hidden.
                    UnitView view = _target;
                    if (view == null && _panel.DefenderViews != null && _panel.DefenderViews.Count > 0)
                        view = _panel.DefenderViews[0];
                    if (view == null)
                        return;
                    parent = view.FindSpriterAnchor(EffectData.AnchorName);
                    if (parent != null)
                    {
                        transform.SetParent(parent, false);
                        SetFlip(view, true);
                    }
                    else
                    {
                        // Without a matching anchor, the effect is centered on the unit's bounds
                        // and flipped by team instead of rotated.
                        Bounds bounds = view.GetBounds();
                        transform.position = bounds.center;
                        transform.rotation = Quaternion.Euler(_panel.UnitCamera.transform.rotation.eulerAngles.x, transform.rotation.y, transform.rotation.z);
                        SetFlip(view, false);
                    }
                    layerName = "ComicPanelDefenderEffects";
                    break;
                case AnchorType.DefendersCenter:
                    // Averages the feet anchors of the defenders. Feet at x=1 and x=3 give x=2.
                    // Defenders without a FEET ANCHOR are skipped, and the panel's BasePosition is
                    // used if none has one.
                    Vector3 avgFeetPos = Vector3.zero;
                    int feetCount = 0;
                    foreach (UnitView v in _panel.DefenderViews)
                    {
                        Transform feetAnchor = v.FindSpriterAnchor("FEET ANCHOR");
                        if (feetAnchor != null)
                        {
                            avgFeetPos += feetAnchor.transform.position;
                            feetCount++;
                        }
                    }
                    if (feetCount == 0)
                        transform.position = _panel.BasePosition;
                    else
                    {
                        avgFeetPos /= feetCount;
                        transform.position = avgFeetPos;
                    }
                    transform.rotation = Quaternion.Euler(_panel.UnitCamera.transform.rotation.eulerAngles.x, transform.rotation.y, transform.rotation.z);
                    if (_panel.DefenderViews.Count > 0)
                        SetFlip(_panel.DefenderViews[0], false);
                    layerName = "ComicPanelDefenderEffects";
                    break;
            }

            // Applied in world space after placement, including when the effect is parented.
            transform.position += (Vector3)offset;
            // Random jitter in the XY plane within RandomOffsetRadius; a radius of 0 adds nothing.
            transform.position += (Vector3)(UnityEngine.Random.insideUnitCircle * EffectData.RandomOffsetRadius);
            // A zero Scale keeps the current scale. Otherwise the sign of x is kept so earlier
            // flips survive: an x scale of -1 with Scale (2,3) gives (-2,3,1).
            if (EffectData.Scale != Vector2.zero)
                transform.localScale = new Vector3(Mathf.Sign(transform.localScale.x) * EffectData.Scale.x, EffectData.Scale.y, 1);
            if (string.IsNullOrEmpty(EffectData.FixedLayer))
                renderer.sortingLayerName = layerName;
            else
                renderer.sortingLayerName = EffectData.FixedLayer;
            renderer.sortingOrder = EffectData.SortingOrder;
            renderer.enabled = true;
        }

        /// <summary>
        /// When parented to a unit anchor, the effect is rotated 180° around z and keeps its x
        /// scale. When not parented, it is mirrored in x for any team other than the player's.
        /// </summary>
        private void SetFlip(UnitView view, bool parented)
        {
            int xFlip = 1;
            if (parented)
                transform.Rotate(0, 0, 180);
            else
                xFlip = view.Unit.Team == CombatTeam.Player ? 1 : -1;
            transform.localScale = new Vector3(xFlip * transform.localScale.x, transform.localScale.y, transform.localScale.z);
        }
    }
}
