/*
 * Places a TextMeshPro label inside a comic panel. It picks a font size from the small flag and
 * whether the panel is an area panel, and sets the label at position plus Offset, capped below a
 * top limit. The label is then shifted sideways to stay within the panel's width and, with a
 * non-zero Offset, drifts further along it while fading out. Both tweens are killed when the
 * object is disabled.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
  public class ComicPanelText : MonoBehaviour
  {
    public Vector2 offsetMultiplierRange;
    public float moveDuration;
    public float fadeDelay;
    public float fadeDuration;
    public float smallSize;
    public float normalSize;
    public float largeSize;
    private TextMeshPro _textMesh;
    private Tweener _positionTweener;
    private Tweener _colorTweener;

    public ComicPanel Panel { get; set; }

    public Vector3 Offset { get; set; }

    private void Awake() => this._textMesh = this.GetComponent<TextMeshPro>();

    /// <summary>
    /// Killing the tweens stops them from moving or fading the label while it is disabled.
    /// </summary>
    private void OnDisable()
    {
      if (this._positionTweener != null)
      {
        this._positionTweener.Kill();
        this._positionTweener = null;
      }
      if (this._colorTweener == null)
        return;
      this._colorTweener.Kill();
      this._colorTweener = null;
    }

    public void Place(
      string text,
      Color color,
      Vector3 position,
      bool small = false,
      float fadeDelayMultiplier = 1f)
    {
      this._textMesh.text = text;
      this._textMesh.color = color;
      // Area panels use one step larger sizes: small text gets normalSize instead of smallSize,
      // and other text gets largeSize instead of normalSize.
      float areaPanelFontSize = small ? this.normalSize : this.largeSize;
      float fontSize = small ? this.smallSize : this.normalSize;
      this._textMesh.fontSize = this.Panel.IsAreaPanel ? areaPanelFontSize : fontSize;
      Camera camera = this.Panel.UnitCamera.Camera;
      // Visible half-height at BasePosition for a perspective camera is distance times tan(half
      // FOV), e.g. distance 10 and FOV 60 give about 5.77.
      float halfHeight = (camera.transform.position - this.Panel.BasePosition).magnitude * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
      // Only the y of this limit is used, capping the text at 60% of the half-height above the
      // panel centre.
      Vector3 topLimit = this.Panel.BasePosition + this.transform.up * halfHeight * 0.6f;
      Vector3 textPosition = position + this.Offset;
      textPosition.y = Mathf.Min(textPosition.y, topLimit.y);
      this.transform.position = textPosition;
      // The mesh is rebuilt now so textBounds reflects the new text before the edge checks.
      this._textMesh.ForceMeshUpdate();
      Vector2 sizeDelta = ((RectTransform) this.Panel.transform).sizeDelta;
      // Half-width follows the panel's aspect, e.g. 5.77 at 16:9 gives about 10.26.
      float halfWidth = halfHeight * (sizeDelta.x / sizeDelta.y);
      float leftEdge = this.Panel.BasePosition.x - halfWidth;
      float rightEdge = this.Panel.BasePosition.x + halfWidth;
      // textBounds are local, so they are added to textPosition.x; an overflowing side is pulled
      // 0.1 inside the edge, and only one side is corrected, with the left checked first.
      if ((double) this._textMesh.textBounds.min.x + (double) textPosition.x < (double) leftEdge)
      {
        textPosition.x += (float) ((double) leftEdge - ((double) this._textMesh.textBounds.min.x + (double) textPosition.x) + 0.10000000149011612);
        this.transform.position = textPosition;
      }
      else if ((double) this._textMesh.textBounds.max.x + (double) textPosition.x > (double) rightEdge)
      {
        textPosition.x -= (float) ((double) this._textMesh.textBounds.max.x + (double) textPosition.x - (double) rightEdge + 0.10000000149011612);
        this.transform.position = textPosition;
      }
      // A zero Offset leaves the text static, with no drift or fade.
      if (!(this.Offset != Vector3.zero))
        return;
      // The drift goes along Offset times a random multiplier from offsetMultiplierRange, and the
      // fade to zero alpha waits fadeDelay times fadeDelayMultiplier.
      this._positionTweener = this.transform.DOMove(textPosition + this.Offset * UnityEngine.Random.Range(this.offsetMultiplierRange.x, this.offsetMultiplierRange.y), this.moveDuration).SetEase<Tweener>(Ease.OutQuad);
      this._colorTweener = this._textMesh.DOFade(0.0f, this.fadeDuration).SetDelay<Tweener>(this.fadeDelay * fadeDelayMultiplier);
    }
  }
}
